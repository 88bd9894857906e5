/*
 * Turns CSV text into a list of rows, each a list of cell strings, in one pass over the
 * characters. A quoted flag decides whether commas and line breaks end a cell or stay inside it.
 */
using System.Text;

namespace GalroVik.Preview.Services;

/// <summary>Splits CSV text into rows of cells (RFC 4180: quoted fields may hold commas, quotes and line breaks).</summary>
internal static class CsvGrid
{
    public static List<List<string>> ParseRows(string text)
    {
        var rows = new List<List<string>>();
        if (string.IsNullOrEmpty(text))
            return rows;

        var row = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        // A leading byte-order mark is skipped so it does not end up in the first cell.
        var start = text[0] == '\uFEFF' ? 1 : 0;
        for (var i = start; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                // Inside quotes every character is kept. A doubled quote appends one quote and
                // skips the second, and a lone quote only closes the quoted part, so a"b"c reads
                // as abc.
                if (c != '"')
                    cell.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"')
                    cell.Append(text[++i]);
                else
                    quoted = false;
            }
            else if (c == '"')
                quoted = true;
            else if (c == ',')
            {
                row.Add(cell.ToString());
                cell.Clear();
            }
            else if (c is '\r' or '\n')
            {
                // A CRLF pair ends one row, not a row followed by an empty one.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    i++;
                row.Add(cell.ToString());
                cell.Clear();
                rows.Add(row);
                row = new List<string>();
            }
            else
                cell.Append(c);
        }

        // The last line counts unless the text ended with its line break.
        if (cell.Length > 0 || row.Count > 0)
        {
            row.Add(cell.ToString());
            rows.Add(row);
        }
        return rows;
    }
}
