namespace JalmeTra.Core.Conversion;

/// <summary>
/// Known camera RAW extensions (vendor standards + major OEM formats).
/// DNG is the standardized container; most others remain vendor-specific.
/// </summary>
public static class CameraRawFormats
{
    /// <summary>Lowercase, leading-dot extensions.</summary>
    public static readonly IReadOnlyList<string> Extensions = new[]
    {
        // Adobe / open-standard
        ".dng",
        // Canon
        ".cr2", ".cr3",
        // Nikon
        ".nef", ".nrw",
        // Sony
        ".arw",
        // Olympus / OM System
        ".orf",
        // Panasonic
        ".rw2",
        // Pentax
        ".pef",
        // Fujifilm
        ".raf",
        // Samsung
        ".srw",
        // Other and older vendor formats
        ".raw", ".crw", ".mrw", ".x3f", ".erf", ".mef", ".mos", ".kdc", ".dcr", ".3fr", ".fff", ".iiq", ".rwl", ".sr2", ".srf",
    };

    /// <summary>
    /// Case-insensitive, so ".CR2" matches although the list is lowercase.
    /// </summary>
    private static readonly HashSet<string> ExtensionSet = new(Extensions, StringComparer.OrdinalIgnoreCase);

    public static bool IsCameraRawExtension(string pathOrExtension)
    {
        if (string.IsNullOrWhiteSpace(pathOrExtension)) return false;
        // A lone extension such as ".nef" is looked up directly; separators mean it is a path.
        if (pathOrExtension.StartsWith('.') && pathOrExtension.IndexOfAny(new[] { '/', '\\', ':' }) < 0)
            return ExtensionSet.Contains(pathOrExtension);

        var ext = Path.GetExtension(pathOrExtension);
        // A bare word with no dot or separator, such as "arw", is read as an extension.
        if (string.IsNullOrEmpty(ext) && pathOrExtension.IndexOfAny(new[] { '/', '\\', '.', ':' }) < 0)
            ext = "." + pathOrExtension;
        return !string.IsNullOrEmpty(ext) && ExtensionSet.Contains(ext);
    }

    /// <summary>Staging extension for temp copies (keeps the original extension, ".dng" when there is none).</summary>
    public static string GetStagingExtension(string path)
    {
        var ext = Path.GetExtension(path);
        return string.IsNullOrEmpty(ext) ? ".dng" : ext;
    }
}
