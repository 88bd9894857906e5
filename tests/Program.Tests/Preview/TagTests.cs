using System.Text.Json;
using GalroVik.Preview.Services;
using Xunit;

namespace Program.Tests.Preview;

public class TagTests
{
    private static readonly string[] Bodies =
    {
        "Photosynthesis in green plants turns sunlight into sugar. The chloroplast holds chlorophyll.",
        "A chloroplast study: chlorophyll absorbs sunlight during photosynthesis in algae.",
        "Medieval castle architecture used thick stone walls and a moat around the keep.",
        "The castle keep and the moat defended medieval towns against siege engines.",
    };

    private static List<LibraryTagDocumentInput> Inputs() => Bodies
        .Select((body, i) => new LibraryTagDocumentInput
        {
            FileId = $"notes/doc{i}.txt",
            AbsolutePath = $"/lib/notes/doc{i}.txt",
            Title = $"doc{i}",
            Body = body,
            FrontmatterTags = i == 0 ? new[] { "biology" } : null,
        })
        .ToList();

    [Fact]
    public void Build_tags_shared_terms_with_occurrences_and_related_files_the_same_each_time()
    {
        var index = LibraryTagIndexBuilder.Build(Inputs(), "/lib");

        var chloroplast = index.TagsByName["Chloroplast"];
        Assert.Equal(2, chloroplast.DocCount);
        var occurrence = chloroplast.Occurrences.First(o => o.FileId == "notes/doc1.txt");
        Assert.Equal("chloroplast", Bodies[1].Substring(occurrence.Start, occurrence.Length), ignoreCase: true);
        Assert.Contains("chloroplast", occurrence.Snippet, StringComparison.OrdinalIgnoreCase);
        Assert.Equal(TagOccurrenceSource.Frontmatter, index.TagsByName["biology"].Occurrences.Single().Source);
        Assert.Contains("notes/doc1.txt", index.FilesById["NOTES/DOC0.TXT"].RelatedFileIds);
        Assert.DoesNotContain("notes/doc2.txt", index.FilesById["notes/doc0.txt"].RelatedFileIds);
        Assert.Contains("medieval", index.FilesById["notes/doc3.txt"].Tags);

        var again = LibraryTagIndexBuilder.Build(Inputs(), "/lib");
        again.BuiltAt = index.BuiltAt;
        Assert.Equal(JsonSerializer.Serialize(index), JsonSerializer.Serialize(again));
    }

    [Fact]
    public void Tag_graph_links_tags_sharing_files_and_adds_files_and_folders_as_it_grows()
    {
        var index = LibraryTagIndexBuilder.Build(Inputs(), "/lib");

        var standard = LibraryTagGraphBuilder.Build(index, LibraryTagGraphDensity.Standard, "/lib", Array.Empty<LibraryIndexDocument>());
        Assert.Contains(standard.Nodes, n => n.Id == "tag:castle");
        var edge = Assert.Single(standard.Edges, e => e.From == "tag:castle" && e.To == "tag:moat" || e.From == "tag:moat" && e.To == "tag:castle");
        Assert.Equal(new[] { "notes/doc2.txt", "notes/doc3.txt" }, edge.Files);
        Assert.DoesNotContain(standard.Edges, e => e.From.Contains("castle") && e.To.Contains("chloroplast"));
        Assert.Equal(standard.Nodes.Count, standard.ConceptCount);

        var full = LibraryTagGraphBuilder.Build(index, LibraryTagGraphDensity.Full, "/lib", Array.Empty<LibraryIndexDocument>());
        Assert.Contains(full.Edges, e => e.From == "notes/doc2.txt" && e.To == "tag:castle");
        Assert.Contains(full.Edges, e => e.From == "folder:notes" && e.To == "notes/doc2.txt");
        Assert.Null(LibraryTagGraphBuilder.Build(null, LibraryTagGraphDensity.Full, "/lib", Array.Empty<LibraryIndexDocument>()).Nodes.FirstOrDefault());
    }

    [Fact]
    public void Okf_graph_links_concepts_by_markdown_and_wiki_links()
    {
        OkfConceptInfo Concept(string path, string title, string body) =>
            new() { AbsolutePath = "/b/" + path, RelativePath = path, Title = title, Type = "Document", Body = body };

        var graph = OkfGraphBuilder.Build(new[]
        {
            Concept("a/one.md", "One", "See [two](../b/two.md) and [[Three]]."),
            Concept("b/two.md", "Two", "No links."),
            Concept("three.md", "Three", "Back to [one](a/one.md)."),
            Concept("four.md", "Four", "[missing](nowhere.md)"),
        });

        Assert.Equal(
            new[] { "a/one.md>b/two.md", "a/one.md>three.md", "three.md>a/one.md" },
            graph.Edges.Select(e => e.From + ">" + e.To).Order());
        Assert.Equal(1, graph.OrphanCount);
    }
}
