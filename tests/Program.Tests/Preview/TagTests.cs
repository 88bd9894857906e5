/*
 * Tests tag indexing, user tags, place names, graph building and the generated graph and map pages
 * against a small fixed corpus. The four bodies form two groups with no shared words, so files,
 * tags and edges are expected to stay inside a group. The warmup tests write that corpus to a temp
 * folder and load the saved index back through a fingerprint of the file set. The builder tests
 * feed the same texts in from memory instead. The thumbnail test shells out to an ImageMagick
 * program found on PATH, both to make the source image and to measure the result.
 */
using System.Diagnostics;
using System.Text.Json;
using GalroVik.Preview.Views;
using GalroVik.Preview.Services;
using Xunit;

namespace Program.Tests.Preview;

public class TagTests
{
    // The stores live beside the index, under the configured storage name: configure first.
    public TagTests() => PreviewTestHost.Ensure();

    /// <summary>
    /// The first two bodies share chloroplast, chlorophyll, photosynthesis and sunlight; the last
    /// two share castle, keep, moat and medieval; no word links the two pairs.
    /// </summary>
    private static readonly string[] Bodies =
    {
        "Photosynthesis in green plants turns sunlight into sugar. The chloroplast holds chlorophyll.",
        "A chloroplast study: chlorophyll absorbs sunlight during photosynthesis in algae.",
        "Medieval castle architecture used thick stone walls and a moat around the keep.",
        "The castle keep and the moat defended medieval towns against siege engines.",
    };

    /// <summary>
    /// In-memory inputs with ids of the form notes/docN.txt; only doc0 carries a frontmatter tag,
    /// so the graph tests need no disk.
    /// </summary>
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

