/*
 * Turns a raw converter error string and the input path into a short category label such as
 * "Spreadsheet file - import failure". ToUserFacing checks in a fixed order and returns on the
 * first match. Empty errors, cloud-provider errors and already user-facing text come first. Next
 * come PDF rendering, the LaTeX, image and print-stream engines, then presentation, database,
 * spreadsheet, rich-text and document import cases. Last are the generic fallbacks built by
 * GenericCategory. The returned label never includes the error text; the error is only searched
 * for keywords, all case-insensitively.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using JalmeTra.Core.Localization;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Converts technical converter failures into short user-facing descriptions.
/// </summary>
public static class ConversionFailureMessages
{
    public static string ToUserFacing(string inputPath, string? technicalError, ConversionEngine? engine = null)
    {
        if (string.IsNullOrWhiteSpace(technicalError))
            return GenericCategory(inputPath, engine);

        // Cloud-provider text gets its own message, ahead of every engine or format check.
        if (CloudFileStaging.IsProviderNotRunningText(technicalError))
            return CloudFileStaging.GetUserFacingMessage(null);

        var error = technicalError.Trim();
        // Text that is already user-facing is passed through, trimmed but otherwise unchanged.
        if (CoreStrings.IsUserFacing(error))
            return error;

        // A caller-supplied engine takes priority over the registry lookup for the path. The file
        // family always comes from the registry.
        var engineKind = engine ?? FormatRegistry.GetEngine(inputPath);
        var family = FormatRegistry.GetFamily(inputPath);
        var ext = Path.GetExtension(inputPath);

        // These checks run before any engine or family test. For example, a .tex file whose error
        // mentions "WebView2" gets the PDF label, not the LaTeX one.
        if (ContainsAny(error, "WebView2", "PDF renderer", "PDF rendering timed out", "PDF output needs the Microsoft Edge"))
            return "Document - PDF conversion failure";

        if (error.Contains("Native SAM writer did not produce", StringComparison.OrdinalIgnoreCase))
            return "Document - conversion failure";

        // Only whole-word "LibreOffice" and "soffice" are rewritten, so the import and crash
        // keywords are still found in the text afterwards.
        if (ContainsAny(error, "LibreOffice", "soffice", "LO ", "no export filter"))
            error = StripLibreOfficeReferences(error);

        // Distinct top-level categories first — never LibreOffice-routed for Latex / ImageMagick / Pcl.
        if (engineKind == ConversionEngine.Latex || LatexDocumentConverter.HasLatexExtension(inputPath) || LatexDocumentConverter.HasDviExtension(inputPath))
            return WithProcessSuffix("LaTeX document - conversion failure", error);
        // This matches on error text as well as on engine and family. A .doc file whose error says
        // "corrupt image" is therefore labelled as an image failure.
        if (engineKind == ConversionEngine.ImageMagick || family == OutputFamily.Image ||
            ContainsAny(error, "magick.exe", "ImageMagick", "corrupt image", "NoDecodeDelegateForImage"))
            return WithProcessSuffix("Image file - conversion failure", error);
        if (engineKind == ConversionEngine.Pcl ||
            PclDocumentConverter.HasStrongPclExtension(inputPath) ||
            PclDocumentConverter.SniffIsPcl(inputPath))
            return WithProcessSuffix("Print stream document - conversion failure", error);

        // A presentation whose error is neither a crash nor an import failure falls through to the
        // later checks.
        if (IsPresentationPath(inputPath, ext, family))
        {
            if (IsProcessCrash(error))
                return PresentationLabel(ext) + " - import failure (process error)";
            if (IsImportFailure(error))
                return PresentationLabel(ext) + " - import failure";
        }
        // .dbf is also in IsSpreadsheetExtension; this earlier check gives it the database label
        // for import failures.
        if (ext.Equals(".dbf", StringComparison.OrdinalIgnoreCase) && IsImportFailure(error))
            return "Database file - import failure";

        if (IsSpreadsheetExtension(ext) || family == OutputFamily.Spreadsheet)
        {
            if (IsImportFailure(error))
                return "Spreadsheet file - import failure";
        }

        if (ext.Equals(".rtf", StringComparison.OrdinalIgnoreCase) && IsImportFailure(error))
            return "Rich text document - import failure";

        if (engineKind == ConversionEngine.LibreOffice || family is OutputFamily.Document or OutputFamily.Drawing)
        {
            if (IsProcessCrash(error))
                return "Document - import failure (process error)";
            if (IsImportFailure(error))
                return "Document - import failure";
        }

        // The generic crash label has no dash, for example "Video file (process error)".
        if (IsProcessCrash(error))
            return GenericCategory(inputPath, engineKind) + " (process error)";

        if (IsImportFailure(error))
            return GenericCategory(inputPath, engineKind) + " - import failure";

        return GenericCategory(inputPath, engineKind) + " - conversion failure";
    }

    /// <summary>
    /// The family decides first. Video and Audio count only when the engine is Ffmpeg; otherwise
    /// the engine switch decides. For example, a Video-family file with a LaTeX engine becomes
    /// "LaTeX document".
    /// </summary>
    private static string GenericCategory(string inputPath, ConversionEngine? engine)
    {
        var family = FormatRegistry.GetFamily(inputPath);
        var engineKind = engine ?? FormatRegistry.GetEngine(inputPath);

        return family switch
        {
            OutputFamily.Spreadsheet => "Spreadsheet file",
            OutputFamily.Presentation => "Legacy presentation",
            OutputFamily.Image => "Image file",
            OutputFamily.Video when engineKind == ConversionEngine.Ffmpeg => "Video file",
            OutputFamily.Audio when engineKind == ConversionEngine.Ffmpeg => "Audio file",
            _ => engineKind switch
            {
                ConversionEngine.Latex => "LaTeX document",
                ConversionEngine.WordStar => "WordStar document",
                ConversionEngine.Pcl => "Print stream document",
                ConversionEngine.ImageMagick => "Image file",
                _ => "Document"
            }
        };
    }

    /// <summary>
    /// Only .odp, .sdd and .sxi get the generic label. Any other extension, including an empty one,
    /// is called PowerPoint.
    /// </summary>
    private static string PresentationLabel(string ext)
    {
        if (ext.Equals(".odp", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".sdd", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".sxi", StringComparison.OrdinalIgnoreCase))
            return "Legacy presentation";
        return "Legacy PowerPoint";
    }

    private static bool IsPresentationPath(string inputPath, string ext, OutputFamily family)
    {
        if (family == OutputFamily.Presentation)
            return true;
        if (ext.Equals(".ppt", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".pps", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".odp", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".pot", StringComparison.OrdinalIgnoreCase))
            return true;
        // The file content is sniffed only when the path has no extension at all.
        return string.IsNullOrEmpty(ext) && LegacyContentSignatures.IsOlePowerPointPresentation(inputPath);
    }

    private static bool IsSpreadsheetExtension(string ext) =>
        ext.Equals(".dbf", StringComparison.OrdinalIgnoreCase)
        || ext.Equals(".xls", StringComparison.OrdinalIgnoreCase)
        || ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
        || ext.Equals(".ods", StringComparison.OrdinalIgnoreCase);

    private static bool IsImportFailure(string error) =>
        error.Contains("source file could not be loaded", StringComparison.OrdinalIgnoreCase)
        || error.Contains("Output file not created", StringComparison.OrdinalIgnoreCase)
        || error.Contains("Could not convert", StringComparison.OrdinalIgnoreCase)
        || error.Contains("filter not found", StringComparison.OrdinalIgnoreCase)
        || error.Contains("no export filter", StringComparison.OrdinalIgnoreCase)
        || error.Contains("not produce a PDF", StringComparison.OrdinalIgnoreCase)
        || error.Contains("could not be loaded", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The regex matches "0xC0000" followed by three or four hex digits, anywhere in the text.
    /// </summary>
    private static bool IsProcessCrash(string error) =>
        error.Contains("crashed with exit code", StringComparison.OrdinalIgnoreCase)
        || error.Contains("Access Violation", StringComparison.OrdinalIgnoreCase)
        || error.Contains("Stack Buffer Overrun", StringComparison.OrdinalIgnoreCase)
        || Regex.IsMatch(error, @"0xC0000[0-9A-Fa-f]{3,4}");

    /// <summary>
    /// Used only by the LaTeX, image and print-stream branches. Those return a label even when the
    /// error is not a crash, so the crash marker is appended only when needed.
    /// </summary>
    private static string WithProcessSuffix(string baseMessage, string error)
    {
        if (!IsProcessCrash(error))
            return baseMessage;
        return baseMessage + " (process error)";
    }

    /// <summary>
    /// Returns false when no needles are given.
    /// </summary>
    private static bool ContainsAny(string text, params string[] needles)
    {
        foreach (var n in needles)
        {
            if (text.Contains(n, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static string StripLibreOfficeReferences(string error)
    {
        var cleaned = Regex.Replace(error, @"\bLibreOffice\b", "conversion engine", RegexOptions.IgnoreCase);
        // Both "soffice" and "soffice.exe" become "converter".
        cleaned = Regex.Replace(cleaned, @"\bsoffice(?:\.exe)?\b", "converter", RegexOptions.IgnoreCase);
        return cleaned.Trim();
    }
}
