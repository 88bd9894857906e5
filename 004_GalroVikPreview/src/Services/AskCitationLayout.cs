namespace GalroVik.Preview.Services;

/// <summary>How a cited or matched file is named on a card.</summary>
internal static class AskCitationLayout
{
    /// <summary>
    /// The title with the file's relative path after it; the path alone when there is no title or the title is
    /// only the file's name.
    /// </summary>
    public static string FileLabel(string title, string relativePath)
    {
        var path = (relativePath ?? "").Replace('\\', '/').Trim().Trim('/');
        var name = (title ?? "").Trim();
        if (name.Length == 0)
            return path;
        if (path.Length == 0
            || name.Equals(path, StringComparison.OrdinalIgnoreCase)
            || name.Equals(System.IO.Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)
            || name.Equals(System.IO.Path.GetFileNameWithoutExtension(path), StringComparison.OrdinalIgnoreCase))
            return path.Length == 0 ? name : path;
        return $"{name} · {path}";
    }
}
