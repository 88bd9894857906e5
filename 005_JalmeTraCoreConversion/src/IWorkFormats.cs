namespace JalmeTra.Core.Conversion;

/// <summary>
/// Apple iWork documents (.pages, .numbers, .key). Each comes either as a single zip file or as a
/// package folder carrying the extension; a package counts as one input and is never descended
/// into.
/// </summary>
public static class IWorkFormats
{
    private static readonly Dictionary<string, OutputFamily> Families = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pages"] = OutputFamily.Document,
        [".numbers"] = OutputFamily.Spreadsheet,
        [".key"] = OutputFamily.Presentation,
    };

    /// <summary>The iWork extensions, for extension-based scans.</summary>
    public static IReadOnlyList<string> CompoundExtensions { get; } = [".pages", ".numbers", ".key"];

    public static bool IsIWorkDocumentName(string path) =>
        !string.IsNullOrEmpty(path) && Families.ContainsKey(Path.GetExtension(Path.TrimEndingDirectorySeparator(path)));

    public static bool TryGetFamily(string path, out OutputFamily family) =>
        Families.TryGetValue(Path.GetExtension(Path.TrimEndingDirectorySeparator(path ?? "")), out family);

    public static bool TryGetPrimaryExtension(string path, out string extension)
    {
        extension = IsIWorkDocumentName(path) ? Path.GetExtension(Path.TrimEndingDirectorySeparator(path)).ToLowerInvariant() : "";
        return extension.Length > 0;
    }

    public static string GetFileNameWithoutIWorkExtension(string fileName) =>
        IsIWorkDocumentName(fileName) ? Path.GetFileNameWithoutExtension(Path.TrimEndingDirectorySeparator(fileName)) : fileName;

    /// <summary>True for a folder named like an iWork document (the package form).</summary>
    public static bool IsPackageDirectory(string path) => IsIWorkDocumentName(path) && Directory.Exists(path);

    /// <summary>True when a folder above the path is an iWork package.</summary>
    public static bool IsInsidePackage(string path)
    {
        for (var dir = Path.GetDirectoryName(path); !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
        {
            if (IsPackageDirectory(dir))
                return true;
        }

        return false;
    }

    /// <summary>A file's length, or the total length of the files inside a package folder.</summary>
    public static long GetContentLength(string path)
    {
        try
        {
            if (IsPackageDirectory(path))
                return new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }
}
