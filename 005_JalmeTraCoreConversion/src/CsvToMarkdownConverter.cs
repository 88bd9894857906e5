/*
 * Reads a CSV file whole, parses it into rows of fields, and writes a Markdown table with the
 * first row as its header. Rows whose cells are all empty are dropped. Every row is padded to the
 * widest one, and cell text is escaped so each row stays on one Markdown line. A CSV with no
 * non-empty row gives an error result. IO and access errors are also returned as messages, while
 * other exceptions propagate.
 */
using System.Text;

namespace JalmeTra.Core.Conversion;

/// <summary>Turns a CSV export of a spreadsheet into a Markdown table (first row as header).</summary>
public static class CsvToMarkdownConverter
{
    public static bool TryConvertFile(string csvPath, string markdownPath, out string? error)
    {
        try
        {
            var rows = ParseCsv(File.ReadAllText(csvPath));
            if (rows.Count == 0)
            {
                error = "The spreadsheet has no cells to write.";
                return false;
            }

            // Rows can differ in length, so all lines use the widest: with rows of 3 and 5 cells,
            // each line gets 5 cells, padded with empty ones.
            var width = rows.Max(r => r.Count);
            var sb = new StringBuilder();
            AppendRow(sb, rows[0], width);
            // For width 3 this appends "| --- | --- | --- |".
            sb.Append('|').Append(string.Concat(Enumerable.Repeat(" --- |", width))).Append('\n');
            foreach (var row in rows.Skip(1))
                AppendRow(sb, row, width);

            var dir = Path.GetDirectoryName(markdownPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(markdownPath, sb.ToString(), new UTF8Encoding(false));
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }
    }

    private static void AppendRow(StringBuilder sb, List<string> row, int width)
    {
        sb.Append('|');
        for (var i = 0; i < width; i++)
        {
            var cell = i < row.Count ? row[i] : "";
            // A pipe would end the cell, so it is escaped. Line breaks kept inside quoted fields
            // become <br>, CRLF before LF so one break gives one <br>.
            sb.Append(' ').Append(cell.Replace("|", "\\|").Replace("\r\n", "<br>").Replace("\n", "<br>")).Append(" |");
        }
        sb.Append('\n');
    }

    /// <summary>RFC 4180 CSV: quoted fields may hold commas, doubled quotes and line breaks.</summary>
    private static List<List<string>> ParseCsv(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        // A single pass over the characters. Inside quotes only a quote is special; outside, a
        // quote opens quoting even mid-field, so a"b,c"d parses as one field ab,cd.
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                // A doubled quote inside quotes yields one literal quote, and the second quote is
                // skipped.
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else field.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { row.Add(field.ToString()); field.Clear(); }
            else if (c is '\n' or '\r')
            {
                // CRLF counts as one row break. A lone CR or LF also ends the row.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString());
                field.Clear();
                rows.Add(row);
                row = new List<string>();
            }
            else field.Append(c);
        }

        // Flushes a last row that has no trailing line break; text ending in a break leaves
        // nothing pending here.
        if (field.Length > 0 || row.Count > 0)
        {
            row.Add(field.ToString());
            rows.Add(row);
        }

        // Drops blank lines and lines like ",,", so a file of only such lines yields no rows.
        rows.RemoveAll(r => r.All(string.IsNullOrEmpty));
        return rows;
    }
}
