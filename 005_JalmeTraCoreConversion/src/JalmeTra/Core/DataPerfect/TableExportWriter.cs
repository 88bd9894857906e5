/*
 * Creates the output folder, writes each chosen format in the order CSV, XLSX, SQLite, and returns
 * the paths in that order. File and sheet names are cleaned and made unique, so any table name is
 * accepted. Every cell is written as text, and null cells come out empty in CSV and XLSX.
 */
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace JalmeTra.Core.DataPerfect;

/// <summary>
/// CSV, XLSX and SQLite writing shared by the DataPerfect and Notebook exporters. CSV gets one
/// file per table, XLSX one workbook with a sheet per table, SQLite one database.
/// </summary>
internal static class TableExportWriter
{
    public static List<string> WriteAll(
        string outputDirectory, string baseName, IReadOnlyList<DataPerfectTableData> tables,
        bool csv, bool xlsx, bool sqlite)
    {
        Directory.CreateDirectory(outputDirectory);
        var written = new List<string>();
        if (csv)
        {
            foreach (var table in tables)
            {
                // A lone table keeps the bare base name. With several, base "shop" and table
                // "Orders/2" give shop_Orders_2.csv.
                var name = tables.Count == 1 ? baseName : baseName + "_" + SafeFileName(table.Name);
                var path = Path.Combine(outputDirectory, name + ".csv");
                WriteCsv(path, table);
                written.Add(path);
            }
        }

        if (xlsx)
        {
            var path = Path.Combine(outputDirectory, baseName + ".xlsx");
            WriteXlsx(path, tables);
            written.Add(path);
        }

        if (sqlite)
        {
            var path = Path.Combine(outputDirectory, baseName + ".sqlite");
            DataPerfectSqliteWriter.Write(path, tables);
            written.Add(path);
        }

        return written;
    }

    private static void WriteCsv(string path, DataPerfectTableData table)
    {
        var text = new StringBuilder();
        AppendCsvLine(text, table.Columns);
        foreach (var row in table.Rows)
            AppendCsvLine(text, row);
        // The encoder writes a UTF-8 byte-order mark ahead of the text.
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(true));
    }

    private static void AppendCsvLine(StringBuilder text, IReadOnlyList<string> cells)
    {
        for (var i = 0; i < cells.Count; i++)
        {
            if (i > 0)
                text.Append(',');
            var cell = cells[i] ?? "";
            // Only cells holding a comma, quote or line break are quoted, with inner quotes
            // doubled: he said "hi" becomes "he said ""hi""". Each line ends with CRLF.
            if (cell.IndexOfAny([',', '"', '\r', '\n']) >= 0)
                text.Append('"').Append(cell.Replace("\"", "\"\"")).Append('"');
            else
                text.Append(cell);
        }

        text.Append("\r\n");
    }

    private static void WriteXlsx(string path, IReadOnlyList<DataPerfectTableData> tables)
    {
        // The earlier workbook at this path is replaced outright rather than opened.
        if (File.Exists(path))
            File.Delete(path);

        using var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var workbookPart = document.AddWorkbookPart();
        workbookPart.Workbook = new Workbook();
        var sheets = workbookPart.Workbook.AppendChild(new Sheets());
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Sheet ids start at 1 and rise by one per table; the id from GetIdOfPart links each Sheet
        // entry to its worksheet part.
        uint sheetId = 1;
        foreach (var table in tables)
        {
            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            var data = new SheetData();
            // The column names always form the first row of each sheet.
            data.Append(MakeRow(table.Columns));
            foreach (var row in table.Rows)
                data.Append(MakeRow(row));
            worksheetPart.Worksheet = new Worksheet(data);
            sheets.Append(new Sheet
            {
                Id = workbookPart.GetIdOfPart(worksheetPart),
                SheetId = sheetId++,
                Name = SheetName(table.Name, usedNames),
            });
        }

        workbookPart.Workbook.Save();
    }

    private static Row MakeRow(IReadOnlyList<string> cells)
    {
        var row = new Row();
        foreach (var cell in cells)
        {
            // Inline strings keep every cell as text without a shared-string table, and Preserve
            // keeps leading and trailing spaces.
            row.Append(new Cell
            {
                DataType = CellValues.InlineString,
                InlineString = new InlineString(new Text(cell ?? "") { Space = SpaceProcessingModeValues.Preserve }),
            });
        }

        return row;
    }

    /// <summary>Excel sheet names: at most 31 characters, none of []:*?/\ and unique.</summary>
    private static string SheetName(string name, HashSet<string> used)
    {
        // Forbidden characters become underscores, so "Q1: Sales/Costs" becomes "Q1_ Sales_Costs";
        // a blank name becomes Sheet.
        var clean = new string((string.IsNullOrWhiteSpace(name) ? "Sheet" : name.Trim())
            .Select(c => "[]:*?/\\".Contains(c) ? '_' : c).ToArray());
        var baseName = clean.Length > 31 ? clean[..31] : clean;
        var candidate = baseName;
        // On a clash the name takes " 2", " 3" and so on, with the base cut so the whole stays
        // within 31 characters: a clashing 31-character name becomes its first 29 characters plus
        // " 2".
        for (var n = 2; !used.Add(candidate); n++)
        {
            var suffix = " " + n;
            candidate = (baseName.Length + suffix.Length > 31 ? baseName[..(31 - suffix.Length)] : baseName) + suffix;
        }

        return candidate;
    }

    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Besides the platform's invalid characters, the Windows-reserved ones are replaced as
        // well, so names stay usable on either system; an empty result becomes "table".
        var clean = new string(name.Select(c => invalid.Contains(c) || c is '\\' or '/' or ':' or '*' or '?' or '"' or '<' or '>' or '|' ? '_' : c).ToArray()).Trim();
        return clean.Length == 0 ? "table" : clean;
    }
}
