/*
 * Renders an .xlsx workbook as an HTML spreadsheet preview with one switchable panel per sheet.
 * The workbook is opened read-only and at most 40 sheets are read. Each sheet's cells are placed
 * into a dense string grid capped at 500 rows and 48 columns, while the real row and column
 * extents are still counted. The CSV preview helpers build the tables and the page, and a note is
 * added when a sheet is larger than what is shown.
 */
using System.Globalization;
using System.Net;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using GalroVik.Preview.Localization;

namespace GalroVik.Preview.Services;

/// <summary>和 CSV 同款的整表预览，另加 sheet 切换；样式 JS 共用 CSV shell（无 xlsx 私有资源）。</summary>
internal static class XlsxSpreadsheetPreview
{
    /// <summary>
    /// Sheets past this count are skipped in ReadSheets, and the sheet-count label reports only the
    /// sheets that were read.
    /// </summary>
    private const int MaxSheets = 40;

    public static string BuildDocument(string path, string title, string relativePath, bool dark)
    {
        var sheets = ReadSheets(path);
        if (sheets.Count == 0)
            return CsvSpreadsheetPreview.BuildShell(title, relativePath, dark,
                $"<p class=\"empty\">{WebUtility.HtmlEncode(LibraryStrings.Xlsx_NoSheets)}</p>",
                LibraryStrings.Csv_EmptyMeta, LibraryStrings.FileType_Spreadsheet);

        var panels = new List<SheetPanel>(sheets.Count);
        foreach (var sheet in sheets)
        {
            var grid = CsvSpreadsheetPreview.BuildGrid(sheet.Rows, 500, 48);
            var meta = LibraryStrings.Format(LibraryStrings.Csv_Meta, sheet.DataRowCount, sheet.ColumnCount);
            // The truncation note is appended only when the sheet's full data-row or column count
            // exceeds what the grid reports as shown.
            if (sheet.DataRowCount > grid.ShownDataRows || sheet.ColumnCount > grid.ShownColumns)
                meta += " · " + LibraryStrings.Format(LibraryStrings.Csv_MetaTruncated, grid.ShownDataRows, grid.ShownColumns);
            panels.Add(new SheetPanel(sheet.Name, grid.Html, meta));
        }
        return CsvSpreadsheetPreview.BuildSwitchedDocument(
            "xlsx-sheets", LibraryStrings.Xlsx_Sheets, panels,
            LibraryStrings.Format(LibraryStrings.Xlsx_SheetCount, sheets.Count),
            title, relativePath, dark, LibraryStrings.FileType_Spreadsheet);
    }

    private static List<XlsxSheet> ReadSheets(string path)
    {
        using var document = SpreadsheetDocument.Open(path, false);
        var workbookPart = document.WorkbookPart;
        var sheetsElement = workbookPart?.Workbook?.Sheets;
        if (workbookPart is null || sheetsElement is null)
            return new List<XlsxSheet>();

        // Shared strings are optional in a workbook. When the table is absent, shared-string cells
        // fall through in CellText to their raw index text.
        var sharedStrings = workbookPart.SharedStringTablePart?.SharedStringTable;
        int maxRows = 500;
        var result = new List<XlsxSheet>();
        foreach (var sheet in sheetsElement.Elements<Sheet>())
        {
            if (result.Count >= MaxSheets)
                break;
            var name = string.IsNullOrWhiteSpace(sheet.Name?.Value) ? "Sheet" + (result.Count + 1) : sheet.Name!.Value!;
            // A sheet whose id is missing or does not lead to a worksheet part, such as a
            // chartsheet, still gets a panel with one empty cell and zero counts, so panel order
            // matches the workbook.
            if (sheet.Id?.Value is not { } id || workbookPart.GetPartById(id) is not WorksheetPart worksheetPart)
            {
                result.Add(new XlsxSheet(name, new[] { new[] { "" } }, 0, 0));
                continue;
            }
            result.Add(ReadSheet(name, worksheetPart.Worksheet, sharedStrings, maxRows));
        }
        return result;
    }

