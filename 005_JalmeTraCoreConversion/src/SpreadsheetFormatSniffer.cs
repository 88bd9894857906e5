namespace JalmeTra.Core.Conversion;

/// <summary>
/// Rejects plain-text *.xls (and other spreadsheet-named) files before Excel/Calc
/// worker conversion. Some disks ship *.xls files that are actually plain-text lists,
/// not real OLE (.xls) or OOXML (.xlsx) workbooks.
/// </summary>
internal static partial class SpreadsheetFormatSniffer
{
    /// <summary>
    /// Extensions that claim to be a workbook; only files with one of these are content-checked
    /// below.
    /// </summary>
    private static readonly HashSet<string> BinarySpreadsheetExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".xls",
        ".xlsx",
        ".xlsm",
        ".ods",
        // Lotus 1-2-3 and Quattro Pro — extension says spreadsheet but the payload may be anything.
        ".123",
        ".wk1",
        ".wk2",
        ".wk3",
        ".wk4",
        ".wkb",
        ".wks",
        ".wku",
        ".wb",
        ".wb1",
        ".wb2",
        ".wb3",
        ".qpw",
        ".wq1",
        ".wq2",
        // dBASE table.
        ".dbf",
    };

    private static readonly byte[] OleCompoundHeader =
    [
        0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1,
    ];

    /// <summary>
    /// Extension is a recognised binary spreadsheet type.
    /// </summary>
    internal static bool HasBinarySpreadsheetExtension(string path)
    {
        var ext = Path.GetExtension(path);
        return !string.IsNullOrEmpty(ext) && BinarySpreadsheetExtensions.Contains(ext);
    }

    /// <summary>
    /// True when the path uses a spreadsheet extension but the content is not a real workbook.
    /// </summary>
    internal static bool IsMislabeledSpreadsheetExtension(string path)
    {
        // A missing file is never reported as mislabeled, so the exclusion check lets it through
        // to later steps.
        if (!File.Exists(path))
        {
            return false;
        }

        // All three conditions must hold, so a real workbook or a WordPerfect file with a
        // spreadsheet name is not excluded.
        return HasBinarySpreadsheetExtension(path)
            && !IsRecognisedSpreadsheetContent(path)
            // A WordPerfect document with a spreadsheet extension is not rejected here;
            // it goes to the WordPerfect converter instead.
            && !Wpd.WpdParser.SniffIsWpd(path);
    }
}
