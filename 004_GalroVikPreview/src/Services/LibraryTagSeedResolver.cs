using System.IO;

namespace GalroVik.Preview.Services;

/// <summary>
/// Tags a file already states: the <c>tags</c> of a Markdown file's frontmatter, and an image's
/// metadata tags (place, date taken, camera).
/// </summary>
internal static class LibraryTagSeedResolver
{
    private static readonly HashSet<string> MarkdownExtensions = new(StringComparer.OrdinalIgnoreCase) { ".md", ".markdown" };

    /// <summary>Forward slashes, no leading slash: "\notes\a.md" becomes "notes/a.md".</summary>
    public static string NormalizeFileId(string fileId) =>
        (fileId ?? "").Replace('\\', '/').Trim().TrimStart('/');

    public static IReadOnlyList<string> ResolveSeedTags(LibraryIndexDocument file)
    {
        var tags = new List<string>();
        try
        {
            if (MarkdownExtensions.Contains(file.Extension) && File.Exists(file.AbsolutePath)
                && YamlFrontmatter.TrySplit(File.ReadAllText(file.AbsolutePath), out var yaml, out _))
            {
                tags.AddRange(ReadFrontmatterTags(yaml));
            }
            else if (LibraryImageMetadata.IsImage(file.Extension))
            {
                tags.AddRange(LibraryImageMetadata.TryRead(file.AbsolutePath)?.Tags ?? Array.Empty<string>());
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        return tags.Where(t => !string.IsNullOrWhiteSpace(t))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Reads <c>tags: [a, b]</c>, <c>tags: a, b</c> and a block list of <c>- a</c> lines below
    /// <c>tags:</c>.
    /// </summary>
    private static IEnumerable<string> ReadFrontmatterTags(string yaml)
    {
        var lines = yaml.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (!line.StartsWith("tags:", StringComparison.OrdinalIgnoreCase))
                continue;

            var inline = line["tags:".Length..].Trim().Trim('[', ']');
            foreach (var tag in inline.Split(','))
                yield return Unquote(tag);

            for (var j = i + 1; j < lines.Count && lines[j].TrimStart().StartsWith('-'); j++)
                yield return Unquote(lines[j].TrimStart()[1..]);
        }
    }

    private static string Unquote(string value) => value.Trim().Trim('"', '\'').Trim();
}