    private static XlsxSheet ReadSheet(string name, Worksheet? worksheet, SharedStringTable? shared, int maxRows)
    {
        var sheetData = worksheet?.GetFirstChild<SheetData>();
        if (sheetData is null)
            return new XlsxSheet(name, new[] { new[] { "" } }, 0, 0);

        int firstRow = -1;
        int lastRow = -1;
        int maxColumn = 0;
        var cells = new List<(int row, int column, string value)>();
        int cap = 48;
        foreach (var row in sheetData.Elements<Row>())
        {
            int rowNumber = RowNumber(row);
            // The first row element fixes the origin, so a sheet whose data starts at row 5 shows
            // that row as grid row 0.
            if (firstRow < 0)
                firstRow = rowNumber;
            int rowIndex = rowNumber - firstRow;
            // Rows numbered before the first one seen get a negative offset and are dropped.
            if (rowIndex < 0)
                continue;
            // lastRow is updated before the row-cap check, so rows beyond 500 still count toward
            // DataRowCount even though their cells are not read.
            lastRow = Math.Max(lastRow, rowIndex);
            if (rowIndex >= maxRows)
                continue;

            int nextColumn = 0;
            foreach (var cell in row.Elements<Cell>())
            {
                // A cell with no usable reference is placed just after the previous cell in the
                // row.
                int columnIndex = ColumnIndex(cell.CellReference?.Value, nextColumn);
                nextColumn = columnIndex + 1;
                // maxColumn also counts columns past the 48 cap, so ColumnCount reflects the real
                // width.
                maxColumn = Math.Max(maxColumn, columnIndex + 1);
                if (columnIndex >= cap)
                    continue;
                var value = CellText(cell, shared);
                if (value.Length > 0)
                    cells.Add((rowIndex, columnIndex, value));
            }
        }
        if (lastRow < 0)
            return new XlsxSheet(name, new[] { new[] { "" } }, 0, 0);

        // The width is at least 1, so a sheet whose rows hold no cells still gives a one-column
        // grid. With 60 used columns the width is 48.
        int width = Math.Min(Math.Max(maxColumn, 1), cap);
        int height = Math.Min(lastRow + 1, maxRows);
        var grid = new List<IReadOnlyList<string>>(height);
        for (int i = 0; i < height; i++)
        {
            var line = new string[width];
            Array.Fill(line, "");
            grid.Add(line);
        }
        foreach (var cell in cells)
        {
            if (cell.row < height && cell.column < width && grid[cell.row] is string[] line)
                line[cell.column] = cell.value;
        }

        int dataRows = Math.Max(0, lastRow); // 去掉首行当表头
        // For example, rows 1 to 10 in use give lastRow 9, a 10-row grid and a DataRowCount of 9.
        return new XlsxSheet(name, grid, dataRows, maxColumn);
    }

    private static int RowNumber(Row row) =>
        row.RowIndex is { Value: > 0 } ? (int)row.RowIndex.Value : 1;

    /// <summary>
    /// Reads the letter prefix of a reference such as "AB12" as a base-26 number with A=1: A gives
    /// 1, then 1*26+2 = 28, and minus 1 the column is 27. A reference with no leading letter
    /// returns the fallback.
    /// </summary>
    private static int ColumnIndex(string? reference, int fallback)
    {
        if (string.IsNullOrEmpty(reference))
            return fallback;
        int index = 0;
        bool any = false;
        foreach (var c in reference)
        {
            if (!char.IsLetter(c))
                break;
            any = true;
            index = index * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
        }
        return any ? index - 1 : fallback;
    }

    /// <summary>
    /// Resolves the shown text by cell type: inline strings, shared-string lookups and booleans
    /// first, then the stored value as written, so numbers and dates appear as raw stored text, and
    /// last any descendant text.
    /// </summary>
    private static string CellText(Cell cell, SharedStringTable? shared)
    {
        var type = cell.DataType?.Value;
        if (type == CellValues.InlineString)
            return ConcatText(cell.InlineString);
        if (type == CellValues.SharedString && shared is not null)
        {
            // An index past the end of the table yields an empty string. A non-numeric or negative
            // index falls through to the raw value text below.
            if (int.TryParse(cell.CellValue?.InnerText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sharedIndex)
                && sharedIndex >= 0)
            {
                var item = shared.Elements<SharedStringItem>().ElementAtOrDefault(sharedIndex);
                return item is null ? "" : ConcatText(item);
            }
        }
        if (type == CellValues.Boolean)
            return cell.CellValue?.InnerText == "1" ? "TRUE" : "FALSE";
        var raw = cell.CellValue?.InnerText;
        if (!string.IsNullOrEmpty(raw))
            return raw;
        return ConcatText(cell);
    }

    private static string ConcatText(DocumentFormat.OpenXml.OpenXmlElement? element)
    {
        if (element is null)
            return "";
        // Joins every Text descendant, so rich-text runs inside one item come out as a single
        // string.
        return string.Concat(element.Descendants<Text>().Select(t => t.Text));
    }

    private sealed record XlsxSheet(string Name, IReadOnlyList<IReadOnlyList<string>> Rows, int DataRowCount, int ColumnCount);
}
