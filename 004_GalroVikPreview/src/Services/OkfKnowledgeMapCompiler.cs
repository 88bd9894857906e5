using System.IO;

namespace GalroVik.Preview.Services;

/// <summary>Loads the concept documents of a knowledge-map bundle directory.</summary>
internal static class OkfKnowledgeMapCompiler
{
    public const string BundleFolderName = "knowledge-map";
    public const string MarkdownStagingFolderName = "_markdown";

    /// <summary>
    /// Concepts' relative paths are taken from <paramref name="libraryRoot"/> when one is given (a
    /// bundle in a library's subfolder), so they match the library's file ids; otherwise from the bundle.
    /// </summary>
    public static IReadOnlyList<OkfConceptInfo> LoadBundle(string bundleRoot, int? maxBodyChars = null, string? libraryRoot = null)
    {
        // A missing bundle folder yields an empty list instead of throwing.
        if (!System.IO.Directory.Exists(bundleRoot))
            return Array.Empty<OkfConceptInfo>();

        var concepts = new List<OkfConceptInfo>();
        foreach (var file in System.IO.Directory.EnumerateFiles(bundleRoot, "*.md", System.IO.SearchOption.AllDirectories))
        {
            var name = Path.GetFileName(file);
            // Index and log notes are skipped at any depth, whatever their letter case.
            if (name.Equals("index.md", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("log.md", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Separators are normalised to forward slashes so the staging-prefix check and the
            // sort behave the same on Windows.
            var relativePath = Path.GetRelativePath(bundleRoot, file).Replace('\\', '/');
            // Only the staging folder directly under the bundle root is excluded; a nested folder
            // with the same name is still loaded.
            if (relativePath.StartsWith($"{MarkdownStagingFolderName}/", StringComparison.OrdinalIgnoreCase))
                continue;

            var content = File.ReadAllText(file);
            ParseFrontmatter(content, out var meta, out var body);
            // A null or negative cap keeps the full body, and a cap of 0 gives an empty body.
            if (maxBodyChars is { } cap && cap >= 0 && body.Length > cap)
            {
                body = body[..cap];
            }

            // Without a usable title the file name is used, so "notes/foo.md" becomes "foo".
            var title = meta.TryGetValue("title", out var t) && !string.IsNullOrWhiteSpace(t)
                ? t
                : Path.GetFileNameWithoutExtension(file);
            var type = meta.TryGetValue("type", out var tp) && !string.IsNullOrWhiteSpace(tp) ? tp : "Document";
            // Unlike title and type, a blank description is kept as it is.
            var description = meta.TryGetValue("description", out var d) ? d : "";

            concepts.Add(new OkfConceptInfo
            {
                AbsolutePath = file,
                RelativePath = libraryRoot == null ? relativePath : Path.GetRelativePath(libraryRoot, file).Replace('\\', '/'),
                Title = title,
                Type = type,
                Body = body,
                Description = description,
            });
        }

        // Sorting by relative path gives a stable order, whatever order the files were enumerated
        // in.
        return concepts.OrderBy(c => c.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Reads a concept body for preview, truncated to
    /// <paramref name="maxBodyChars"/> when that is not negative.</summary>
    public static string ReadBodyForPreview(string absolutePath, int maxBodyChars, out bool truncated)
    {
        truncated = false;
        // A blank or missing path returns an empty body with truncated left false.
        if (string.IsNullOrWhiteSpace(absolutePath) || !File.Exists(absolutePath))
            return "";

        var content = File.ReadAllText(absolutePath);
        ParseFrontmatter(content, out _, out var body);
        if (maxBodyChars >= 0 && body.Length > maxBodyChars)
        {
            truncated = true;
            return body[..maxBodyChars];
        }

        return body;
    }

    /// <summary>Reads `key: value` lines from the frontmatter; values may contain colons,<br />
    /// the last occurrence of a repeated key wins, and quotes around values are stripped.<br />
    /// Without frontmatter the whole text is returned as body.</summary>
    internal static void ParseFrontmatter(string text, out Dictionary<string, string> meta, out string body)
    {
        meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        body = text;
        if (!YamlFrontmatter.TrySplit(text, out var yaml, out body))
        {
            // TrySplit has already written to body, so the full text is restored here.
            body = text;
            return;
        }

        foreach (var raw in yaml.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var colon = line.IndexOf(':');
            // Lines with no colon, or with a colon at the very start, have no key and are ignored.
            if (colon <= 0) continue;
            var key = line[..colon].Trim();
            // Only double quotes are trimmed, so `title: "A: B"` yields A: B.
            var value = line[(colon + 1)..].Trim().Trim('"');
            if (!string.IsNullOrEmpty(key)) meta[key] = value;
        }
    }
}

internal sealed class OkfConceptInfo
{
    public required string AbsolutePath { get; init; }
    public required string RelativePath { get; init; }
    public required string Title { get; init; }
    public required string Type { get; init; }
    public required string Body { get; init; }
    public string Description { get; init; } = "";
}
