/*
 * Checks that a knowledge-map bundle written by the core compiler is read back by the preview
 * library's loader. It also checks that OkfGraphBuilder names graph nodes and edges by their paths
 * inside an enclosing library folder, and that those nodes are files the library index collects.
 */
using GalroVik.Preview.Services;
using Xunit;
using CoreCompiler = JalmeTra.Core.Conversion.OkfKnowledgeMapCompiler;
using LibraryCompiler = GalroVik.Preview.Services.OkfKnowledgeMapCompiler;

namespace Program.Tests;

public class KnowledgeMapTests
{
    [Fact]
    public void Compiled_bundle_is_read_back_by_the_library_and_a_missing_input_is_an_error()
    {
        var dir = Directory.CreateTempSubdirectory("okf").FullName;
        var src = Path.Combine(dir, "src");
        Directory.CreateDirectory(Path.Combine(src, "letters"));
        var md = Path.Combine(dir, "memo.md");
        File.WriteAllText(md, "# Memo\nQuarterly figures.");
        var draft = Path.Combine(dir, "draft.md");
        File.WriteAllText(draft, "# Draft\nEarly figures.");

        // There are three inputs: memo.wpd with its Markdown, gone.wpd whose Markdown does not
        // exist and becomes the single error, and memo.doc, which maps to the same letters/memo
        // name.
        var result = CoreCompiler.Compile(Path.Combine(dir, "out"), src,
        [
            new CoreCompiler.ConceptInput { SourcePath = Path.Combine(src, "letters", "memo.wpd"), MarkdownPath = md, DetectedFormatLabel = "WordPerfect" },
            new CoreCompiler.ConceptInput { SourcePath = Path.Combine(src, "gone.wpd"), MarkdownPath = Path.Combine(dir, "gone.md") },
            new CoreCompiler.ConceptInput { SourcePath = Path.Combine(src, "letters", "memo.doc"), MarkdownPath = draft }
        ], keepMarkdownCopies: true);

        Assert.Equal(2, result.ConceptCount);
        Assert.Single(result.Errors);
        // Paths are sorted ordinally. Because '-' sorts before '.', letters/memo-2.md comes first;
        // separators are turned into '/' for the checks.
        var concepts = LibraryCompiler.LoadBundle(result.BundleRoot).OrderBy(c => c.RelativePath, StringComparer.Ordinal).ToList();
        Assert.Equal(2, concepts.Count);
        // The second input with the stem memo gets the -2 suffix and carries the draft's text.
        Assert.Equal("letters/memo-2.md", concepts[0].RelativePath.Replace('\\', '/'));
        Assert.Contains("Early figures.", concepts[0].Body);
        var concept = concepts[1];
        // The title is memo in lower case, so it does not come from the # Memo heading.
        Assert.Equal("memo", concept.Title);
        Assert.Equal("letters/memo.md", concept.RelativePath.Replace('\\', '/'));
        Assert.Contains("Quarterly figures.", concept.Body);
    }

    [Fact]
    public void Graph_of_a_bundle_in_a_library_subfolder_names_library_files()
    {
        var library = Directory.CreateTempSubdirectory("okf-lib").FullName;
        var bundle = Path.Combine(library, "knowledge-map");
        Directory.CreateDirectory(bundle);
        File.WriteAllText(Path.Combine(bundle, "index.md"), "# Index");
        File.WriteAllText(Path.Combine(bundle, "apples.md"), "See [pears](pears.md).");
        File.WriteAllText(Path.Combine(bundle, "pears.md"), "Pears.");

        // LoadBundle gets the library root as its third argument, so nodes and edges are named
        // relative to the library, for example knowledge-map/apples.md rather than apples.md.
        var graph = OkfGraphBuilder.Build(LibraryCompiler.LoadBundle(bundle, null, library));
        var libraryFiles = LibraryIndexService.CollectLibraryFiles(library, null, CancellationToken.None).Select(f => f.RelativePath);
        // The only link, from apples to pears, is the only edge; index.md links nowhere.
        Assert.Equal(["knowledge-map/apples.md>knowledge-map/pears.md"], graph.Edges.Select(e => e.From + ">" + e.To));
        // Assert.Subset requires every graph node id to be among the relative paths that the
        // library index collects.
        Assert.Subset(libraryFiles.ToHashSet(), graph.Nodes.Select(n => n.Id).ToHashSet());
    }
}
