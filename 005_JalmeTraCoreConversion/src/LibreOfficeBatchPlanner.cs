namespace JalmeTra.Core.Conversion;

/// <summary>One source file × one target format, planned for a LibreOffice batch run.</summary>
public sealed class LibreOfficeBatchItem
{
    public required WpdFileInfo File { get; init; }
    public required string InputPath { get; init; }
    public required string OutputPath { get; init; }
    public OutputFormat EffectiveFormat { get; init; }
    public required LibreOfficeBatchKey Key { get; init; }
    public required string StagingExtension { get; init; }
    public long SourceBytes { get; init; }
}

/// <summary>Items with equal keys can share one soffice run.</summary>
public sealed record LibreOfficeBatchKey(OutputFamily Family, string ConvertToToken, string? InFilter);

/// <summary>Plans LibreOffice batches: which files go there, how they are keyed and chunked.</summary>
public static class LibreOfficeBatchPlanner
{
    public static long ResolveSourceBytes(WpdFileInfo file, string inputPath)
    {
        if (file.FileSize > 0)
            return file.FileSize;
        try { return File.Exists(inputPath) ? new FileInfo(inputPath).Length : 0; }
        catch { return 0; }
    }

    /// <summary>True when a non-empty output exists that is at least as new as the input.</summary>
    public static bool IsOutputUpToDate(string inputPath, string outputPath)
    {
        try
        {
            if (!File.Exists(outputPath) || !File.Exists(inputPath))
                return false;
            var output = new FileInfo(outputPath);
            return output.Length > 0 && output.LastWriteTimeUtc >= File.GetLastWriteTimeUtc(inputPath);
        }
        catch
        {
            return false;
        }
    }

    public static bool IsDirectLibreOfficeEngine(ProductConfiguration product, string inputPath) =>
        !product.UseFormatRegistry || FormatRegistry.GetEngine(inputPath) == ConversionEngine.LibreOffice;

    public static LibreOfficeBatchKey BuildKey(ProductConfiguration product, string inputPath, OutputFormat format)
    {
        var family = GetFamily(product, inputPath);
        return new LibreOfficeBatchKey(family, format.GetConvertToToken(family), DrawImportFilters.GetImportFilter(inputPath));
    }

    public static OutputFamily GetFamily(ProductConfiguration product, string inputPath) =>
        product.UseFormatRegistry ? FormatRegistry.GetFamily(inputPath) : product.OutputFamily;

    public static string GetStagingExtension(ProductConfiguration product, string inputPath)
    {
        if (product.UseFormatRegistry)
            return FormatRegistry.GetStagingExtension(inputPath);
        var ext = Path.GetExtension(inputPath);
        return string.IsNullOrEmpty(ext) ? product.StagingExtension : ext;
    }

    /// <summary>Groups items by key, in first-seen order, and cuts each group into chunks.</summary>
    public static List<List<LibreOfficeBatchItem>> GroupAndChunk(IReadOnlyList<LibreOfficeBatchItem> items) =>
        items.GroupBy(i => i.Key)
            .SelectMany(g => g.Chunk(ConversionService.LibreOfficeBatchChunkSize).Select(c => c.ToList()))
            .ToList();

    /// <summary>
    /// A work-directory name unique within a chunk: the source's own stem, since LibreOffice names a
    /// CSV's sheet after the file, in a folder of its own, apart from the outputs LibreOffice writes
    /// under that stem into the work directory: "in003/budget.csv". A stem that is empty or already
    /// staged in the chunk becomes "in003".
    /// </summary>
    public static string MakeStagedFileName(int index, string sourcePath, string stagingExtension, IReadOnlyCollection<string> stagedNames)
    {
        var stem = Path.GetFileNameWithoutExtension(sourcePath);
        for (var n = index; stem.Length == 0 || stagedNames.Any(s => Path.GetFileNameWithoutExtension(s).Equals(stem, StringComparison.OrdinalIgnoreCase)); n++)
            stem = $"in{n:D3}";
        return Path.Combine($"in{index:D3}", stem + stagingExtension);
    }
}

/// <summary>Copies inputs into a LibreOffice job directory.</summary>
public static class LibreOfficeJobStaging
{
    private const int Attempts = 3;

    /// <summary>Copies the file, trying again briefly while another process holds it open.</summary>
    public static void StageWithRetry(string sourcePath, string stagedPath, Action<string>? log)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(stagedPath)!);
                CloudFileStaging.CopyIntoJob(sourcePath, stagedPath, log, null);
                return;
            }
            catch (IOException ex) when (IsSharingViolation(ex) && attempt < Attempts)
            {
                log?.Invoke($"Staging {Path.GetFileName(sourcePath)}: file in use, attempt {attempt} of {Attempts}");
                Thread.Sleep(250 * attempt);
            }
        }
    }

    /// <summary>ERROR_SHARING_VIOLATION (32) and ERROR_LOCK_VIOLATION (33), or an access refusal.</summary>
    public static bool IsSharingViolation(Exception ex) =>
        ex is UnauthorizedAccessException
        || (ex is IOException && (ex.HResult & 0xFFFF) is 32 or 33);
}
