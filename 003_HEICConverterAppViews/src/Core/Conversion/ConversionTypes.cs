/*
 * Holds the types shared by conversion: target formats with their extensions and labels, where
 * outputs go, and how name clashes are handled. It also holds naming presets and the scanned-file
 * record. ConversionResult sorts each file of a run into one of three lists, and its counts are
 * read straight from those lists.
 */
using System.IO;

namespace HEICConverter.Core.Conversion;

public enum OutputFormat
{
    Jpg,
    Png,
    Webp,
    Pdf
}

public static class OutputFormatExtensions
{
    /// <summary>
    /// A value outside the four named formats, such as (OutputFormat)7, throws instead of returning
    /// an extension.
    /// </summary>
    public static string GetExtension(this OutputFormat format) => format switch
    {
        OutputFormat.Jpg => ".jpg",
        OutputFormat.Png => ".png",
        OutputFormat.Webp => ".webp",
        OutputFormat.Pdf => ".pdf",
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };

    public static string GetDisplayName(this OutputFormat format) => format switch
    {
        OutputFormat.Jpg => "JPEG Image (.jpg)",
        OutputFormat.Png => "PNG Image (.png)",
        OutputFormat.Webp => "WebP Image (.webp)",
        OutputFormat.Pdf => "PDF Document (.pdf)",
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };
}

/// <summary>Where outputs go. Export is the dialogs' name for Mirror: save into an output folder.</summary>
public enum OutputMode
{
    Alongside,
    Replace,
    Mirror,
    /// <summary>
    /// Export has Mirror's underlying value 2, so a check for Mirror also matches Export.
    /// </summary>
    Export = Mirror
}

public enum ConflictResolution
{
    Overwrite,
    AutoRename,
    Skip
}

public static class NamingPattern
{
    /// <summary>
    /// Patterns with brace placeholders; nothing in these types expands them.
    /// </summary>
    public static readonly string[] Presets = { "{name}", "{name}_{date}", "{name}_{counter}" };
}

public sealed class HeicFileInfo
{
    public required string FullPath { get; init; }
    public required string FileName { get; init; }
    public required string Directory { get; init; }
    public long FileSize { get; init; }
    public DateTime LastWriteTime { get; init; }
}

public sealed class ConversionFileResult
{
    public required HeicFileInfo SourceFile { get; init; }
    public required string OutputPath { get; init; }
    /// <summary>
    /// Derived from OutputPath on each read, so the two can never disagree.
    /// </summary>
    public string OutputFileName => Path.GetFileName(OutputPath);
    public long OutputFileSize { get; init; }
}

public sealed class ConversionResult
{
    public List<ConversionFileResult> SuccessfulFiles { get; } = new();
    /// <summary>
    /// A failed entry keeps the output path it was aiming for along with the error text.
    /// </summary>
    public List<(HeicFileInfo File, string OutputPath, string Error)> FailedFiles { get; } = new();
    public List<(HeicFileInfo File, string Reason)> SkippedFiles { get; } = new();
    public int SuccessCount => SuccessfulFiles.Count;
    public int FailureCount => FailedFiles.Count;
    public int SkippedCount => SkippedFiles.Count;
}
