/*
 * Decides whether a finished Works conversion should get OLE picture recovery, and applies it to a
 * DOCX. Eligibility depends on the output family, the target format, the input extension and
 * whether the source holds presentation streams.
 */
namespace JalmeTra.Core.Conversion;

/// <summary>
/// Applies Works OLE picture recovery after a normal conversion when the container stored WMF/EMF/BMP OLE objects.
/// </summary>
public static class WorksOleImageRecovery
{
    public static bool IsRecoveryTarget(OutputFormat format) =>
        format is OutputFormat.Docx or OutputFormat.Pdf or OutputFormat.Html or OutputFormat.Odt or OutputFormat.Rtf
            or OutputFormat.Epub;

    public static bool ShouldAttempt(string inputPath, OutputFamily family, OutputFormat format)
    {
        if (family != OutputFamily.Document || !IsRecoveryTarget(format))
            return false;
        // A .doc input is excluded by extension alone, whatever its contents.
        if (Path.GetExtension(inputPath).Equals(".doc", StringComparison.OrdinalIgnoreCase))
            return false;
        return WorksOleImageExtractor.HasRecoverableOleImages(inputPath);
    }

    /// <summary>
    /// Returns 0 when nothing was extracted; otherwise it returns what the DOCX patcher returns.
    /// </summary>
    public static int PatchDocx(string sourceWorksPath, string docxPath, Action<string>? log = null)
    {
        var extracted = WorksOleImageExtractor.Extract(sourceWorksPath);
        if (extracted.Count == 0)
        {
            log?.Invoke("OLE recovery: no presentation images extracted");
            return 0;
        }

        log?.Invoke($"OLE recovery: extracted {extracted.Count} image(s) from {Path.GetFileName(sourceWorksPath)}");
        return WorksOleDocxImagePatcher.Patch(docxPath, extracted, log);
    }
}
