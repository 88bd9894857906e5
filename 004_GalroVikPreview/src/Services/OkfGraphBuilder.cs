using System.IO;
using System.Text.RegularExpressions;

namespace GalroVik.Preview.Services;

/// <summary>A graph node: a concept or file (id = its normalized relative path), a <c>tag:</c> or a <c>folder:</c>.</summary>
internal sealed class OkfGraphNode
{
    public required string Id { get; init; }

    public required string Label { get; init; }

    /// <summary>The concept's type, or "tag", "folder" or "file".</summary>
    public string Group { get; init; } = "";

    /// <summary>How much the node carries (a tag's file count); drawn as its size.</summary>
    public int Weight { get; init; } = 1;
}

/// <summary>A graph edge between two node ids, with the files it stands for.</summary>
internal sealed class OkfGraphEdge
{
    public const string KindLink = "link";
    public const string KindMembership = "membership";
    public const string KindTopic = "topic";

    public required string From { get; init; }

    public required string To { get; init; }

    public string Kind { get; init; } = KindLink;

    public int Weight { get; init; } = 1;

    public List<string> Files { get; init; } = new();
}

/// <summary>
/// The knowledge map of an OKF bundle: one node per concept, and an edge for each Markdown link
/// (<c>[text](other.md)</c>) or wiki link (<c>[[Other]]</c>) from one concept to another.
/// </summary>
internal static partial class OkfGraphBuilder
{
    [GeneratedRegex(@"\]\(\s*<?([^)<>#?\s]+\.md)")]
    private static partial Regex MarkdownLink();

    [GeneratedRegex(@"\[\[([^\]|#]+)")]
    private static partial Regex WikiLink();

    public static OkfGraphModel Build(IReadOnlyList<OkfConceptInfo> concepts)
    {
        var model = new OkfGraphModel();
        var byPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var concept in concepts)
        {
            var id = LibraryTagSeedResolver.NormalizeFileId(concept.RelativePath);
            if (!byPath.TryAdd(id, id))
                continue;
            byName.TryAdd(concept.Title.Trim(), id);
            byName.TryAdd(Path.GetFileNameWithoutExtension(id), id);
            model.Nodes.Add(new OkfGraphNode { Id = id, Label = concept.Title, Group = concept.Type });
        }

        var seen = new HashSet<(string, string)>();
        foreach (var concept in concepts)
        {
            var from = LibraryTagSeedResolver.NormalizeFileId(concept.RelativePath);
            var folder = Path.GetDirectoryName(from)?.Replace('\\', '/') ?? "";
            var targets = MarkdownLink().Matches(concept.Body)
                .Select(m => ResolveRelative(folder, Uri.UnescapeDataString(m.Groups[1].Value)))
                .Select(path => byPath.GetValueOrDefault(path))
                .Concat(WikiLink().Matches(concept.Body).Select(m => byName.GetValueOrDefault(m.Groups[1].Value.Trim())));
            foreach (var to in targets)
            {
                if (to == null || string.Equals(to, from, StringComparison.OrdinalIgnoreCase) || !seen.Add((from, to)))
                    continue;
                model.Edges.Add(new OkfGraphEdge { From = from, To = to, Kind = OkfGraphEdge.KindLink, Files = { from, to } });
            }
        }

        SetCounts(model);
        return model;
    }

    internal static void SetCounts(OkfGraphModel model)
    {
        var linked = new HashSet<string>(model.Edges.SelectMany(e => new[] { e.From, e.To }), StringComparer.OrdinalIgnoreCase);
        model.ConceptCount = model.Nodes.Count;
        model.EdgeCount = model.Edges.Count;
        model.OrphanCount = model.Nodes.Count(n => !linked.Contains(n.Id));
    }

    /// <summary>"a/b" and "../c.md" give "a/c.md".</summary>
    private static string ResolveRelative(string folder, string link)
    {
        var parts = new List<string>();
        var path = link.StartsWith('/') ? link : folder + "/" + link;
        foreach (var part in path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == "..")
            {
                if (parts.Count > 0)
                    parts.RemoveAt(parts.Count - 1);
            }
            else if (part != ".")
            {
                parts.Add(part);
            }
        }

        return string.Join('/', parts);
    }
}
