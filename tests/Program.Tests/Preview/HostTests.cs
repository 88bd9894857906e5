/*
 * Tests the preview host against one process-wide configuration with a denied entitlement and a
 * two-search trial. PreviewTestHost configures the host lazily, and every test class calls Ensure
 * in its constructor, so whichever class runs first triggers the single Configure call. The tests
 * then drive static stores and rules directly: the search trial counter and its decision rules,
 * the saved-library registry behind recent libraries, session history, per-library saved searches,
 * and the string resources. Registry and store entries from different tests share one storage
 * name, so each test creates its own temp folders and filters results down to them.
 */
using System.Reflection;
using GalroVik.Preview;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Services;
using Xunit;

namespace Program.Tests.Preview;

/// <summary>Configures GalroVik.Preview once for the test process (Configure may run only once).</summary>
internal static class PreviewTestHost
{
    /// <summary>
    /// Shared by the host options and the corrupt-file test; the trial test expects exactly two
    /// debits before a new query is blocked.
    /// </summary>
    public const int TrialLimit = 2;
    /// <summary>
    /// Lazy defers Configure to the first Ensure and hands every later caller the same options
    /// instance.
    /// </summary>
    private static readonly Lazy<PreviewHostOptions> Options = new(() =>
    {
        // A new GUID in the storage base name means the trial counter and stores start empty in
        // each test process; the denied entitlement is what makes the trial apply at all.
        var options = new PreviewHostOptions
        {
            StorageBaseName = "GalroVikPreviewTests-" + Guid.NewGuid().ToString("N"),
            SearchTrialLimit = TrialLimit,
            VirtualHostName = "library.test",
            WebView2UserDataFolderName = "GalroVikPreviewTests.WebView2",
            SettingsStore = new InMemoryPreviewSettingsStore(),
            Entitlement = ViewerEntitlement.Denied("Buy Plus"),
            SofficePath = "/usr/bin/soffice",
        };
        PreviewBootstrap.Configure(options);
        return options;
    });

    public static PreviewHostOptions Ensure() => Options.Value;

    /// <summary>
    /// Each call makes a uniquely named temp folder that really exists, because the
    /// recent-libraries listing is expected to leave out folders missing on disk.
    /// </summary>
    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "gvp-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

public class HostTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so this runs before every test, but only the first
    /// call in the process actually configures.
    /// </summary>
    public HostTests() => PreviewTestHost.Ensure();

    [Fact]
    public void Search_trial_debits_distinct_queries_and_blocks_at_the_limit()
    {
        var options = PreviewBootstrap.Options;
        // A positive limit with no entitlement means the trial is offered, the viewer reports
        // NotEntitled, and the message is the text given to Denied.
        Assert.True(SearchTrialRules.IsOffered(options.SearchTrialLimit, options.Entitlement.IsEntitled));
        Assert.Equal(ViewerAvailability.NotEntitled, PreviewFeatureGate.GetViewerAvailability());
        Assert.Equal("Buy Plus", PreviewFeatureGate.GetUnavailableMessage());

        // Holds the normalized key of the last charged query, which Decide uses to let an
        // immediate repeat run without charge.
        string? lastDebited = null;
        var changes = 0;
        Action counted = () => changes++;
        SearchTrialStore.Changed += counted;
        // Mirrors the host's flow: normalize the query, decide from the stored used count, the
        // limit and the last charged key, and only on RunAndDebit bump the stored count and
        // remember the key.
        SearchTrialDecision Run(string text)
        {
            var key = SearchTrialRules.NormalizeQueryKey(new LibrarySearchQuery { Text = text });
            var decision = SearchTrialRules.Decide(
                SearchTrialStore.LoadUsed(options.StorageBaseName), options.SearchTrialLimit, lastDebited, key);
            if (decision == SearchTrialDecision.RunAndDebit)
            {
                SearchTrialStore.Increment(options.StorageBaseName);
                lastDebited = key;
            }
            return decision;
        }

        Assert.Equal(new SearchTrialStatus(true, 2, 0), ConversionLibraryHost.GetSearchTrialStatus());
        Assert.Equal(SearchTrialDecision.RunAndDebit, Run("budget"));
        // Trimming and case folding give the same key as "budget", which matches lastDebited, so
        // it runs free and one search remains.
        Assert.Equal(SearchTrialDecision.RunWithoutDebit, Run("  BUDGET "));
        Assert.Equal(1, ConversionLibraryHost.GetSearchTrialStatus().Remaining);
        Assert.Equal(SearchTrialDecision.RunAndDebit, Run("q3 plan"));
        Assert.Equal(0, ConversionLibraryHost.GetSearchTrialStatus().Remaining);
        // Both searches are used, so a new key is blocked, and lastDebited stays the key of "q3
        // plan".
        Assert.Equal(SearchTrialDecision.Block, Run("invoice"));
        // The doubled space collapses to the last charged key, so this repeat still runs free at
        // the limit and Used stays 2.
        Assert.Equal(SearchTrialDecision.RunWithoutDebit, Run("q3  plan"));
        Assert.Equal(2, ConversionLibraryHost.GetSearchTrialStatus().Used);
        SearchTrialStore.Changed -= counted;
        // Changed is expected to fire once per Increment, two in all; unsubscribing before the
        // check stops later increments from adding to the count.
        Assert.Equal(2, changes);
    }

