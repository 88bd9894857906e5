using System.Globalization;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Output file names built from a pattern. Tokens: {name} (source name without extension),
/// {ext} (source extension), {format} (target format), {date} (yyyy-MM-dd), {time} (HH-mm-ss),
/// {counter} (position in the batch, 001). "{name}" alone is the default naming.
/// </summary>
public static class FilenamePattern
{
    private static readonly char[] InvalidChars = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").Distinct().ToArray();

    public static bool IsCustomPattern(string? pattern) =>
        !string.IsNullOrWhiteSpace(pattern) && pattern.Trim() != "{name}";

    /// <summary>The output base name (no extension) for one source file.</summary>
    public static string Apply(string? pattern, string sourcePath, OutputFormat format, int counter)
    {
        var name = Path.GetFileNameWithoutExtension(sourcePath);
        if (string.IsNullOrWhiteSpace(pattern))
            return name;

        var now = DateTime.Now;
        var result = pattern.Trim()
            .Replace("{name}", name, StringComparison.OrdinalIgnoreCase)
            .Replace("{ext}", Path.GetExtension(sourcePath).TrimStart('.'), StringComparison.OrdinalIgnoreCase)
            .Replace("{format}", format.GetChartLabel(), StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{time}", now.ToString("HH-mm-ss", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{counter}", Math.Max(0, counter).ToString("D3", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);

        result = string.Concat(result.Select(c => InvalidChars.Contains(c) ? '_' : c)).Trim();
        return result.Length == 0 ? name : result;
    }

    /// <summary>The file name the pattern gives for a sample document, for the settings preview.</summary>
    public static string Preview(string? pattern, OutputFormat format) =>
        Apply(pattern, "Document.wpd", format, 1) + format.GetExtension();
}
