/*
 * Turns an .xlsx package into table data for DataPerfectSqliteWriter. ReadTables opens the zip and
 * loads the shared-string list, the set of date-formatted style indices and the ordered sheet
 * list. It then parses each sheet into a sparse row-to-column grid, squares it off to the widest
 * row, and splits off a header row when the first row reads as one. Write calls ReadTables and
 * throws when no sheet yields a cell, so the writer only ever receives at least one table. Table
 * and column names are made unique with numbered suffixes.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using JalmeTra.Core.DataPerfect;
using JalmeTra.Core.Localization;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Dissolves a spreadsheet into the universal <c>.sqlite</c> sweep format: one table per
/// used sheet, the first row of each sheet split off as its column names when it reads as
/// a header. Reads the .xlsx LibreOffice already wrote rather than traversing every legacy
/// spreadsheet format directly - LibreOffice's own filters already handle Lotus 1-2-3,
/// Quattro Pro, etc., and its output has exactly one consistent shape here, where the
/// source formats don't.
/// </summary>
internal static class SpreadsheetSqliteExporter
{
    /// <summary>
    /// When every sheet is missing or blank, this throws InvalidDataException with the localized
    /// CoreStrings.WorkbookNoCells message before sqlitePath is touched.
    /// </summary>
    public static void Write(string xlsxPath, string sqlitePath)
    {
        var tables = ReadTables(xlsxPath);
        if (tables.Count == 0)
        {
            throw new InvalidDataException(CoreStrings.WorkbookNoCells);
        }

        DataPerfectSqliteWriter.Write(sqlitePath, tables);
    }

    /// <summary>
    /// Sheets come out in workbook order. A sheet whose part is absent, or that holds no non-empty
    /// cell, produces no table.
    /// </summary>
    internal static IReadOnlyList<DataPerfectTableData> ReadTables(string xlsxPath)
    {
        using var stream = File.OpenRead(xlsxPath);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        var shared = ReadSharedStrings(zip);
        var dateStyles = ReadDateStyles(zip);
        var sheets = ReadSheetList(zip);
        var tables = new List<DataPerfectTableData>();
        // Case-insensitive, so sheets named Data and data become tables Data and data 2.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (sheetName, entryName) in sheets)
        {
            var entry = zip.GetEntry(entryName);
            if (entry is null)
            {
                continue;
            }

            var grid = ReadGrid(entry, shared, dateStyles);
            if (grid.Count == 0)
            {
                continue;
            }

            // Width is one past the highest column index used anywhere in the sheet. For example,
            // a row with cells in A and E gives indexes 0 and 4, so the width is 5.
            var width = grid.Max(row => row.Value.Count == 0 ? 0 : row.Value.Keys.Max() + 1);
            if (width == 0)
            {
                continue;
            }

            // Rows keep ascending row-number order, but missing row numbers are not filled. Blank
            // rows between data rows therefore disappear from the table.
            var matrix = grid.OrderBy(row => row.Key).Select(row => Materialize(row.Value, width)).ToList();
            var (columns, rows) = SplitHeader(matrix, width);
            tables.Add(new DataPerfectTableData
            {
                Name = Unique(usedNames, string.IsNullOrWhiteSpace(sheetName) ? "Sheet" : sheetName.Trim()),
                Columns = columns,
                Rows = rows,
            });
        }

        return tables;
    }

    private static List<(string Name, string Target)> ReadSheetList(ZipArchive zip)
    {
        // Either part may be absent, in which case Load returns null.
        var workbook = Load(zip, "xl/workbook.xml");
        var relationships = Load(zip, "xl/_rels/workbook.xml.rels");
        var targets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (relationships is not null)
        {
            // Maps each relationship Id to a package path. Targets are made absolute under xl/,
            // e.g. worksheets/sheet2.xml and /xl/worksheets/sheet2.xml both become
            // xl/worksheets/sheet2.xml.
            foreach (var element in relationships.Descendants(PackageRelationships + "Relationship"))
            {
                var id = (string?)element.Attribute("Id");
                var target = (string?)element.Attribute("Target");
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(target))
                {
                    var normalized = target.Replace('\\', '/').TrimStart('/');
                    if (!normalized.StartsWith("xl/", StringComparison.OrdinalIgnoreCase))
                    {
                        normalized = "xl/" + normalized;
                    }

                    targets[id] = normalized;
                }
            }
        }

        var sheets = new List<(string Name, string Target)>();
        // Without workbook.xml no sheets are listed, so ReadTables returns none and Write throws.
        if (workbook is null)
        {
            return sheets;
        }

        // One-based position in the workbook. It supplies the default name SheetN and, when the
        // r:id is missing or unresolved, the guessed part xl/worksheets/sheetN.xml.
        var index = 1;
        foreach (var element in workbook.Descendants(Spreadsheet + "sheet"))
        {
            var name = (string?)element.Attribute("name") ?? "Sheet" + index;
            var relationId = (string?)element.Attribute(OfficeRelationships + "id");
            string target;
            target = relationId is not null && targets.TryGetValue(relationId, out var found)
                ? found
                : "xl/worksheets/sheet" + index + ".xml";
            sheets.Add((name, target));
            index++;
        }

        return sheets;
    }

    private static SortedDictionary<int, Dictionary<int, string>> ReadGrid(
        ZipArchiveEntry entry,
        IReadOnlyList<string> shared,
        HashSet<int> dateStyles)
    {
        // Sorted by row number. Each row maps a zero-based column index to cell text, and only
        // non-empty cells are stored.
        var grid = new SortedDictionary<int, Dictionary<int, string>>();
        var document = Load(entry);
        if (document is null)
        {
            return grid;
        }

        foreach (var rowElement in document.Descendants(Spreadsheet + "row"))
        {
            var cells = new Dictionary<int, string>();
            // A cell without an r reference takes the column after the previous cell. After a cell
            // in B (index 1), the next unreferenced cell goes to index 2; the first one in a row
            // goes to 0.
            var fallback = 0;
            foreach (var cell in rowElement.Elements(Spreadsheet + "c"))
            {
                var column = ColumnIndex((string?)cell.Attribute("r"), fallback);
                fallback = column + 1;
                var text = CellText(cell, shared, dateStyles);
                if (text.Length > 0)
                {
                    cells[column] = text;
                }
            }

            // Rows with no non-empty cells are never stored, so every stored row has at least one
            // entry.
            if (cells.Count == 0)
            {
                continue;
            }

            // Uses the row's r attribute if present. Otherwise the key is one past the largest row
            // number seen, or 1 for the first row. A repeated row number replaces the earlier
            // row's cells.
            var key = (int?)rowElement.Attribute("r") is int declared
                ? declared
                : grid.Count == 0 ? 1 : grid.Keys.Max() + 1;
            grid[key] = cells;
        }

        return grid;
    }

    private static string CellText(XElement cell, IReadOnlyList<string> shared, HashSet<int> dateStyles)
    {
        var type = (string?)cell.Attribute("t") ?? "";
        // Inline strings join all their text runs.
        if (type == "inlineStr")
        {
            return string.Concat(cell.Descendants(Spreadsheet + "t").Select(node => node.Value));
        }

        // Shared-string cells look up their index. An unparsable or out-of-range index falls
        // through to the numeric handling below, which returns the v text.
        if (type == "s" && int.TryParse(cell.Element(Spreadsheet + "v")?.Value, out var stringIndex) &&
            stringIndex >= 0 && stringIndex < shared.Count)
        {
            return shared[stringIndex];
        }

        // Formula string results and booleans are returned as stored, so a boolean yields 1 or 0.
        if (type is "str" or "b")
        {
            return cell.Element(Spreadsheet + "v")?.Value ??
                   string.Concat(cell.Descendants(Spreadsheet + "t").Select(node => node.Value));
        }

        var raw = cell.Element(Spreadsheet + "v")?.Value ?? "";
        if (raw.Length == 0)
        {
            return "";
        }

        // Only numeric values whose style index is in dateStyles are reformatted. All other values
        // come back exactly as stored.
        if (int.TryParse((string?)cell.Attribute("s"), out var style) && dateStyles.Contains(style) &&
            double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            try
            {
                // A whole number shows as its calendar day, e.g. 45000 becomes "2023-03-15"; a time
                // of day is kept, e.g. 45000.5 becomes "2023-03-15 12:00:00" and 0.5 becomes "12:00:00".
                var format = number == Math.Floor(number) ? "yyyy-MM-dd"
                    : number >= 0 && number < 1 ? "HH:mm:ss" : "yyyy-MM-dd HH:mm:ss";
                return DateTime.FromOADate(number).ToString(format, CultureInfo.InvariantCulture);
            }
            catch (ArgumentException)
            {
                // FromOADate throws ArgumentException for values outside its range, so the raw
                // number is kept instead.
                return raw;
            }
        }

        return raw;
    }

    /// <summary>
    /// Index order matches the s values used in cells. Each item joins all its text runs, so
    /// rich-text formatting is dropped.
    /// </summary>
    private static List<string> ReadSharedStrings(ZipArchive zip)
    {
        var document = Load(zip, "xl/sharedStrings.xml");
        return document is null
            ? new List<string>()
            : document.Descendants(Spreadsheet + "si")
                .Select(item => string.Concat(item.Descendants(Spreadsheet + "t").Select(node => node.Value)))
                .ToList();
    }

    /// <summary>Style indices that format as a date or a time of day.</summary>
    private static HashSet<int> ReadDateStyles(ZipArchive zip)
    {
        // The result holds positions in the cellXfs list, which is what a cell's s attribute
        // refers to. A missing styles.xml means no cell is treated as a date.
        var result = new HashSet<int>();
        var styles = Load(zip, "xl/styles.xml");
        if (styles is null)
        {
            return result;
        }

        // Custom number formats are keyed by numFmtId. A missing formatCode becomes an empty
        // string, which IsDateFormat rejects.
        var customFormats = new Dictionary<int, string>();
        foreach (var format in styles.Descendants(Spreadsheet + "numFmt"))
        {
            if (int.TryParse((string?)format.Attribute("numFmtId"), out var id))
            {
                customFormats[id] = (string?)format.Attribute("formatCode") ?? "";
            }
        }

        // The built-in format ids 14-22 and 45-47 are dates and times.
        var xfs = styles.Descendants(Spreadsheet + "cellXfs").Elements(Spreadsheet + "xf").ToList();
        for (var index = 0; index < xfs.Count; index++)
        {
            if (!int.TryParse((string?)xfs[index].Attribute("numFmtId"), out var formatId))
            {
                continue;
            }

            // Built-in ids have no code here and rely solely on the id test.
            var code = customFormats.TryGetValue(formatId, out var value) ? value : null;
            if (IsDateFormat(formatId, code))
            {
                result.Add(index);
            }
        }

        return result;
    }

    /// <summary>
    /// A custom code counts as a date when it contains yy or dd in any case, e.g. dd/mm/yyyy or
    /// yy-mm.
    /// </summary>
    private static bool IsDateFormat(int numFmtId, string? code)
    {
        if (numFmtId is 14 or 15 or 16 or 17 or 18 or 19 or 20 or 21 or 22 or 45 or 46 or 47)
        {
            return true;
        }

        if (string.IsNullOrEmpty(code))
        {
            return false;
        }

        var lowered = code.ToLowerInvariant();
        return lowered.Contains("yy") || lowered.Contains("dd");
    }

    private static (IReadOnlyList<string> Columns, IReadOnlyList<string[]> Rows) SplitHeader(
        List<string[]> rows,
        int width)
    {
        // A header needs at least two rows, so a single-row sheet stays data under generic names.
        if (rows.Count >= 2 && IsHeader(rows[0]))
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var columns = new List<string>(width);
            for (var index = 0; index < width; index++)
            {
                // Blank header cells are named by position, names are cut to 200 characters, and
                // repeats get suffixes. For example, Name, blank, Name becomes Name, Column 2,
                // Name 2.
                var raw = index < rows[0].Length ? rows[0][index]?.Trim() ?? "" : "";
                var name = raw.Length == 0 ? "Column " + (index + 1) : raw;
                if (name.Length > 200)
                {
                    name = name.Substring(0, 200);
                }

                columns.Add(Unique(used, name));
            }

            return (columns, rows.Skip(1).ToList());
        }

        // Without a header, the columns are Column 1 through Column width and every row is data.
        return (Enumerable.Range(1, width).Select(n => "Column " + n).ToList(), rows);
    }

    /// <summary>Every non-empty cell is text and none of it reads as a number.</summary>
    private static bool IsHeader(string[] row)
    {
        // Needs at least one non-blank cell and no plain number. For example, Year, 2024 is not a
        // header, while Year, Total is.
        return row.Any(cell => !string.IsNullOrWhiteSpace(cell)) &&
               row.All(cell => string.IsNullOrWhiteSpace(cell) || !IsPlainNumber(cell));
    }

    /// <summary>
    /// Accepts only an optional sign and a decimal point. Values such as 1,000 and 1E5 therefore
    /// count as text and do not stop a row from being a header.
    /// </summary>
    private static bool IsPlainNumber(string text) =>
        decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out _);

    /// <summary>
    /// Fills columns with no stored cell with empty strings, so every row has exactly width
    /// entries.
    /// </summary>
    private static string[] Materialize(Dictionary<int, string> cells, int width)
    {
        var result = new string[width];
        for (var index = 0; index < width; index++)
        {
            result[index] = cells.TryGetValue(index, out var value) ? value : "";
        }

        return result;
    }

    /// <summary>
    /// Reads the leading letters of a reference such as AB12 as a one-based base-26 number and
    /// returns it zero-based. A=1, then AB is 1*26+2=28, which becomes 27. A reference with no
    /// leading letters, or no reference at all, uses fallback.
    /// </summary>
    private static int ColumnIndex(string? reference, int fallback)
    {
        if (string.IsNullOrEmpty(reference))
        {
            return fallback;
        }

        var value = 0;
        var sawLetter = false;
        foreach (var character in reference)
        {
            if (character is >= 'A' and <= 'Z')
            {
                sawLetter = true;
                value = (value * 26) + (character - 'A' + 1);
            }
            else if (character is >= 'a' and <= 'z')
            {
                sawLetter = true;
                value = (value * 26) + (character - 'a' + 1);
            }
            else
            {
                break;
            }
        }

        return sawLetter ? value - 1 : fallback;
    }

    /// <summary>
    /// Tries the name itself, then name 2 up to name 999, and registers the first free one in used.
    /// </summary>
    private static string Unique(HashSet<string> used, string name)
    {
        var candidate = name;
        if (used.Add(candidate))
        {
            return candidate;
        }

        for (var suffix = 2; suffix < 1000; suffix++)
        {
            candidate = name + " " + suffix;
            if (used.Add(candidate))
            {
                return candidate;
            }
        }

        return name; // accept a true duplicate rather than loop forever
    }

    /// <summary>
    /// Returns null when the part is absent. A part that is present but malformed makes
    /// XDocument.Load throw.
    /// </summary>
    private static XDocument? Load(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name);
        return entry is null ? null : Load(entry);
    }

    private static XDocument Load(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        return XDocument.Load(stream);
    }

    /// <summary>
    /// SpreadsheetML main namespace for workbook, sheet, style and string elements.
    /// </summary>
    private static readonly XNamespace Spreadsheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    /// <summary>
    /// Namespace of the r:id attribute on workbook sheet elements.
    /// </summary>
    private static readonly XNamespace OfficeRelationships =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Namespace of Relationship elements in .rels parts.
    /// </summary>
    private static readonly XNamespace PackageRelationships =
        "http://schemas.openxmlformats.org/package/2006/relationships";
}
