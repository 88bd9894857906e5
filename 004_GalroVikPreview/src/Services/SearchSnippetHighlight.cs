/*
 * Turns a search hit into a WPF FlowDocument that shows its text with the query terms highlighted.
 * For .csv hits, BuildForHit first rereads the file and renders a small table of at most two
 * columns and two data rows, picked by where the terms occur. If that returns null, it falls back
 * to Build, which cleans the snippet of Markdown fences and headings and draws the terms as inline
 * chips. Both paths use the terms from ExtractTerms, ordered longest first, and share one
 * regex-based run builder.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace GalroVik.Preview.Services;

internal static class SearchSnippetHighlight
{
    /// <summary>
    /// Header backgrounds are indexed by the column's position in the file, modulo six, so a column
    /// keeps its color whichever columns are shown; column 7 gets the second color.
    /// </summary>
    private static readonly Color[] CsvHeaderColors =
    [
        Color.FromRgb(37, 99, 235),
        Color.FromRgb(5, 150, 105),
        Color.FromRgb(217, 119, 6),
        Color.FromRgb(219, 39, 119),
        Color.FromRgb(124, 58, 237),
        Color.FromRgb(8, 145, 178),
    ];

    /// <summary>
    /// Larger files are parsed from their first 256,000 characters only, so the parsed text may end
    /// mid-row.
    /// </summary>
    private const int CsvMaxReadChars = 256_000;
    /// <summary>
    /// The table preview shows at most two columns and two data rows, and each cell is cut to 48
    /// characters including the ellipsis.
    /// </summary>
    private const int CsvMaxColumns = 2;
    private const int CsvMaxDataRows = 2;
    private const int CsvMaxCellChars = 48;

    /// <summary>
    /// TryBuildCsvTable returns null for a missing path, an empty grid or any exception, and the
    /// plain snippet path then runs instead, so a CSV hit still yields a document.
    /// </summary>
    public static FlowDocument BuildForHit(
        LibrarySearchHit hit,
        string query,
        Brush foreground,
        Brush? highlightBackground = null,
        Brush? highlightForeground = null)
    {
        if (IsCsvExtension(hit.Extension))
        {
            var csv = TryBuildCsvTable(hit.AbsolutePath, hit.Snippet, query, foreground, highlightBackground, highlightForeground);
            if (csv is not null)
            {
                return csv;
            }
        }

        return Build(hit.Snippet, query, foreground, highlightBackground, highlightForeground);
    }

    public static FlowDocument Build(
        string snippet,
        string query,
        Brush foreground,
        Brush? highlightBackground = null,
        Brush? highlightForeground = null)
    {
        var doc = CreateDocument(foreground);
        var normalized = NormalizeSnippetText(snippet);
        var paragraph = new Paragraph
        {
            Margin = new Thickness(0),
            TextAlignment = TextAlignment.Left,
            LineHeight = 16,
        };
        var terms = ExtractTerms(query);
        // This guard is needed because an empty term list would give AppendHighlightedRuns an
        // empty pattern that matches at every position.
        if (terms.Count == 0 || string.IsNullOrEmpty(normalized))
        {
            paragraph.Inlines.Add(new Run(normalized) { Foreground = foreground });
            doc.Blocks.Add(paragraph);
            return doc;
        }

        AppendHighlightedRuns(
            paragraph,
            normalized,
            terms,
            foreground,
            highlightBackground,
            highlightForeground,
            useChips: true);
        doc.Blocks.Add(paragraph);
        return doc;
    }

    /// <summary>
    /// Quoted phrases are taken whole first and then blanked out of the query, so their words are
    /// not added again as single terms.
    /// </summary>
    public static IReadOnlyList<string> ExtractTerms(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return Array.Empty<string>();
        }

        var terms = new List<string>();
        var trimmed = query.Trim();
        foreach (Match phrase in Regex.Matches(trimmed, "\"([^\"]+)\""))
        {
            var value = phrase.Groups[1].Value.Trim();
            if (value.Length > 0)
            {
                terms.Add(value);
            }
        }

        // Leading and trailing asterisks are stripped, so tim* becomes the term tim. Words under
        // two characters are skipped, and so are the upper-case operators; lower-case and or or
        // are kept.
        foreach (var part in Regex.Split(Regex.Replace(trimmed, "\"[^\"]*\"", " "), @"\s+"))
        {
            var value = part.Trim().Trim('*');
            if (value.Length < 2 || value is "AND" or "OR" or "NOT" or "NEAR")
            {
                continue;
            }

            terms.Add(value);
        }

        // Sorting longest first matters because the terms become one regex alternation that takes
        // the first alternative matching at a position: for data and database, database|data
        // highlights all of database.
        return terms
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(t => t.Length)
            .ToList();
    }

    /// <summary>
    /// Line endings become \n first so the multiline anchors see every line. The steps then remove
    /// opening fences with an optional language tag, closing fences, and leading # heading markers,
    /// and shrink three or more newlines to one blank line and three or more spaces or tabs to two
    /// spaces.
    /// </summary>
    public static string NormalizeSnippetText(string? snippet)
    {
        if (string.IsNullOrWhiteSpace(snippet))
        {
            return "";
        }

        var text = snippet.Replace("\r\n", "\n").Replace('\r', '\n');
        text = Regex.Replace(text, @"^```[a-zA-Z0-9_-]*\s*", "", RegexOptions.Multiline);
        text = Regex.Replace(text, @"```\s*$", "", RegexOptions.Multiline);
        text = Regex.Replace(text, @"^#{1,6}\s+", "", RegexOptions.Multiline);
        text = Regex.Replace(text, @"\n{3,}", "\n\n");
        text = Regex.Replace(text, @"[ \t]{3,}", "  ");
        return text.Trim();
    }

    /// <summary>
    /// The table is built from the file on disk rather than the snippet, and row 0 is always taken
    /// as the header.
    /// </summary>
    private static FlowDocument? TryBuildCsvTable(
        string? absolutePath,
        string fallbackSnippet,
        string query,
        Brush foreground,
        Brush? highlightBackground,
        Brush? highlightForeground)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(absolutePath) || !File.Exists(absolutePath))
            {
                return null;
            }

            var grid = CsvGrid.ParseRows(ReadTextCapped(absolutePath, CsvMaxReadChars));
            if (grid.Count == 0 || grid[0].Count == 0)
            {
                return null;
            }

            var terms = ExtractTerms(query);
            var header = grid[0];
            var matched = new List<(int RowIndex, List<string> Cells)>();
            // Rows are scanned in file order, stopping at two that have a term in any cell; with
            // no terms, the first two data rows are taken.
            for (var r = 1; r < grid.Count && matched.Count < CsvMaxDataRows; r++)
            {
                if (terms.Count == 0 || RowMatches(grid[r], terms))
                {
                    matched.Add((r, grid[r]));
                }
            }

            // Because of this fallback, matched stays empty only when the file has a header and no
            // data rows.
            if (matched.Count == 0)
            {
                for (var r = 1; r < grid.Count && matched.Count < CsvMaxDataRows; r++)
                {
                    matched.Add((r, grid[r]));
                }
            }

            // Columns are judged by the header and the chosen rows only, so terms in other rows do
            // not affect which columns appear.
            var typeColumns = PickColumns(header, matched, terms);
            var hb = highlightBackground ?? new SolidColorBrush(Color.FromArgb(0x99, 0x3B, 0x82, 0xF6));
            var hf = highlightForeground ?? new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC));
            // This faint translucent white is used below as the data cells' background.
            var headerFg = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF));
            var borderBrush = new SolidColorBrush(Color.FromArgb(0x55, 0x80, 0x88, 0x99));

            var doc = CreateDocument(foreground);
            doc.FontSize = 11;
            var table = new Table { CellSpacing = 0 };
            table.Margin = new Thickness(0);
            foreach (var _ in typeColumns)
            {
                table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            }

            var rowGroup = new TableRowGroup();
            table.RowGroups.Add(rowGroup);

            var headerRow = new TableRow();
            for (var c = 0; c < typeColumns.Count; c++)
            {
                var colIndex = typeColumns[c];
                // Columns past the header's end, or with blank header text, are labeled with
                // spreadsheet letters instead.
                var label = colIndex < header.Count && !string.IsNullOrWhiteSpace(header[colIndex])
                    ? header[colIndex]
                    : ColumnLetter(colIndex);
                headerRow.Cells.Add(CreateCell(
                    TruncateCell(label),
                    terms,
                    new SolidColorBrush(CsvHeaderColors[colIndex % CsvHeaderColors.Length]),
                    Brushes.White,
                    hb,
                    hf,
                    bold: true,
                    borderBrush: borderBrush));
            }

            rowGroup.Rows.Add(headerRow);

            foreach (var (_, cells) in matched)
            {
                var row = new TableRow();
                foreach (var colIndex in typeColumns)
                {
                    var cell = colIndex < cells.Count ? cells[colIndex] : "";
                    row.Cells.Add(CreateCell(
                        TruncateCell(cell),
                        terms,
                        headerFg,
                        foreground,
                        hb,
                        hf,
                        bold: false,
                        borderBrush: borderBrush));
                }

                rowGroup.Rows.Add(row);
            }

            doc.Blocks.Add(table);
            // The column-count note is added only when some header columns were left out.
            if (header.Count > typeColumns.Count)
            {
                doc.Blocks.Add(new Paragraph(new Run(
                    GalroVik.Preview.Localization.LibraryStrings.Format(
                        GalroVik.Preview.Localization.LibraryStrings.Csv_SnippetColumns,
                        typeColumns.Count,
                        header.Count))
                {
                    Foreground = foreground,
                    FontSize = 10,
                })
                {
                    Margin = new Thickness(0, 4, 0, 0),
                });
            }

            // This runs only for a header-only file, putting the cleaned snippet under the empty
            // table.
            if (!string.IsNullOrWhiteSpace(fallbackSnippet) && matched.Count == 0)
            {
                doc.Blocks.Add(new Paragraph(new Run(NormalizeSnippetText(fallbackSnippet))
                {
                    Foreground = foreground,
                    FontSize = 11,
                })
                {
                    Margin = new Thickness(0, 4, 0, 0),
                });
            }

            return doc;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The bold flag carries into the highlighted path, so header text stays semibold around and
    /// inside matches.
    /// </summary>
    private static TableCell CreateCell(
        string text,
        IReadOnlyList<string> terms,
        Brush background,
        Brush foreground,
        Brush highlightBackground,
        Brush highlightForeground,
        bool bold,
        Brush borderBrush)
    {
        var para = new Paragraph
        {
            Margin = new Thickness(0),
            TextAlignment = TextAlignment.Left,
        };
        if (terms.Count == 0 || string.IsNullOrEmpty(text))
        {
            para.Inlines.Add(new Run(text)
            {
                Foreground = foreground,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            });
        }
        else
        {
            AppendHighlightedRuns(para, text, terms, foreground, highlightBackground, highlightForeground, useChips: false, forceBold: bold);
        }

        return new TableCell(para)
        {
            Background = background,
            Padding = new Thickness(6, 3, 6, 3),
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(0.5),
        };
    }

    /// <summary>
    /// With no terms, or no matching column, the first two columns are used. Otherwise column 0 is
    /// kept as a row label when the first match is elsewhere, matching columns follow up to two in
    /// all, and the list is sorted. Example: five columns with matches at 3 and 4 give 0 and 3, and
    /// matches at 0, 2 and 4 give 0 and 2.
    /// </summary>
    private static List<int> PickColumns(
        IReadOnlyList<string> header,
        IReadOnlyList<(int RowIndex, List<string> Cells)> matched,
        IReadOnlyList<string> terms)
    {
        var picked = new List<int>();
        if (header.Count == 0)
        {
            return picked;
        }

        var matches = new List<int>();
        if (terms.Count > 0)
        {
            for (var c = 0; c < header.Count; c++)
            {
                if (ColumnMatches(c, header, matched, terms))
                {
                    matches.Add(c);
                }
            }
        }

        if (matches.Count == 0)
        {
            for (var c = 0; c < Math.Min(CsvMaxColumns, header.Count); c++)
            {
                picked.Add(c);
            }

            return picked;
        }

        if (matches[0] != 0)
        {
            picked.Add(0);
        }

        foreach (var colIndex in matches)
        {
            if (!picked.Contains(colIndex))
            {
                picked.Add(colIndex);
                if (picked.Count == CsvMaxColumns)
                {
                    break;
                }
            }
        }

        picked.Sort();
        return picked;
    }

    /// <summary>
    /// Rows too short to reach the column are skipped rather than treated as errors.
    /// </summary>
    private static bool ColumnMatches(
        int column,
        IReadOnlyList<string> header,
        IReadOnlyList<(int RowIndex, List<string> Cells)> matched,
        IReadOnlyList<string> terms)
    {
        if (column < header.Count && CellMatches(header[column], terms))
        {
            return true;
        }

        foreach (var (_, cells) in matched)
        {
            if (column < cells.Count && CellMatches(cells[column], terms))
            {
                return true;
            }
        }

        return false;
    }

    private static bool CellMatches(string? cell, IReadOnlyList<string> terms)
    {
        if (string.IsNullOrEmpty(cell))
        {
            return false;
        }

        foreach (var term in terms)
        {
            if (cell.Contains(term, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The escaped terms are joined into one case-insensitive alternation, and its matches are
    /// walked left to right. The text between the cursor and a match becomes a plain run, and the
    /// match becomes a chip or a highlighted run. The cursor then moves past the match, so each
    /// character lands in exactly one inline.
    /// </summary>
    private static void AppendHighlightedRuns(
        Paragraph para,
        string text,
        IReadOnlyList<string> terms,
        Brush foreground,
        Brush? highlightBackground,
        Brush? highlightForeground,
        bool useChips,
        bool forceBold = false)
    {
        var pattern = string.Join("|", terms.Select(Regex.Escape));
        var regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Without explicit brushes, matches get a translucent blue background and keep the
        // surrounding text color.
        var hb = highlightBackground ?? new SolidColorBrush(Color.FromArgb(0x66, 0x3B, 0x82, 0xF6));
        var hf = highlightForeground ?? foreground;
        var cursor = 0;

        foreach (Match match in regex.Matches(text))
        {
            if (match.Index > cursor)
            {
                para.Inlines.Add(new Run(text[cursor..match.Index])
                {
                    Foreground = foreground,
                    FontWeight = forceBold ? FontWeights.SemiBold : FontWeights.Normal,
                });
            }

            if (useChips)
            {
                var chip = new Border
                {
                    Background = hb,
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(3, 0, 3, 0),
                    Margin = new Thickness(1, 0, 1, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = match.Value,
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = hf,
                        Margin = new Thickness(0),
                        Padding = new Thickness(0),
                    },
                };
                para.Inlines.Add(new InlineUIContainer(chip)
                {
                    BaselineAlignment = BaselineAlignment.Center,
                });
            }
            else
            {
                para.Inlines.Add(new Run(match.Value)
                {
                    Foreground = hf,
                    Background = hb,
                    FontWeight = FontWeights.SemiBold,
                });
            }

            cursor = match.Index + match.Length;
        }

        // Any text after the last match becomes a final plain run, and so does the whole text when
        // nothing matched.
        if (cursor < text.Length)
        {
            para.Inlines.Add(new Run(text[cursor..])
            {
                Foreground = foreground,
                FontWeight = forceBold ? FontWeights.SemiBold : FontWeights.Normal,
            });
        }
    }

    private static FlowDocument CreateDocument(Brush foreground) => new()
    {
        PagePadding = new Thickness(0),
        TextAlignment = TextAlignment.Left,
        FontFamily = new FontFamily("Segoe UI"),
        FontSize = 12,
        Foreground = foreground,
    };

    private static bool IsCsvExtension(string? extension) =>
        string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase);

    private static bool RowMatches(IReadOnlyList<string> cells, IReadOnlyList<string> terms)
    {
        foreach (var cell in cells)
        {
            if (string.IsNullOrEmpty(cell))
            {
                continue;
            }

            foreach (var term in terms)
            {
                if (cell.Contains(term, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Line breaks become spaces. Text over 48 characters keeps its first 47 plus an ellipsis, 48
    /// in all.
    /// </summary>
    private static string TruncateCell(string? value)
    {
        var s = (value ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim();
        if (s.Length > CsvMaxCellChars)
        {
            s = s[..(CsvMaxCellChars - 1)] + "…";
        }

        return SoftWrap(s);
    }

    /// <summary>
    /// Inserts a zero-width space after each ten characters in a row with no whitespace, hyphen,
    /// slash or underscore, giving narrow columns break points inside long tokens. Example:
    /// abcdefghijklmnop becomes abcdefghij, a zero-width space, then klmnop. Strings under 12
    /// characters are returned unchanged.
    /// </summary>
    private static string SoftWrap(string text)
    {
        if (text.Length < 12)
        {
            return text;
        }

        var sb = new StringBuilder(text.Length + 4);
        var run = 0;
        foreach (var ch in text)
        {
            sb.Append(ch);
            run = char.IsWhiteSpace(ch) || ch is '-' or '/' or '_' ? 0 : run + 1;
            if (run >= 10)
            {
                sb.Append('\u200b');
                run = 0;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Converts a zero-based index to bijective base-26 letters, where 0 is A, 25 is Z and 26 is
    /// AA. Trace for 27: 27 mod 26 is 1, giving B, and the dividend becomes 27/26-1 = 0. That gives
    /// A in front, for AB, and the next dividend of -1 ends the loop.
    /// </summary>
    private static string ColumnLetter(int index)
    {
        var dividend = index;
        var name = "";
        do
        {
            var modulo = dividend % 26;
            name = (char)('A' + modulo) + name;
            dividend = dividend / 26 - 1;
        }
        while (dividend >= 0);

        return name;
    }

    /// <summary>
    /// Reads in chunks of at most 16,384 characters and never asks for more than the remaining
    /// budget, so the result stays within maxChars. UTF-8 is assumed unless a byte order mark says
    /// otherwise.
    /// </summary>
    private static string ReadTextCapped(string absolutePath, int maxChars)
    {
        using var reader = new StreamReader(absolutePath, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var buffer = new char[Math.Min(maxChars, 16_384)];
        var sb = new StringBuilder(Math.Min(maxChars, 64_000));
        while (sb.Length < maxChars)
        {
            var want = Math.Min(buffer.Length, maxChars - sb.Length);
            var read = reader.Read(buffer, 0, want);
            if (read <= 0)
            {
                break;
            }

            sb.Append(buffer, 0, read);
        }

        return sb.ToString();
    }
}
