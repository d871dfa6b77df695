using System.Text;

namespace Telreria.TechClient;

/// <summary>
/// Reads CSV text as RFC 4180 writes it: fields split by commas, a field in double quotes may hold
/// commas, line breaks and doubled quotes.
/// </summary>
public static class CSV
{
    private enum RecordState { Read, Unreadable, QuoteOpen }

    /// <summary>
    /// Every record in the stream, the header line first, as it is read. Records that cannot be
    /// read (a quote inside an unquoted field, text after a closing quote, a quote never closed)
    /// are left out and their text goes to <paramref name="bad"/>. Empty lines are skipped.
    /// </summary>
    public static List<List<string>> Parse(StreamReader reader, out List<string> bad)
    {
        var rows = new List<List<string>>();
        bad = new List<string>();

        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (line.Length == 0) continue;

            string text = line;
            var state = ReadRecord(text, out var fields);
            // A quoted field runs on over line breaks until its closing quote.
            while (state == RecordState.QuoteOpen && (line = reader.ReadLine()) != null)
            {
                text += "\n" + line;
                state = ReadRecord(text, out fields);
            }

            if (state == RecordState.Read) rows.Add(fields);
            else bad.Add(text);
        }
        return rows;
    }

    private static RecordState ReadRecord(string text, out List<string> fields)
    {
        fields = new List<string>();
        var field = new StringBuilder();
        int i = 0;
        while (true)
        {
            if (i < text.Length && text[i] == '"')
            {
                // Quoted field: "" is one quote; the closing quote must end the field.
                i++;
                while (true)
                {
                    if (i >= text.Length) return RecordState.QuoteOpen;
                    if (text[i] == '"')
                    {
                        if (i + 1 < text.Length && text[i + 1] == '"')
                        {
                            field.Append('"');
                            i += 2;
                            continue;
                        }
                        i++;
                        break;
                    }
                    field.Append(text[i++]);
                }
                if (i < text.Length && text[i] != ',') return RecordState.Unreadable;
            }
            else
            {
                while (i < text.Length && text[i] != ',')
                {
                    if (text[i] == '"') return RecordState.Unreadable;
                    field.Append(text[i++]);
                }
            }

            fields.Add(field.ToString());
            field.Clear();
            if (i >= text.Length) return RecordState.Read;
            i++; // the comma
        }
    }
}
