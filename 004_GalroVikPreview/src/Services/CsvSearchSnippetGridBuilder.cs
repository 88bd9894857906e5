/*
 * Builds a small spreadsheet-style preview of CSV text: a header row, a few data rows, and flags
 * on cells that contain a search term. TryBuild chooses which rows to use. It prefers the parsed
 * search snippet, reads a sample from the start of the file when the snippet looks incomplete, and
 * goes back to the snippet if the file yields nothing. Both Build overloads end in the row-list
 * Build. That overload trims columns and rows, fills blank headers with column letters, and
 * returns the same cells in two shapes: typed header and data lists, and a flat list of visual
 * rows led by a "#" header row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace GalroVik.Preview.Services;

/// <summary>
/// Excel-inspired grid for spreadsheet search snippets.
/// Headers come from the first parsed row; data rows sample the file from disk when needed.
/// </summary>
internal sealed record CsvSnippetGrid(
    IReadOnlyList<CsvSnippetCell> Headers,
    IReadOnlyList<CsvSnippetDataRow> Rows,
    IReadOnlyList<CsvSnippetVisualRow> VisualRows,
    bool HasMoreColumns,
    bool HasMoreRows)
{
    /// <summary>
    /// HasContent looks only at headers, so the empty grid returned for empty input reports false
    /// even though the grid itself is not null.
    /// </summary>
    public bool HasContent => Headers.Count > 0;
}

/// <summary>Logical grid row (header or data sample).</summary>
internal sealed record CsvSnippetVisualRow(
    string RowLabel,
    bool IsHeader,
    bool IsEven,
    IReadOnlyList<CsvSnippetCell> Cells,
    bool HasMoreColumns);

/// <summary>Detects spreadsheet formats and builds a preview grid from FTS text or file sample.</summary>
internal static class CsvSearchSnippetGridBuilder
{
    public const int DefaultMaxDataRows = 4;
    public const int DefaultMaxColumns = 7;
    /// <summary>
    /// The sample limit counts decoded characters, not bytes, and is always taken from the start of
    /// the file.
    /// </summary>
    public const int DefaultSampleChars = 24576;

    /// <summary>
    /// Matching happens after normalization, so "csv", " CSV " and ".Csv" all qualify, and every
    /// other extension does not.
    /// </summary>
    public static bool IsSpreadsheetSnippetExtension(string extension) =>
        NormalizeExtension(extension) is ".csv";

    public static CsvSnippetGrid? TryBuild(
        string extension,
        string? ftsSnippet,
        string? absolutePath,
        string? query,
        int maxDataRows = DefaultMaxDataRows,
        int maxColumns = DefaultMaxColumns,
        int sampleChars = DefaultSampleChars)
    {
        // Non-CSV extensions return null before any parsing or file access.
        if (!IsSpreadsheetSnippetExtension(extension))
            return null;

        List<List<string>>? parsed = TryParse(ftsSnippet);
        // A snippet judged incomplete is not used first even when it parses; it is kept only as
        // the last fallback below.
        bool incomplete = IsIncompleteCsvSnippet(ftsSnippet, parsed);

        List<List<string>>? bestRows = null;
        if (!incomplete && parsed is not null && parsed.Count > 0)
            bestRows = parsed;

        // Reached when the snippet was incomplete or empty; a missing or unreadable file yields
        // "", which TryParse turns into null.
        if (bestRows is null || bestRows.Count == 0)
            bestRows = TryParse(TryReadFileSample(absolutePath, sampleChars));

        // Last resort: a weak chunk is better than no grid when file I/O fails.
        if (bestRows is null || bestRows.Count == 0)
        {
            if (parsed is not null && parsed.Count > 0)
                bestRows = parsed;
        }

        // A first row with no cells would produce no headers, so null is returned instead of an
        // empty grid.
        if (bestRows is null || bestRows.Count == 0 || bestRows[0].Count == 0)
            return null;

        return Build(bestRows, query, maxDataRows, maxColumns);
    }

    /// <summary>Build from raw spreadsheet text (FTS chunk, temp file, or sample).</summary>
    public static CsvSnippetGrid? Build(
        string? csvText,
        string? query = null,
        int maxDataRows = DefaultMaxDataRows,
        int maxColumns = DefaultMaxColumns)
    {
        // Unlike TryBuild, this overload never reads from disk; text that parses to nothing gives
        // null.
        List<List<string>>? parsed = TryParse(csvText);
        if (parsed is null || parsed.Count == 0 || parsed[0].Count == 0)
            return null;

        return Build(parsed, query, maxDataRows, maxColumns);
    }

    /// <summary>Build from already-parsed logical rows (header + data).</summary>
    public static CsvSnippetGrid Build(
        IReadOnlyList<IReadOnlyList<string>> rows,
        string? query = null,
        int maxDataRows = DefaultMaxDataRows,
        int maxColumns = DefaultMaxColumns)
    {
        // Empty input gives a grid whose HasContent is false, not null.
        if (rows.Count == 0 || rows[0].Count == 0)
            return new CsvSnippetGrid([], [], [], false, false);

        // The header row alone sets the column count. Longer data rows are cut to it, and shorter
        // ones are padded with "" further down.
        int total = rows[0].Count;
        // visible is at least 1. For example, 10 header cells with maxColumns 7 gives 7 visible
        // columns and hasMoreColumns true, and maxColumns 0 still shows one column.
        int visible = Math.Min(total, Math.Max(1, maxColumns));
        bool hasMoreColumns = total > visible;
        IReadOnlyList<string> terms = SearchSnippetHighlight.ExtractTerms(query);

        var headers = new List<CsvSnippetCell>(visible);
        for (int i = 0; i < visible; i++)
        {
            string text = rows[0][i];
            // A blank header becomes its column letter, so the third column shows "C". The letter
            // is then checked against the terms like any other header text.
            if (string.IsNullOrWhiteSpace(text))
                text = ColumnLetter(i);

            // Tint cycles through six values, so columns 0 and 6 share a tint in both header and
            // data cells.
            headers.Add(new CsvSnippetCell(
                text,
                Tint: i % 6,
                IsMatch: CellMatches(text, terms),
                IsHeader: true,
                IsEven: false));
        }

        var dataRows = new List<CsvSnippetDataRow>();
        // Row 0 is the header, so at most rows.Count - 1 data rows exist. With 10 rows and
        // maxDataRows 4, rows 1 to 4 are shown and hasMoreRows is true because 9 > 4. A negative
        // limit clamps to 0.
        int dataRowCount = Math.Min(rows.Count - 1, Math.Max(0, maxDataRows));
        for (int r = 1; r <= dataRowCount; r++)
        {
            // Parity uses the source row index starting at 1, so the first data row is odd.
            bool even = r % 2 == 0;
            var cells = new List<CsvSnippetCell>(visible);
            for (int c = 0; c < visible; c++)
            {
                string text = c < rows[r].Count ? rows[r][c] : "";
                cells.Add(new CsvSnippetCell(
                    text,
                    Tint: c % 6,
                    IsMatch: CellMatches(text, terms),
                    IsHeader: false,
                    IsEven: even));
            }

            dataRows.Add(new CsvSnippetDataRow(r, even, cells, hasMoreColumns));
        }

        bool hasMoreRows = rows.Count - 1 > dataRowCount;
        // The extra slot is for the header row, which always comes first and is labelled "#"; data
        // rows are labelled with their source index.
        var visualRows = new List<CsvSnippetVisualRow>(dataRows.Count + 1)
        {
            new(
                RowLabel: "#",
                IsHeader: true,
                IsEven: false,
                Cells: headers,
                HasMoreColumns: hasMoreColumns),
        };

        foreach (CsvSnippetDataRow row in dataRows)
        {
            visualRows.Add(new CsvSnippetVisualRow(
                RowLabel: row.RowNumber.ToString(CultureInfo.InvariantCulture),
                IsHeader: false,
                IsEven: row.IsEven,
                Cells: row.Cells,
                HasMoreColumns: row.HasMoreColumns));
        }

        return new CsvSnippetGrid(headers, dataRows, visualRows, hasMoreColumns, hasMoreRows);
    }

    /// <summary>
    /// Detect weak FTS chunks: empty, elided, unparsable, or a single row with fewer than two cells.
    /// </summary>
    internal static bool IsIncompleteCsvSnippet(string? snippet, List<List<string>>? parsed)
    {
        if (string.IsNullOrWhiteSpace(snippet))
            return true;

        // Any occurrence of either ellipsis form counts, including one inside ordinary cell text.
        if (snippet.Contains('…', StringComparison.Ordinal)
            || snippet.Contains("...", StringComparison.Ordinal))
            return true;

        if (parsed is null || parsed.Count == 0)
            return true;

        // One row with a single cell is treated as weak; one row with two or more cells counts as
        // complete.
        if (parsed.Count == 1 && parsed[0].Count < 2)
            return true;

        return false;
    }

    /// <summary>
    /// Returns "" on every failure, so the result can go straight to TryParse.
    /// </summary>
    internal static string TryReadFileSample(string? absolutePath, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(absolutePath) || maxChars <= 0)
            return "";

        // These share flags let the read go ahead while another process has the file open for
        // writing or deletion.
        const FileShare shareMode = FileShare.ReadWrite | FileShare.Delete;
        try
        {
            if (!File.Exists(absolutePath))
                return "";

            using var stream = new FileStream(absolutePath, FileMode.Open, FileAccess.Read, shareMode);
            // Decodes as UTF-8 unless a byte-order mark names another encoding.
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            var buf = new char[maxChars];
            // One Read call returns up to maxChars characters, so the sample can stop in the
            // middle of a row, and the parser sees that partial row as the last one.
            int read = reader.Read(buf, 0, maxChars);
            return read <= 0 ? "" : new string(buf, 0, read);
        }
        catch
        {
            return "";
        }
    }

    private static List<List<string>>? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        List<List<string>> rows = CsvGrid.ParseRows(text);
        // An empty parse result becomes null, so callers test a single case.
        return rows.Count > 0 ? rows : null;
    }

    private static bool CellMatches(string text, IReadOnlyList<string> terms)
    {
        if (terms.Count == 0 || string.IsNullOrEmpty(text))
            return false;

        foreach (string term in terms)
        {
            // Uses a case-insensitive ordinal substring test; empty terms are skipped so they
            // cannot match every cell.
            if (term.Length > 0 && text.Contains(term, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static string NormalizeExtension(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
            return "";

        string ext = extension.Trim();
        if (!ext.StartsWith('.'))
            ext = "." + ext;

        return ext.ToLowerInvariant();
    }

    /// <summary>Excel-style column letters: 0 → A, 25 → Z, 26 → AA.</summary>
    internal static string ColumnLetter(int index)
    {
        // Works as base 26 with no zero digit: subtracting 1 after each division makes 26 give
        // "AA" rather than "BA". Trace for 27: the first digit is 'B', n becomes 0, the next digit
        // is 'A', n becomes -1, giving "AB".
        int n = index;
        string letters = "";
        do
        {
            letters = (char)('A' + (n % 26)) + letters;
            n = n / 26 - 1;
        }
        while (n >= 0);

        return letters;
    }
}
