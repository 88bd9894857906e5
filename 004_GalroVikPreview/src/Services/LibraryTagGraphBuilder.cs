using System.IO;

namespace GalroVik.Preview.Services;

/// <summary>
/// The graph of a library without a knowledge map, from its tag index. Standard: the busiest tags,
/// linked where files share them. Dense: more tags, and the files with their tags. Full: every tag
/// and tagged file, and the folders holding the files.
/// </summary>
internal static class LibraryTagGraphBuilder
{
    private const int StandardTagCount = 40;
    private const int DenseTagCount = 150;

    /// <summary>
    /// A null index gives an empty model. files is read only in Dense and Full, and only for
    /// titles.
    /// </summary>
    public static OkfGraphModel Build(
        LibraryTagIndex? index,
        LibraryTagGraphDensity density,
        string? libraryRoot,
        IReadOnlyList<LibraryIndexDocument> files)
    {
        var model = new OkfGraphModel();
        if (index == null)
            return model;

        var take = density switch
        {
            LibraryTagGraphDensity.Full => int.MaxValue,
            LibraryTagGraphDensity.Dense => DenseTagCount,
            _ => StandardTagCount,
        };
        // Tags used by no document are dropped. Ties are broken by score and then by name, so the
        // cut at take keeps the same tags for the same index.
        var tags = index.TagsByName.Values
            .Where(t => t.DocCount > 0)
            .OrderByDescending(t => t.DocCount)
            .ThenByDescending(t => t.Score)
            .ThenBy(t => t.Tag, StringComparer.OrdinalIgnoreCase)
            .Take(take)
            .ToList();
        foreach (var tag in tags)
            model.Nodes.Add(new OkfGraphNode { Id = "tag:" + tag.Tag, Label = tag.Tag, Group = "tag", Weight = tag.DocCount });

        // Files per shown tag, in file id order so the graph comes out the same for the same index.
        var tagFiles = tags.ToDictionary(
            t => t.Tag,
            t => t.Occurrences.Select(o => o.FileId).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList(),
            StringComparer.OrdinalIgnoreCase);
        // Sorted by file id. Each file's list follows the tag ranking above, so a pair key always
        // puts the higher-ranked tag first. For example, a file with tags A, B and C adds one file
        // to each of (A,B), (A,C) and (B,C).
        var fileTags = new SortedDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var tag in tags)
        {
            foreach (var fileId in tagFiles[tag.Tag])
            {
                if (!fileTags.TryGetValue(fileId, out var list))
                    fileTags[fileId] = list = new List<string>();
                list.Add(tag.Tag);
            }
        }

        // Two tags are linked by the files that carry both.
        var shared = new Dictionary<(string, string), List<string>>();
        foreach (var (fileId, names) in fileTags)
        {
            for (var a = 0; a < names.Count; a++)
            {
                for (var b = a + 1; b < names.Count; b++)
                {
                    var key = (names[a], names[b]);
                    if (!shared.TryGetValue(key, out var list))
                        shared[key] = list = new List<string>();
                    list.Add(fileId);
                }
            }
        }

        foreach (var ((a, b), ids) in shared)
            model.Edges.Add(new OkfGraphEdge { From = "tag:" + a, To = "tag:" + b, Kind = OkfGraphEdge.KindTopic, Weight = ids.Count, Files = ids });

        if (density is LibraryTagGraphDensity.Dense or LibraryTagGraphDensity.Full)
        {
            var titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // When two paths normalize to the same id, the first title is kept. A file without a
            // title entry falls back to its file name without extension.
            foreach (var file in files)
                titles.TryAdd(LibraryTagSeedResolver.NormalizeFileId(file.RelativePath), file.Title);

            var folders = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (fileId, names) in fileTags)
            {
                var label = titles.TryGetValue(fileId, out var title) ? title : Path.GetFileNameWithoutExtension(fileId);
                model.Nodes.Add(new OkfGraphNode { Id = fileId, Label = label, Group = "file" });
                foreach (var name in names)
                    model.Edges.Add(new OkfGraphEdge { From = fileId, To = "tag:" + name, Kind = OkfGraphEdge.KindMembership, Files = { fileId } });

                if (density == LibraryTagGraphDensity.Full)
                {
                    var folder = FolderOf(fileId);
                    folders.Add(folder);
                    model.Edges.Add(new OkfGraphEdge { From = "folder:" + folder, To = fileId, Kind = OkfGraphEdge.KindMembership, Files = { fileId } });
                }
            }

            foreach (var folder in folders)
            {
                // The folder "" holds files at the root and is labelled with the root's last
                // segment. For example, "D:\Photos\" gives "Photos".
                var label = folder.Length > 0 ? folder : Path.GetFileName((libraryRoot ?? "").TrimEnd('\\', '/'));
                model.Nodes.Add(new OkfGraphNode { Id = "folder:" + folder, Label = label, Group = "folder" });
            }
        }

        // Counts are set only after every node and edge has been added.
        OkfGraphBuilder.SetCounts(model);
        return model;
    }

    /// <summary>
    /// Returns the part before the last '/', so "a/b/c.jpg" gives "a/b", and "c.jpg" gives "".
    /// </summary>
    private static string FolderOf(string fileId)
    {
        var slash = fileId.LastIndexOf('/');
        return slash < 0 ? "" : fileId[..slash];
    }
}
