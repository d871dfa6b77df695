using Telreria.TechClient;
using Telreria.Unencrypted;
using Xunit;

namespace Telreria.Tests;

/// <summary>
/// A CSV file as the import screen reads it: CsvImport.Parse, then MatchHeader on the first row.
/// </summary>
public class CsvImportTests
{
    static (List<List<string>> rows, List<string> bad) ParseFile(string text)
    {
        string folder = Directory.CreateTempSubdirectory("csv").FullName;
        try
        {
            string path = Path.Combine(folder, "import.csv");
            File.WriteAllText(path, text);
            var rows = CsvImport.Parse(path, out var bad);
            return (rows, bad);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void A_CSV_file_is_read_with_its_field_mapping_and_bad_lines_reported()
    {
        var (rows, bad) = ParseFile(
            "Title,URL,User Name,Password,Notes,Folder,Colour\n" +
            "Mail,https://mail.example.test,ada,\"pa,ss\"\"word\",\"line one\nline two\",Work/Mail,red\n" +
            "Broken,https://x.example.test,bob,pass\"word,,,\n" +
            "Short,https://short.example.test,carol\n");

        var mapping = rows[0].Select(CsvImport.MatchHeader).ToList();
        Assert.Equal([ImportField.Name, ImportField.Site, ImportField.UserName, ImportField.Password, ImportField.Note, ImportField.AccountLeaf, ImportField.Ignore], mapping);

        Assert.Equal(3, rows.Count);
        Assert.Equal(["Mail", "https://mail.example.test", "ada", "pa,ss\"word", "line one\nline two", "Work/Mail", "red"], rows[1]);
        // A short row is padded to the header's width.
        Assert.Equal(["Short", "https://short.example.test", "carol", "", "", "", ""], rows[2]);
        Assert.Equal(["Broken,https://x.example.test,bob,pass\"word,,,"], bad);
    }

    [Theory]
    [InlineData("a,\"b\"c\n", "a,\"b\"c")]
    [InlineData("a,\"never closed\nnext line\n", "a,\"never closed\nnext line")]
    public void Unreadable_records_go_to_bad(string text, string reported)
    {
        var (rows, bad) = ParseFile("Name,Site\n" + text);
        Assert.Single(rows);
        Assert.Equal([reported], bad);
    }

    [Collection("desktop folder")]
    public class Export
    {
        [Fact]
        public void Exported_user_passwords_are_read_back_by_the_import_with_their_fields()
        {
            var keys = new KeysAES();
            var rsa = new RSA();
            rsa.CreateKey();
            keys.AddKey(rsa, "Tech");
            UnencryptedAccount.MainKeys = keys;
            var account = new UnencryptedTechAccount { Name = "Mail, work", Site = "https://mail.example.test", UserName = "ada", Password = "p\"w", Note = "two\nlines" };

            var (rows, bad) = ParseFile(UnencryptedAccount.ListToCSV([account]));

            Assert.Empty(bad);
            var fields = rows[0].Select(CsvImport.MatchHeader).ToList();
            string Value(ImportField f) => rows[1][fields.IndexOf(f)];
            Assert.Equal("Mail, work", Value(ImportField.Name));
            Assert.Equal("ada", Value(ImportField.UserName));
            Assert.Equal("p\"w", Value(ImportField.Password));
            Assert.Equal("two\nlines", Value(ImportField.Note));
        }
    }
}
