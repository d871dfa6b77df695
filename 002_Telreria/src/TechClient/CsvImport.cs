using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Telreria.TechClient
{
    /// <summary>One CSV row and whether it is to be imported.</summary>
    public class ImportRow : ViewModelBase
    {
        public List<string> Values { get; set; } = new();
        private bool isSelected = true;
        public bool IsSelected { get => isSelected; set => SetProperty(ref isSelected, value); }
        /// <summary>The row's import status.</summary>
        private string status = "";
        public string Status { get => status; set => SetProperty(ref status, value); }
    }

    /// <summary>One CSV column and what it is treated as.</summary>
    public class ImportColumn : ViewModelBase
    {
        public int Index { get; init; }
        private ImportField selectedField;
        public ImportField SelectedField { get => selectedField; set => SetProperty(ref selectedField, value); }
    }

    /// <summary>
    /// Works out which CSV column is which field, from the field names and common aliases found in the header.
    /// </summary>
    public static class CsvImport
    {
        public static ImportField[] AllFields { get; } = System.Enum.GetValues<ImportField>();

        private static readonly Dictionary<string, ImportField> Aliases = new()
        {
            { "title", ImportField.Name },
            { "url", ImportField.Site }, { "uri", ImportField.Site }, { "website", ImportField.Site },
            { "login", ImportField.UserName }, { "user", ImportField.UserName }, { "username", ImportField.UserName }, { "normalizedusername", ImportField.UserName },
            { "pass", ImportField.Password },
            { "totp", ImportField.SecondFactor }, { "otp", ImportField.SecondFactor }, { "mfa", ImportField.SecondFactor }, { "2fa", ImportField.SecondFactor },
            { "notes", ImportField.Note },
            { "leaf", ImportField.AccountLeaf }, { "folder", ImportField.AccountLeaf }, { "path", ImportField.AccountLeaf }, { "group", ImportField.AccountLeaf },
        };

        /// <summary>Guesses the field a CSV column holds from its header; Ignore when nothing matches.</summary>
        public static ImportField MatchHeader(string header)
        {
            string h = Normalize(header);
            // A header that is empty, or made only of spaces, underscores and hyphens, is ignored.
            if (string.IsNullOrEmpty(h)) return ImportField.Ignore;
            // An exact field name wins over an alias.
            foreach (var f in AllFields)
                if (f != ImportField.Ignore && Normalize(f.ToString()) == h) return f;
            return Aliases.TryGetValue(h, out var field) ? field : ImportField.Ignore;
        }

        /// <summary>Lower case without spaces, underscores or hyphens, so "Sub stack", "sub-stack" and "SUB_STACK" are all the same field.</summary>
        private static string Normalize(string s) =>
            new string(s.Where(c => !char.IsWhiteSpace(c) && c != '_' && c != '-').ToArray()).ToLowerInvariant();
        /// <summary>
        /// Null and empty count as the same value.
        /// </summary>
        public static bool Same(string? a, string? b) => (a ?? "") == (b ?? "");

        /// <summary>Reads the CSV file; lines that could not be read are returned in <paramref name="bad"/>.</summary>
        public static List<List<string>> Parse(string path, out List<string> bad)
        {
            List<List<string>> rows;
            using (var stream = File.OpenText(path))
                rows = CSV.Parse(stream, out bad);
            // A ragged file is squared up, so every row has as many cells as the widest one.
            int width = rows.Count == 0 ? 0 : rows.Max(r => r.Count);
            foreach (var r in rows)
                while (r.Count < width) r.Add("");
            return rows;
        }
    }
}
