using System.IO.Compression;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Hard routing and vector conversion for OpenXPS / XPS inputs (<c>.xps</c>,
/// <c>.oxps</c>). Runs before WordPerfect or OLE semantic parsers, satisfying
/// the hard requirement that WPD vs XPS is decided by <b>file content</b>.
/// </summary>
public static class XpsDocumentConverter
{
    private static readonly string[] XpsExtensions = [".xps", ".oxps"];

    /// <summary>True when the path carries a paginated XPS extension.</summary>
    public static bool HasXpsExtension(string path)
    {
        var ext = Path.GetExtension(path);
        // A path with no extension, or with some other one, yields false; the comparison ignores
        // case, so ".XPS" counts.
        return !string.IsNullOrEmpty(ext)
               && XpsExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// ZIP sniff for XPS 1.0 package structure. Requires both
    /// <c>[Content_Types].xml</c> and a fixed-document part; any legitimate XPS
    /// must satisfy both. Malformed ZIPs return false.
    /// </summary>
    public static bool SniffIsXps(string path)
    {
        if (!File.Exists(path)) return false;
        try
        {
            using var zip = ZipFile.OpenRead(path);
            // [Content_Types].xml is checked first; a ZIP without it is rejected before the entry
            // names are scanned for fixed-document parts.
            var hasContentTypes = zip.Entries.Any(e =>
                e.FullName.Equals("[Content_Types].xml", StringComparison.OrdinalIgnoreCase));
            if (!hasContentTypes) return false;

            // Entry names are matched loosely: any name containing "FixedDocument", or ending in
            // .fdoc or .fpage, counts as a fixed-document part.
            return zip.Entries.Any(e =>
                e.FullName.Contains("FixedDocument", StringComparison.OrdinalIgnoreCase)
                || e.FullName.EndsWith(".fdoc", StringComparison.OrdinalIgnoreCase)
                || e.FullName.EndsWith(".fpage", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Parsed projection does not exist for XPS — route output directly through
    /// PDF conversion.
    /// </summary>
    public static bool SupportsDirectOutput(OutputFormat format) =>
        format == OutputFormat.Pdf;

    /// <summary>
    /// Renders the XPS package to PDF via the PdfSharp XPS converter.
    /// </summary>
    public static bool TryConvertToPdf(string inputPath, string outputPath, out string? error)
    {
        error = null;
        if (!File.Exists(inputPath))
        {
            error = "XPS input file was not found.";
            return false;
        }

        try
        {
            var dir = Path.GetDirectoryName(outputPath);
            // The output directory is created up front so the converter can write the PDF file.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            PdfSharp.Xps.XpsConverter.Convert(inputPath, outputPath, 0);
            // A missing or zero-length output file is treated as a failure even when the converter
            // returned without throwing.
            if (!File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
            {
                error = "XPS to PDF conversion produced no output.";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            error = $"XPS conversion failed: {ex.Message}";
            return false;
        }
    }
}