    [Fact]
    public void Unreadable_search_trial_file_leaves_no_searches()
    {
        // A storage name separate from the configured one keeps the corrupt file away from the
        // shared trial counter.
        var storage = "GalroVikPreviewTests-" + Guid.NewGuid().ToString("N");
        var trialFile = SearchTrialStore.GetStorePath(storage);
        Directory.CreateDirectory(Path.GetDirectoryName(trialFile)!);
        // An unreadable counter file is expected to load as fully used, so even a first query with
        // no prior key is blocked.
        File.WriteAllText(trialFile, "not json");

        Assert.Equal(SearchTrialDecision.Block,
            SearchTrialRules.Decide(SearchTrialStore.LoadUsed(storage), PreviewTestHost.TrialLimit, null, "budget"));
    }

    [Fact]
    public void Query_key_tells_filters_and_modes_apart()
    {
        // The key includes title-only, match mode and extension, so the same text under another
        // filter is a distinct query and would be charged again.
        var plain = SearchTrialRules.NormalizeQueryKey(new LibrarySearchQuery { Text = "Budget" });
        Assert.NotEqual(plain, SearchTrialRules.NormalizeQueryKey(new LibrarySearchQuery { Text = "budget", TitleOnly = true }));
        Assert.NotEqual(plain, SearchTrialRules.NormalizeQueryKey(new LibrarySearchQuery { Text = "budget", MatchMode = LibraryFtsMatchMode.Or }));
        Assert.NotEqual(plain, SearchTrialRules.NormalizeQueryKey(new LibrarySearchQuery { Text = "budget", Extension = ".pdf" }));
    }

    [Fact]
    public void Recent_libraries_are_pinned_first_then_newest_and_only_existing()
    {
        var pinnedOld = PreviewTestHost.NewFolder();
        var olderB = PreviewTestHost.NewFolder();
        var newestZ = PreviewTestHost.NewFolder();
        var deleted = PreviewTestHost.NewFolder();
        var now = DateTimeOffset.UtcNow;
        // The display names sort as a, m, z, which differs from the expected order, so a sort by
        // name would fail the assertion below.
        LibrarySavedLibraryStore.Upsert(pinnedOld, now.AddDays(-9), displayName: "m pinned");
        LibrarySavedLibraryStore.Upsert(olderB, now.AddDays(-2), displayName: "a older");
        LibrarySavedLibraryStore.Upsert(newestZ, now.AddDays(-1), displayName: "z newest");
        LibrarySavedLibraryStore.Upsert(deleted, now, displayName: "gone");
        // The folder is registered first and then removed from disk, so the listing has to drop an
        // entry it still holds.
        Directory.Delete(deleted);
        var pinned = LibrarySavedLibraryStore.LoadAll().Single(e => e.FolderPath == pinnedOld);
        Assert.True(LibrarySavedLibraryStore.TrySetPinned(pinned.Id, true));

        var mine = new[] { pinnedOld, olderB, newestZ, deleted };
        // The registry holds folders from other tests too, so the result is narrowed to this
        // test's four.
        var recents = ConversionLibraryHost.GetRecentLibraries(32).Where(r => mine.Contains(r.FolderPath)).ToList();
        // Pinned comes first even though it is the oldest, then the rest by date newest first (one
        // day ago before two), and the deleted folder is absent.
        Assert.Equal(new[] { pinnedOld, newestZ, olderB }, recents.Select(r => r.FolderPath));
        Assert.True(recents[0].IsPinned);

        // A trailing slash on the path must still match the stored entry.
        Assert.True(ConversionLibraryHost.RemoveRecentLibrary(olderB + "/"));
        Assert.DoesNotContain(ConversionLibraryHost.GetRecentLibraries(32), r => r.FolderPath == olderB);
    }

