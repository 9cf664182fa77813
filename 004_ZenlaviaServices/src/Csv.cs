/*
 * Converts tables to and from comma-separated text with double-quote escaping. Write formats each
 * value culture-invariantly and quotes cells containing commas, quotes or line breaks. Read walks
 * the text character by character, honouring quoted fields, doubled quotes and CR, LF or CRLF line
 * ends, and drops blank lines.
 */
using System.Globalization;
using System.Text;

namespace Zenlavia.Services;

/// <summary>CSV mit Anführungszeichen — für Export und Import.</summary>
public static class Csv
{
    public static string Write(IReadOnlyList<string> header, IEnumerable<object?[]> rows)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",", header.Select(Cell)));
        foreach (var r in rows) sb.AppendLine(string.Join(",", r.Select(Cell)));
        return sb.ToString();
    }

    private static string Cell(object? v)
    {
        // Numbers and dates ignore the current culture, so 1.5 is always written as "1.5".
        var s = v switch
        {
            null => "",
            DateTimeOffset d => d.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture),
            DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString() ?? ""
        };
        // Only string values get the apostrophe, so a negative number such as -5 stays unchanged.
        if (s.Length > 0 && "=+-@".Contains(s[0]) && v is string) s = "'" + s;   // gegen Excel-Formeln.
        // Example: a,"b" becomes "a,""b""" in the output.
        return s.IndexOfAny([',', '"', '\n', '\r']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>Liest alle Zeilen; leere Zeilen werden übersprungen.</summary>
    public static List<string[]> Read(string text)
    {
        var rows = new List<string[]>();
        var cur = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                // Inside quotes, commas and line breaks stay literal, and a doubled quote yields
                // one quote.
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else field.Append(c);
                continue;
            }
            switch (c)
            {
                // A quote anywhere in an unquoted field starts quoting, so ab"c,d" reads as the
                // single field abc,d.
                case '"': quoted = true; break;
                case ',': cur.Add(field.ToString()); field.Clear(); break;
                case '\n' or '\r':
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    cur.Add(field.ToString());
                    field.Clear();
                    // A line holding one empty field is skipped, but a line of just "," is kept as
                    // two empty fields.
                    if (cur.Count > 1 || cur[0].Length > 0) rows.Add(cur.ToArray());
                    cur = [];
                    break;
                default: field.Append(c); break;
            }
        }
        // Flushes a last line that has no trailing line break.
        cur.Add(field.ToString());
        if (cur.Count > 1 || cur[0].Length > 0) rows.Add(cur.ToArray());
        return rows;
    }
}
