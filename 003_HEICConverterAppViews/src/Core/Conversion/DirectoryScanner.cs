/*
 * Lazily lists the HEIC and HEIF files under a folder, optionally recursing, as HeicFileInfo
 * records.
 */
using System.IO;

namespace HEICConverter.Core.Conversion;

/// <summary>Finds HEIC and HEIF images in a folder.</summary>
public sealed class DirectoryScanner
{
    public static bool IsHeicFile(string path)
    {
        var ext = Path.GetExtension(path);
        // Matches by extension only, ignoring case: "IMG.HEIC" matches, while "a.heics" and a file
        // with no extension do not.
        return ext.Equals(".heic", StringComparison.OrdinalIgnoreCase) || ext.Equals(".heif", StringComparison.OrdinalIgnoreCase);
    }

    public IEnumerable<HeicFileInfo> ScanDirectory(string path, bool includeSubfolders)
    {
        // IgnoreInaccessible skips folders that cannot be read instead of throwing. Files are
        // yielded as enumeration proceeds, not collected up front.
        var option = new EnumerationOptions { RecurseSubdirectories = includeSubfolders, IgnoreInaccessible = true };
        foreach (var file in Directory.EnumerateFiles(path, "*", option))
        {
            if (IsHeicFile(file))
                yield return GetFileInfo(file, path);
        }
    }

    public HeicFileInfo GetFileInfo(string filePath, string rootPath)
    {
        var info = new FileInfo(filePath);
        return new HeicFileInfo
        {
            FullPath = info.FullName,
            FileName = info.Name,
            Directory = info.DirectoryName ?? rootPath,
            FileSize = info.Length,
            LastWriteTime = info.LastWriteTime
        };
    }
}
