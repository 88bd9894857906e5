namespace JalmeTra.Core.Conversion;

/// <summary>
/// Files that only accompany another input, such as the Lotus formatting files (.fmt, .fm3, .all)
/// next to a worksheet of the same name; they are staged with it and never converted alone.
/// </summary>
public static class CompanionInputFiles
{
    public static bool IsCompanionOnly(string path)
    {
        var extension = Path.GetExtension(path);
        var directory = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(extension) || string.IsNullOrEmpty(directory))
            return false;

        var stem = Path.GetFileNameWithoutExtension(path);
        foreach (var (primaryExtension, companions) in SpreadsheetCompanionFiles.ExtensionToCompanions)
        {
            if (companions.Contains(extension, StringComparer.OrdinalIgnoreCase) &&
                File.Exists(Path.Combine(directory, stem + primaryExtension)))
            {
                return true;
            }
        }

        return false;
    }
}
