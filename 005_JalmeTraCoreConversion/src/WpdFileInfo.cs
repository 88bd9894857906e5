namespace JalmeTra.Core.Conversion;

/// <summary>
/// Information about a WPD file.
/// </summary>
public class WpdFileInfo
{
    public required string FullPath { get; init; }
    public required string RelativePath { get; init; }
    public required string FileName { get; init; }
    public required string Directory { get; init; }
    public long FileSize { get; init; }

    /// <summary>
    /// If set, the WPD file came from this archive at <see cref="ArchiveInternalPath"/>.
    /// </summary>
    public string? SourceArchivePath { get; init; }

    /// <summary>The WPD's path inside the source archive.</summary>
    public string? ArchiveInternalPath { get; init; }

    public bool IsFromArchive => SourceArchivePath is not null;
    public bool IsSelected { get; set; } = true;

    public string FileSizeFormatted => FormatFileSize(FileSize);

    private static string FormatFileSize(long bytes)
    {
        string[] sizes = ["B", "KB", "MB", "GB"];
        var order = 0;
        var size = (double)bytes;
        // Sizes stop at GB; larger values are shown as many GB, e.g. 2048 GB rather than 2 TB.
        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }
        // Example: 1536 bytes shows as "1.5 KB"; 1000 bytes stays "1000 B".
        return $"{size:0.#} {sizes[order]}";
    }
}
