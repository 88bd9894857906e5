/*
 * Tests per-library bookmark and open-tab storage, escaping in search-hit export, and command
 * palette filtering. Stores are keyed by library folder, so a second fresh folder checks that
 * nothing leaks across libraries. The palette tests build a few commands, each with a rank and an
 * availability rule, and run them under two filter contexts.
 */
using GalroVik.Preview.Services;
using Xunit;

namespace Program.Tests.Preview;

public class WindowTests
{
    public WindowTests() => PreviewTestHost.Ensure();

    [Fact]
    public void Bookmarks_and_open_tabs_round_trip_per_library()
    {
        var a = PreviewTestHost.NewFolder();
        var b = PreviewTestHost.NewFolder();
        var state = new LibraryBookmarkLibraryState();
        state.Groups.Add(new LibraryBookmarkGroup
        {
            Name = "Reading",
            Items = { new LibraryBookmarkItem { RelativePath = "docs/a.pdf", Title = "A" } },
        });
        LibraryBookmarkStore.SaveForLibrary(a, state);
        // The active path is saved along with the list of open paths.
        LibraryOpenTabsStore.Save(a, new[] { "docs/a.pdf", "b.txt" }, "b.txt");

        // An uppercased path with a trailing separator must load the same library's bookmarks.
        var loaded = LibraryBookmarkStore.LoadForLibrary(a.ToUpperInvariant() + Path.DirectorySeparatorChar);
        var item = Assert.Single(Assert.Single(loaded.Groups).Items);
        Assert.Equal(("docs/a.pdf", "A"), (item.RelativePath, item.Title));
        // A library with nothing saved gives empty collections rather than null.
        Assert.Empty(LibraryBookmarkStore.LoadForLibrary(b).Groups);

        var tabs = LibraryOpenTabsStore.TryLoad(a);
        Assert.Equal(new[] { "docs/a.pdf", "b.txt" }, tabs.Paths);
        Assert.Equal("b.txt", tabs.ActiveRelativePath);
        Assert.Empty(LibraryOpenTabsStore.TryLoad(b).Paths);
    }

    [Fact]
    public void Search_hit_export_escapes_html_and_quotes_csv()
    {
        // Path, title and snippet carry markup, an ampersand, quotes, a comma and a newline.
        var hits = new[]
        {
            new LibrarySearchHit("a/<b>.txt", "/x/a/<b>.txt", "Tom & \"Jerry\"", ".txt", "x < y, then\nnext"),
        };

        // The heading text is escaped too, so no raw tag appears anywhere in the page.
        var html = LibraryPanelExport.SearchHitsToHtml(hits, "<script>");
        Assert.Contains("&lt;script&gt;", html);
        Assert.Contains("Tom &amp; &quot;Jerry&quot;", html);
        Assert.DoesNotContain("<script>", html);
        Assert.DoesNotContain("<b>", html);

        var lines = LibraryPanelExport.SearchHitsToCsv(hits);
        // Rows end in CRLF; fields with quotes, commas or newlines are quoted with inner quotes
        // doubled, while the path with angle brackets stays bare.
        Assert.Equal(
            "Title,RelativePath,Extension,Snippet\r\n\"Tom & \"\"Jerry\"\"\",a/<b>.txt,.txt,\"x < y, then\nnext\"\r\n",
            lines);
    }

    [Fact]
    public void Command_palette_matches_aliases_and_respects_availability()
    {
        CommandPaletteCommand Cmd(string id, string title, string[] aliases, int rank, CommandPaletteAvailability a = CommandPaletteAvailability.Always) =>
            new(id, title, "", CommandPaletteGroup.Actions, "", aliases, "", rank, a);
        var commands = new[]
        {
            Cmd("open", "Open folder", new[] { "browse" }, 2),
            Cmd("ask", "Ask the library", new[] { "chat" }, 1, CommandPaletteAvailability.RequiresAi),
            Cmd("recent", "Saved libraries", new[] { "recent" }, 0, CommandPaletteAvailability.RequiresSavedLibraries),
            Cmd("hide", "Hide properties", Array.Empty<string>(), 3, CommandPaletteAvailability.WhenPropertiesVisible),
        };
        // Under this context the AI command and the properties command drop out while the
        // saved-libraries command stays; the all context below reverses those three.
        var noAi = new CommandPaletteFilterContext(false, true, true, false, false);

        // Aliases match without regard to case.
        Assert.Equal("open", Assert.Single(CommandPaletteFilter.Filter(commands, "BROWSE", noAi)).Id);
        Assert.Empty(CommandPaletteFilter.Filter(commands, "chat", noAi));
        // An empty query lists every available command by ascending rank: recent at 0, then open
        // at 2.
        Assert.Equal(new[] { "recent", "open" }, CommandPaletteFilter.Filter(commands, "", noAi).Select(c => c.Id));
        var all = new CommandPaletteFilterContext(true, false, true, true, false);
        Assert.Equal("ask", Assert.Single(CommandPaletteFilter.Filter(commands, "chat", all)).Id);
        // A whitespace-only query counts as empty: ask 1, open 2, hide 3.
        Assert.Equal(new[] { "ask", "open", "hide" }, CommandPaletteFilter.Filter(commands, " ", all).Select(c => c.Id));
    }
}