    /// <summary>The documents in a library folder: doc0 is Markdown with a frontmatter tag.</summary>
    private static string WriteLibrary()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "notes"));
        for (var i = 0; i < Bodies.Length; i++)
        {
            // On disk doc0 is notes/doc0.md with YAML frontmatter, so its file id differs from the
            // in-memory doc0.txt and its biology tag has to come from the frontmatter.
            var path = Path.Combine(root, "notes", i == 0 ? "doc0.md" : $"doc{i}.txt");
            File.WriteAllText(path, i == 0 ? "---\ntags: [biology]\n---\n" + Bodies[i] : Bodies[i]);
        }

        return root;
    }

    /// <summary>
    /// Saved tag indexes are validated against this value, which is computed over the files
    /// collected from the folder.
    /// </summary>
    private static string Fingerprint(string root) =>
        LibraryIndexService.ComputeFingerprint(LibraryIndexService.CollectLibraryFiles(root, null, CancellationToken.None));

    [Fact]
    public async Task Warmup_tags_a_library_folder_with_occurrences_and_related_files_the_same_each_time()
    {
        var root = WriteLibrary();

        await LibraryTagIndexWarmup.RebuildAndSaveAsync(root, null, CancellationToken.None);
        // Loading with the current fingerprint is expected to succeed right after a rebuild, hence
        // the null-forgiving operator.
        var index = LibraryTagIndexStore.TryLoad(root, Fingerprint(root))!;

        // Lookups use "Chloroplast", "biology", "moat" and an uppercased file id, so the tag and
        // file maps are expected to ignore case.
        var chloroplast = index.TagsByName["Chloroplast"];
        // Two documents mention chloroplast: doc0 and doc1.
        Assert.Equal(2, chloroplast.DocCount);
        var occurrence = chloroplast.Occurrences.First(o => o.FileId == "notes/doc1.txt");
        // doc1 is plain text, so Start and Length index the raw body directly with no frontmatter
        // to skip.
        Assert.Equal("chloroplast", Bodies[1].Substring(occurrence.Start, occurrence.Length), ignoreCase: true);
        Assert.Contains("chloroplast", occurrence.Snippet, StringComparison.OrdinalIgnoreCase);
        Assert.Equal(Path.Combine(root, "notes", "doc1.txt"), occurrence.AbsolutePath);
        Assert.Equal(TagOccurrenceSource.Frontmatter, index.TagsByName["biology"].Occurrences.Single().Source);
        // doc0 and doc1 share several terms and count as related, while doc2 shares none with
        // doc0.
        Assert.Contains("notes/doc1.txt", index.FilesById["NOTES/DOC0.MD"].RelatedFileIds);
        Assert.DoesNotContain("notes/doc2.txt", index.FilesById["notes/doc0.md"].RelatedFileIds);
        Assert.Contains("medieval", index.FilesById["notes/doc3.txt"].Tags);

        await LibraryTagIndexWarmup.RebuildAndSaveAsync(root, null, CancellationToken.None);
        var again = LibraryTagIndexStore.TryLoad(root, Fingerprint(root))!;
        // BuiltAt is a timestamp that differs between runs, so it is copied over before the JSON
        // comparison checks that everything else is identical.
        again.BuiltAt = index.BuiltAt;
        Assert.Equal(JsonSerializer.Serialize(index), JsonSerializer.Serialize(again));
    }

    [Fact]
    public async Task Cache_is_refused_for_another_file_set_until_the_indexer_finalizes_it()
    {
        var root = WriteLibrary();
        await LibraryTagIndexWarmup.RebuildAndSaveAsync(root, null, CancellationToken.None);
        var before = Fingerprint(root);
        var added = Path.Combine(root, "notes", "doc4.txt");
        File.WriteAllText(added, "A moat and a castle wall.");

        // Upsert adds doc4 to the saved index, but the fingerprint check below shows it is not yet
        // stamped for the new file set.
        await LibraryTagIndexWarmup.UpsertAndSaveAsync(root, new[] { added }, null, CancellationToken.None);

        // TryLoad is expected to refuse both the old fingerprint and the new one until the
        // fingerprint is finalized.
        Assert.Null(LibraryTagIndexStore.TryLoad(root, before));
        Assert.Null(LibraryTagIndexStore.TryLoad(root, Fingerprint(root)));
        // TryLoadAny skips the fingerprint check, which shows the upserted content was saved.
        Assert.Contains("notes/doc4.txt", LibraryTagIndexStore.TryLoadAny(root)!.FilesById.Keys);
        // Finalizing stamps the current file set, after which a normal TryLoad returns the index
        // including doc4's moat occurrence.
        LibraryTagIndexStore.FinalizeFingerprint(root, LibraryIndexService.CollectLibraryFiles(root, null, CancellationToken.None), CancellationToken.None);
        Assert.Contains("notes/doc4.txt", LibraryTagIndexStore.TryLoad(root, Fingerprint(root))!.TagsByName["moat"].Occurrences.Select(o => o.FileId));
    }

    [Fact]
    public void User_tags_are_added_renamed_applied_hidden_and_deleted_and_survive_a_reload()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var store = new LibraryUserTagStore();
        store.Load(root);

        // A backslash path and a forward-slash path name the same file, and tags match without
        // regard to case, so the second add is a duplicate and returns false.
        Assert.True(store.AddTag(@"trip\a.jpg", "Beach"));
        Assert.False(store.AddTag("trip/a.jpg", "beach"));
        // The return value counts files newly tagged: a.jpg already has beach and b.jpg gains it,
        // so 1.
        Assert.Equal(1, store.ApplyTagToMany(new[] { "trip/a.jpg", "trip/b.jpg" }, "beach"));
        // The rename matches "BEACH" to the stored tag and changes it on both files.
        Assert.Equal(2, store.RenameTag("BEACH", "Coast"));
        // Suppression hides a tag that is not a user tag on this file, and it is stored apart from
        // user tags.
        store.SuppressTagOnFile("trip/b.jpg", "camera:Canon");
        // Only b.jpg has coast; c.jpg never did, so the count is 1.
        Assert.Equal(1, store.RemoveTagFromMany(new[] { "trip/b.jpg", "trip/c.jpg" }, "coast"));

        // A fresh store loaded from the same root reads back what the first store saved.
        var reloaded = new LibraryUserTagStore();
        reloaded.Load(root);
        Assert.Equal(new[] { "Coast" }, reloaded.GetTags("trip/a.jpg"));
        Assert.True(reloaded.IsUserTag("TRIP/A.JPG", "coast") && reloaded.IsKnownUserTag("Coast"));
        Assert.True(reloaded.IsSuppressedOnFile("trip/b.jpg", "camera:canon"));
        // After removal from b.jpg, Coast has one posting, on a.jpg.
        Assert.Equal(("Coast", 1), reloaded.EnumerateTagPostings().Select(p => (p.Tag, p.Count)).Single());

        Assert.Equal(1, reloaded.DeleteTagEverywhere("coast"));
        var last = new LibraryUserTagStore();
        last.Load(root);
        Assert.False(last.IsKnownUserTag("Coast"));
        // Deleting the user tag leaves the suppression in place, with its original casing.
        Assert.Equal(new[] { "camera:Canon" }, last.GetSuppressedTags("trip/b.jpg"));
    }

    [Fact]
    public void Place_tags_of_photos_get_the_nearest_shipped_city()
    {
        var places = new LibraryPlaceNameStore();

        // Coordinates in a place tag resolve to the nearest city in the data shipped with the
        // store.
        Assert.Equal("Paris, FR", places.TryGetDisplayName("place:48.860,2.340"));
        Assert.Equal("Boston, MA", places.TryGetDisplayName("place:42.350,-71.070"));
        // These coordinates are expected to resolve to no city, and a tag without the place prefix
        // returns null rather than throwing.
        Assert.Null(places.TryGetDisplayName("place:0.000,-30.000"));
        Assert.Null(places.TryGetDisplayName("taken:2021-03"));
        // The name is trimmed and given the place-name prefix.
        Assert.Equal("place-name:Paris, FR", LibraryPlaceGrid.FormatPlaceNameTag(" Paris, FR "));
    }

    [Fact]
    public void Tag_graph_links_tags_sharing_files_and_adds_files_and_folders_as_it_grows()
    {
        var index = LibraryTagIndexBuilder.Build(Inputs(), "/lib");

        // At Standard density the graph holds only concept nodes, so ConceptCount equals the node
        // count.
        var standard = LibraryTagGraphBuilder.Build(index, LibraryTagGraphDensity.Standard, "/lib", Array.Empty<LibraryIndexDocument>());
        Assert.Contains(standard.Nodes, n => n.Id == "tag:castle");
        // An edge may be stored in either direction, so both orientations are accepted; its Files
        // lists the two castle documents in order.
        var edge = Assert.Single(standard.Edges, e => e.From == "tag:castle" && e.To == "tag:moat" || e.From == "tag:moat" && e.To == "tag:castle");
        Assert.Equal(new[] { "notes/doc2.txt", "notes/doc3.txt" }, edge.Files);
        // Castle and chloroplast never share a file, so no edge joins them.
        Assert.DoesNotContain(standard.Edges, e => e.From.Contains("castle") && e.To.Contains("chloroplast"));
        Assert.Equal(standard.Nodes.Count, standard.ConceptCount);

        var full = LibraryTagGraphBuilder.Build(index, LibraryTagGraphDensity.Full, "/lib", Array.Empty<LibraryIndexDocument>());
        // Full density adds file-to-tag edges and folder-to-file edges, with folder nodes named
        // folder: plus the relative folder path.
        Assert.Contains(full.Edges, e => e.From == "notes/doc2.txt" && e.To == "tag:castle");
        Assert.Contains(full.Edges, e => e.From == "folder:notes" && e.To == "notes/doc2.txt");
        // A null index is expected to produce an empty graph rather than throw.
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
        // four.md has neither incoming nor outgoing edges, so it is the one orphan; two.md counts
        // as linked through its incoming edge.
        Assert.Equal(1, graph.OrphanCount);
    }

    [Fact]
    public void Graph_page_carries_the_graph_the_messages_and_the_functions_the_window_calls()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // The saved layout is read back into the page options, so the page is expected to embed it
        // as x, y and pinned.
        LibraryGraphLayoutStore.Save(root, new() { ["tag:castle"] = new GraphNodeLayout(12.5, -3, true) });
        var graph = LibraryTagGraphBuilder.Build(LibraryTagIndexBuilder.Build(Inputs(), "/lib"), LibraryTagGraphDensity.Dense, "/lib", Array.Empty<LibraryIndexDocument>());
        var html = KnowledgeMapGraphHtml.Build(graph, dark: true, new KnowledgeMapGraphViewOptions
        {
            FocusFileId = "notes/doc2.txt",
            StartInLocalMode = true,
            Layouts = LibraryGraphLayoutStore.TryLoad(root),
        });

        // The list holds the message names the page posts, the window functions the host calls,
        // and JSON fragments for focus, local mode, the saved layout and a tag node.
        foreach (var part in new[] { "'select'", "'openNode'", "'selectEdge'", "fromLabel", "files:", "'expandGraph'", "'layoutSave'",
                     "window.resize", "window.ensureInitialFocus", "window.selectNode", "\"focus\":\"notes/doc2.txt\"", "\"local\":true",
                     "\"tag:castle\":{\"x\":12.5,\"y\":-3,\"pinned\":true}", "\"id\":\"tag:moat\"" })
            Assert.Contains(part, html);
        // The page is expected to contain no http text at all, so it points at no remote
        // resources.
        Assert.DoesNotContain("http", html);

        // The shrunk graph keeps every node but empties each edge's file list.
        var shrunk = KnowledgeMapGraphHtml.ShrinkForNavigate(graph);
        Assert.Equal(graph.Nodes.Count, shrunk.Nodes.Count);
        Assert.All(shrunk.Edges, e => Assert.Empty(e.Files));
    }

    [Fact]
    public void Map_page_loads_leaflet_from_the_folder_and_talks_to_the_window()
    {
        // The caption carries script-closing markup to check that it is escaped rather than
        // embedded raw.
        var pins = new[] { new PhotoMapPin("trip/a.jpg", "</script><b>", 48.85, 2.35, "trip/a.jpg", "Paris, FR", "thumbs/x.jpg") };
        var html = LibraryPhotoMapHtml.Build(pins, dark: false, canGenerateThumbs: true);

        // Leaflet files and the basemap are referenced by relative names, so they load from the
        // page's own folder; "1 photo" is the count label for one pin.
        foreach (var part in new[] { "src=\"leaflet.js\"", "href=\"leaflet.css\"", "'world-basemap.jpg'", "'selectPhoto'", "'requestThumb'",
                     "window.evtarelSetThumb", "window.evtarelThumbFailed", "var map", "trip/a.jpg", "thumbs/x.jpg", "1 photo" })
            Assert.Contains(part, html);
        Assert.DoesNotContain("</script><b>", html);
    }

    [Fact]
    public async Task Thumbnail_of_a_png_fits_the_edge_and_is_found_again()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var png = Path.Combine(dir, "wide.png");
        // The code runs the magick it is given; Debian's ImageMagick 6 names the same program convert.
        var magick = FindOnPath("magick") ?? FindOnPath("convert");
        Assert.NotNull(magick);
        // Makes a 300x120 source image for the thumbnailer.
        RunMagick(magick!, "-size", "300x120", "xc:#c85028", png);

        // A longest edge of 64 scales 300x120 by 64/300, giving 64 by 25.6, which the assertion
        // below expects as 26.
        var url = await PhotoMapThumbCache.EnsureThumbAsync(dir, png, magick, 64, CancellationToken.None);

        Assert.NotNull(url);
        // The URL is relative to the folder, and a later lookup for the same image finds the same
        // thumbnail.
        Assert.Equal(url, PhotoMapThumbCache.TryGetRelativeUrl(dir, png));
        var size = RunMagick(magick!, Path.Combine(dir, url!), "-format", "%wx%h", "info:");
        Assert.Equal("64x26", size);
        // Eligibility goes by extension alone.
        Assert.True(PhotoMapThumbCache.IsEligibleImage(".heic"));
        Assert.False(PhotoMapThumbCache.IsEligibleImage(".txt"));
    }

    /// <summary>
    /// Returns the first PATH entry holding a file with this exact name, or null if PATH is unset
    /// or nothing matches.
    /// </summary>
    private static string? FindOnPath(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
        .Select(dir => Path.Combine(dir, name))
        .FirstOrDefault(File.Exists);

    private static string RunMagick(string magick, params string[] args)
    {
        // Arguments go through ArgumentList, so each is passed as a single argument without manual
        // quoting.
        var start = new ProcessStartInfo(magick) { RedirectStandardOutput = true };
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Reading output to the end before waiting keeps the child from blocking on a full output
        // pipe.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Trim();
    }
}