    [Fact]
    public void Session_records_batches_opens_and_indexing_in_registry_and_history()
    {
        var output = PreviewTestHost.NewFolder();
        ConversionLibraryHost.RememberConversionBatch(new ConversionCompleteSummary
        {
            OutputFolder = output, TotalCount = 4, SuccessCount = 2, FailureCount = 1, SkippedCount = 1,
        });
        // The returned registry entry's Id is passed to the later calls, which ties indexing and
        // the saved-search run to the same entry.
        var opened = LibraryLibrarySession.RememberOpenedLibrary(output, cachedFileCount: 2);
        LibraryLibrarySession.RememberIndexed(output, 2, opened.Id);
        LibraryLibrarySession.RememberSavedSearchRun(output, "Budgets", opened.Id);

        var saved = LibrarySavedLibraryStore.LoadAll().Single(e => e.FolderPath == output);
        Assert.Equal(opened.Id, saved.Id);
        Assert.Equal(2, saved.FileCount);
        Assert.NotNull(saved.LastIndexedUtc);

        // History comes back newest first, so the order is the reverse of the calls and
        // history[^1] is the conversion batch.
        var history = LibraryHistoryStore.LoadRecent(10, output);
        Assert.Equal(
            new[] { LibraryHistoryEventType.SavedSearchRun, LibraryHistoryEventType.Indexed, LibraryHistoryEventType.OpenedLibrary, LibraryHistoryEventType.ConversionBatchReceived },
            history.Select(h => h.EventType).ToArray());
        var batch = history[^1];
        // The batch's TotalCount is expected back as FileCount, with the other three counts
        // unchanged.
        Assert.Equal((4, 2, 1, 1), (batch.FileCount, batch.SuccessCount, batch.FailureCount, batch.SkippedCount));
        Assert.Equal("Budgets", history[0].DisplayMessage);
        Assert.Equal("Saved search run", LibraryHistoryStore.FormatEventLabel(history[0].EventType));
    }

    [Fact]
    public void Saved_search_round_trips_per_library()
    {
        var root = PreviewTestHost.NewFolder();
        // Name and query are expected trimmed, and the tags reduced to one "finance", keeping the
        // first casing and dropping the blank one.
        var added = LibrarySavedSearchStore.Add(root, " Q3 ", " plan ", new[] { "finance", "Finance", " " }, ".pdf", "reports",
            LibraryFtsMatchMode.Or, titleOnly: true);

        // Looking up by an uppercased path with a trailing slash must still find the library.
        var loaded = Assert.Single(LibrarySavedSearchStore.LoadForLibrary(root.ToUpperInvariant() + "/").Searches);
        // MatchMode comes back as the enum name string, not the enum value.
        Assert.Equal((added.Id, "Q3", "plan", ".pdf", "reports", "Or", true),
            (loaded.Id, loaded.Name, loaded.Query, loaded.Extension, loaded.PathPrefix, loaded.MatchMode, loaded.TitleOnly));
        Assert.Equal(new[] { "finance" }, loaded.TagNames);

        Assert.True(LibrarySavedSearchStore.TryRename(root, added.Id, "Plans"));
        Assert.True(LibrarySavedSearchStore.TryTouchLastUsed(root, added.Id));
        var renamed = Assert.Single(LibrarySavedSearchStore.LoadForLibrary(root).Searches);
        Assert.Equal("Plans", renamed.Name);
        Assert.NotNull(renamed.LastUsedUtc);
        // A different folder sees none of these searches, because searches are stored per library.
        Assert.Empty(LibrarySavedSearchStore.LoadForLibrary(PreviewTestHost.NewFolder()).Searches);

        Assert.True(LibrarySavedSearchStore.TryRemove(root, added.Id));
        Assert.Empty(LibrarySavedSearchStore.LoadForLibrary(root).Searches);
    }

    [Fact]
    public void Every_library_string_resolves_from_the_resource()
    {
        // A property counts as unresolved when its value is null or empty or equals the property's
        // own name.
        var unresolved = typeof(LibraryStrings).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(string))
            .Where(p => (string?)p.GetValue(null) is not { Length: > 0 } value || value == p.Name)
            .Select(p => p.Name)
            .ToList();
        Assert.Empty(unresolved);
        // Strings can be read by key through Get or through a typed property, and Format fills
        // them with positional arguments.
        Assert.Equal("Page 2 of 5", LibraryStrings.Format(LibraryStrings.Get("ShellPreview_PageOfFormat"), 2, 5));
        Assert.Equal("Step 1 of 3", LibraryStrings.Format(LibraryStrings.Onboarding_StepFormat, 1, 3));
    }
}
