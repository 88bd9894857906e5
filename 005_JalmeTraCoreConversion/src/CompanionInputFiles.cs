namespace JalmeTra.Core.Conversion;

/// <summary>
/// Files that only accompany another input: the Lotus formatting files (.fmt, .fm3, .all) kept
/// next to a worksheet of the same name, which SpreadsheetCompanionFiles stages with it. They are
/// never converted alone.
/// </summary>
public static class CompanionInputFiles
{
    private static readonly string[] CompanionExtensions = [".fmt", ".fm3", ".all"];

    public static bool IsCompanionOnly(string path)
    {
        var extension = Path.GetExtension(path);
        var directory = Path.GetDirectoryName(path);
        if (!CompanionExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase) || string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            return false;

        var stem = Path.GetFileNameWithoutExtension(path);
        return Directory.EnumerateFiles(directory, stem + ".*").Any(sibling =>
            Path.GetFileNameWithoutExtension(sibling).Equals(stem, StringComparison.OrdinalIgnoreCase) &&
            !CompanionExtensions.Contains(Path.GetExtension(sibling), StringComparer.OrdinalIgnoreCase));
    }
}
