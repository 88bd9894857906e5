/*
 * Loads a library folder into the window and runs the Photo Map's message and thumbnail exchange
 * with its WebView2 page. LoadLibraryAsync cancels earlier work and resets per-library state. It
 * then scans files on a worker thread, flushes a pending index snapshot and starts the tag-index
 * and map-pin rebuilds. If an index.md root is found it loads the knowledge map, and it always
 * builds the file tree and search index before restoring tabs. A generation counter lets only the
 * newest load touch the UI in its error, cleanup and follow-up steps, while an overlay with search
 * and tag progress tracks mirrors its state into the status line. Map messages carry a type and an
 * id: selectPhoto opens the matching file, and requestThumb builds a thumbnail whose URL is pushed
 * back by script.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.IO;
using System.Text.Json;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views;

public partial class ConversionLibraryWindow
{
    /// <summary>
    /// Handles messages from the Photo Map WebView2: selecting a photo opens it, and a thumb
    /// request builds the pin's thumbnail.
    /// </summary>
    private void Map_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // JsonDocument.Parse throws on text that is not JSON, and GetString throws when the
        // property is not a string. Both cases end in the catch below.
        try
        {
            // TryGetWebMessageAsString throws when the page posted a non-string message, and the
            // catch absorbs that too.
            var json = e.TryGetWebMessageAsString();
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }
            // The using disposes the parsed document, which rents pooled buffers, once the handler
            // returns.
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("type", out var typeEl))
            {
                return;
            }
            var type = typeEl.GetString();
            // The type check ignores case. Messages with any other type, or without an id, do
            // nothing.
            if (string.Equals(type, "selectPhoto", StringComparison.OrdinalIgnoreCase)
                && doc.RootElement.TryGetProperty("id", out var idEl))
            {
                var relative = idEl.GetString();
                if (string.IsNullOrWhiteSpace(relative))
                {
                    return;
                }
                // Dispatcher.Invoke runs the lookup and the open on the window's dispatcher thread
                // and blocks until they finish.
                Dispatcher.Invoke(() =>
                {
                    var match = FindLibraryFile(relative);
                    if (match != null)
                    {
                        OpenOrActivateFile(match, newTab: false);
                    }
                });
                return;
            }
            if (string.Equals(type, "requestThumb", StringComparison.OrdinalIgnoreCase)
                && doc.RootElement.TryGetProperty("id", out var thumbIdEl))
            {
                var relative = thumbIdEl.GetString();
                if (!string.IsNullOrWhiteSpace(relative))
                {
                    // The task is discarded here. EnsurePhotoMapThumbAsync catches its own
                    // exceptions and reports failures to the page itself.
                    _ = EnsurePhotoMapThumbAsync(relative);
                }
            }
        }
        catch
        {
            // Malformed... ignore; the map still works.
        }
    }

    /// <summary>
    /// Lazily builds a thumbnail for a map pin and posts its URL back to the map JS.
    /// </summary>
    private async Task EnsurePhotoMapThumbAsync(string relativePath)
    {
        // The id from the page is resolved again against the current library. An unknown path or
        // an ineligible extension gets no reply, not even a failure notice.
        var file = FindLibraryFile(relativePath);
        if (file == null || !PhotoMapThumbCache.IsEligibleImage(file.Extension))
        {
            return;
        }
        // One token source serves every thumb request for a library. LoadLibraryAsync cancels it
        // and sets it to null, so the first request after a new load creates a fresh one while
        // older builds see cancellation.
        _mapThumbCts ??= new CancellationTokenSource();
        var token = _mapThumbCts.Token;
        var cacheDir = GetPhotoMapHostDirectory();
        string? magickPath = null;
        try
        {
            // Finding this path is best-effort. If it throws, the build still runs with a null
            // path.
            magickPath = PreviewBootstrap.Options.ImageBackend?.FindMagickPath();
        }
        catch
        {
            // ignore
        }
        try
        {
            // The 200 is passed as the thumbnail size. ConfigureAwait(true) resumes on the UI
            // thread, which is where _photoMapPins and MapWebView are used below.
            var url = await PhotoMapThumbCache
                .EnsureThumbAsync(cacheDir, file.AbsolutePath, magickPath, 200, token)
                .ConfigureAwait(true);
            // A build cancelled by a library switch returns silently, so it never edits the pins
            // of the new library.
            if (token.IsCancellationRequested)
            {
                return;
            }
            // An empty URL counts as a failure, and the page is told through
            // NotifyPhotoMapThumbFailedAsync.
            if (string.IsNullOrWhiteSpace(url))
            {
                await NotifyPhotoMapThumbFailedAsync(file.RelativePath).ConfigureAwait(true);
                return;
            }
            // The pin list is rebuilt with the URL set on every pin whose path matches without
            // regard to case. Records are copied with `with` and the list is replaced rather than
            // mutated, so holders of the old list keep seeing it unchanged.
            _photoMapPins = _photoMapPins
                .Select(p => string.Equals(p.RelativePath, file.RelativePath, StringComparison.OrdinalIgnoreCase)
                    ? p with { ThumbRelativeUrl = url }
                    : p)
                .ToList();
            // If the map page is not ready, the URL is kept only on the pin and the page is not
            // told now.
            if (!_mapReady || MapWebView.CoreWebView2 == null)
            {
                return;
            }
            // JsonSerializer.Serialize yields quoted, escaped string literals. This lets paths
            // containing quotes or backslashes be embedded as valid script arguments.
            var jsId = JsonSerializer.Serialize(file.RelativePath);
            var jsUrl = JsonSerializer.Serialize(url);
            // The script checks that the page function exists and catches any error inside the
            // page.
            await MapWebView.CoreWebView2
                .ExecuteScriptAsync($"try{{if(window.evtarelSetThumb)evtarelSetThumb({jsId},{jsUrl});}}catch(e){{}}")
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // ignore
        }
        catch
        {
            // Any other failure reports the original relative path to the page. If that report
            // also throws, it is ignored.
            try
            {
                await NotifyPhotoMapThumbFailedAsync(relativePath).ConfigureAwait(true);
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>
    /// Tells the map page that a pin's thumbnail could not be made. It does nothing until the map
    /// is ready.
    /// </summary>
    private async Task NotifyPhotoMapThumbFailedAsync(string relativePath)
    {
        if (!_mapReady || MapWebView.CoreWebView2 == null)
        {
            return;
        }
        var jsId = JsonSerializer.Serialize(relativePath);
        await MapWebView.CoreWebView2
            .ExecuteScriptAsync("try{if(window.evtarelThumbFailed)evtarelThumbFailed(" + jsId + ");}catch(e){}")
            .ConfigureAwait(true);
    }

    /// <summary>
    /// UseShellExecute must be true for a URL to open in the default browser, because .NET Core
    /// defaults it to false.
    /// </summary>
    private void InstallWebView2_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            // fwlink?LinkId=2124703 downloads the Microsoft Edge WebView2 Runtime.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                UseShellExecute = true,
            });
        }
        catch
        {
            // Swallow. If the user is blocked, there is nothing actionable we can
            // do here that we haven't already surfaced via the status line.
        }
    }

    /// <summary>
    /// Fire-and-forget wrapper. Load failures are handled inside LoadLibraryAsync's own catch
    /// blocks.
    /// </summary>
    public void LoadBundle(string bundleRoot)
    {
        _ = LoadLibraryAsync(bundleRoot);
    }

    public Task LoadBundleAsync(string bundleRoot)
    {
        return LoadLibraryAsync(bundleRoot);
    }

    public async Task LoadLibraryAsync(string folderPath)
    {
        // Each call takes a new generation number. If load A gets 1 and load B then gets 2, A's
        // cancel, catch and finally see 1 != 2 and leave the overlay and status to B.
        var myGeneration = ++_loadGeneration;
        _isLoadingBundle = true;

        // All in-flight work tied to the previous library is cancelled before the state it writes
        // is cleared. Nulling _mapThumbCts makes EnsurePhotoMapThumbAsync create a new source.
        _loadCts?.Cancel();
        _tagIndexCts?.Cancel();
        _mapPinsCts?.Cancel();
        _mapThumbCts?.Cancel();
        _mapThumbCts = null;
        _tagIndex = null;
        _photoMapPins = Array.Empty<PhotoMapPin>();
        ClearNavData();
        _loadCts = new CancellationTokenSource();
        var ct = _loadCts.Token;

        // The external-open bar is hidden only when a tab is active.
        if (_activeTab != null)
        {
            ExternalOpenBar.Visibility = Visibility.Collapsed;
        }

        SearchResultsList.ItemsSource = null;

        // GetFullPath normalizes relative input, so the comparison with the previous root and the
        // saved setting match the same folder.
        var libraryRoot = Path.GetFullPath(folderPath);
        // Tabs are closed only when there is no root yet or the root differs, ignoring case.
        // Reloading the same folder keeps the open tabs.
        if (string.IsNullOrWhiteSpace(_libraryRoot)
            || !string.Equals(_libraryRoot, libraryRoot, StringComparison.OrdinalIgnoreCase))
        {
            Interlocked.Increment(ref _mediaPreviewGeneration);
            // The persistence flag is raised around the close, and the finally resets it so it
            // cannot stay set if closing throws.
            _suppressTabPersistence = true;
            try
            {
                CloseDocumentTabsForLibrarySwitch();
            }
            finally
            {
                _suppressTabPersistence = false;
            }
        }

        // _hasOkf drives ApplyOkfAvailability and the graph placeholder text below.
        var okfRoot = ResolveOkfRoot(libraryRoot);
        _libraryRoot = libraryRoot;
        _bundleRoot = okfRoot;
        _hasOkf = okfRoot != null;
        BundlePathText.Text = libraryRoot;
        _userTags.Load(libraryRoot);
        LoadBookmarksForCurrentLibrary();
        StatusText.Text = LibraryStrings.Load_StatusLoadingLibrary;
        ApplyOkfAvailability();

        GraphWebView.Visibility = Visibility.Collapsed;
        GraphPlaceholder.Text = _hasOkf
            ? LibraryStrings.Graph_BuildingKnowledgeMap
            : LibraryStrings.Graph_BuildsOnceIndexed;
        GraphPlaceholder.Visibility = Visibility.Visible;

        // Progress<T> captures the UI synchronization context here. Reports from the worker-thread
        // scan therefore run ApplyLoadProgress on the UI thread.
        var progress = new Progress<LibraryLoadProgress>(ApplyLoadProgress);
        ShowLoadOverlay(LibraryStrings.Load_DefaultTitle);
        _loadSearchReady = false;
        _loadTagsReady = false;
        ApplyLoadTrack(
            LoadSearchProgressBar,
            LoadSearchStatusText,
            LoadSearchPercentText,
            LibraryStrings.Load_Starting,
            null);
        ApplyTagLoadProgress(LibraryStrings.Load_Starting, null);
        UpdateLoadTrackLabels();
        RefreshCombinedLoadStatus();

        LibraryIndexDocument? fileToOpen = null;
        var startOnboarding = false;
        try
        {
            ApplyLoadProgress(new LibraryLoadProgress(
                LibraryLoadPhase.ScanningFolders,
                libraryRoot,
                ActivityMessage: LibraryStrings.Format(LibraryStrings.Load_ActivityRoot, libraryRoot)));

            var files = await Task.Run(
                () => LibraryIndexService.CollectLibraryFiles(libraryRoot, progress, ct),
                ct).ConfigureAwait(true);
            // Task.Run does not throw if its token is cancelled after the delegate has already
            // finished, so the token is checked again here.
            ct.ThrowIfCancellationRequested();

            _libraryFiles = files;
            ApplyLoadProgress(new LibraryLoadProgress(
                LibraryLoadPhase.PreparingIndex,
                LibraryStrings.Load_FinishingConvertIndexing,
                ActivityMessage: LibraryStrings.Load_MergingConvertIndex));

            // Each non-blank line from the flush becomes the phase detail, an activity entry and
            // the search-track text, shown with an indeterminate bar.
            var indexLineProgress = new Progress<string>(line =>
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    return;
                }

                ApplyLoadProgress(new LibraryLoadProgress(
                    LibraryLoadPhase.PreparingIndex,
                    line,
                    ActivityMessage: line));
                ApplyLoadTrack(
                    LoadSearchProgressBar,
                    LoadSearchStatusText,
                    LoadSearchPercentText,
                    line,
                    null);
                _loadSearchStatus = LibraryStrings.Format(LibraryStrings.Load_SearchStatusFormat, line);
                UpdateLoadTrackLabels();
                RefreshCombinedLoadStatus();
            });

            // The pending snapshot is flushed within a bounded timeout before indexing starts.
            await LibraryRagHost.FlushPendingSnapshotAsync(
                    LibraryRagHost.LibraryOpenFlushTimeout,
                    indexLineProgress,
                    ct)
                .ConfigureAwait(true);
            ct.ThrowIfCancellationRequested();

            ApplyLoadTrack(
                LoadSearchProgressBar,
                LoadSearchStatusText,
                LoadSearchPercentText,
                LibraryStrings.Load_UpdatingSearchIndex,
                null);
            _loadSearchReady = false;
            _loadSearchStatus = LibraryStrings.Load_SearchStatusUpdating;
            UpdateLoadTrackLabels();
            RefreshCombinedLoadStatus();
            ApplyTagLoadProgress(LibraryStrings.Load_LoadingTagsEllipsis, null);
            // The tag index runs alongside the concept load and search indexing and is awaited
            // later, so its failure reaches the catch. The map-pin rebuild is not awaited, and the
            // load never waits for it.
            var tagIndexTask = RebuildTagIndexAsync(files, libraryRoot, ct);
            RebuildPhotoMapPinsAsync(files, ct);

            // Concept and graph state is reset first, so a library without an OKF root shows none.
            _allConcepts = Array.Empty<OkfConceptInfo>();
            _graph = new OkfGraphModel();
            _tagGraphDensity = LibraryTagGraphDensity.Standard;
            _byId.Clear();
            _selectedConcept = null;

            if (okfRoot != null)
            {
                ApplyLoadProgress(new LibraryLoadProgress(
                    LibraryLoadPhase.KnowledgeMap,
                    LibraryStrings.Load_LoadingOkf,
                    ActivityMessage: LibraryStrings.Load_BuildingKnowledgeMap));
                // Bundle loading and graph building run off the UI thread. Their results are
                // assigned after resuming on it.
                var (items, graph) = await Task.Run(() =>
                {
                    var loaded = OkfKnowledgeMapCompiler.LoadBundle(okfRoot, BundleLoadBodyChars, libraryRoot);
                    var built = OkfGraphBuilder.Build(loaded);
                    return (loaded, built);
                }, ct).ConfigureAwait(true);
                ct.ThrowIfCancellationRequested();

                _allConcepts = items;
                _graph = graph;
                foreach (var c in _allConcepts)
                {
                    // Concepts are keyed by normalized relative path, and a later duplicate
                    // overwrites an earlier one.
                    _byId[NormalizeId(c.RelativePath)] = c;
                }

                await EnsureGraphWebViewAsync();
                await RenderGraphAsync();
            }

            ApplyLoadProgress(new LibraryLoadProgress(
                LibraryLoadPhase.BuildingFileTree,
                LibraryStrings.Format(LibraryStrings.Common_FileCount, files.Count),
                ActivityMessage: LibraryStrings.Load_PreparingFilesPanel));
            // The file panel is filled before the search index is built, so files appear while
            // indexing continues.
            await ApplyFilterAsync();

            await RebuildSearchIndexAsync(files, progress, ct);
            await tagIndexTask;

            // The status reads as file count, then concepts and edges, then searchable count. The
            // last two segments appear only when their counts are above zero.
            var statusBase = LibraryStrings.Format(LibraryStrings.Library_StatusFiles, _libraryFiles.Count);
            if (_allConcepts.Count > 0)
            {
                statusBase += " · " + LibraryStrings.Format(LibraryStrings.Library_StatusConceptsEdges, _graph.ConceptCount, _graph.EdgeCount);
            }

            if (_libraryIndex.IndexedCount > 0)
            {
                statusBase += " · " + LibraryStrings.Format(LibraryStrings.Library_StatusSearchable, _libraryIndex.IndexedCount);
            }

            _libraryStatusBase = statusBase;
            StatusText.Text = _tagIndex != null
                ? AppendTagsToStatus(statusBase, _tagIndex.TagsByName.Count)
                : statusBase;

            RememberLastLibraryFolder(libraryRoot);
            // The library is recorded in the session list with its file count, and the returned id
            // becomes the current saved library.
            var remembered = LibraryLibrarySession.RememberOpenedLibrary(
                libraryRoot,
                cachedFileCount: _libraryFiles.Count);
            _currentSavedLibraryId = remembered.Id;
            HideWelcomeBack();
            RefreshLibrariesPanel();

            RefreshSavedSearchesList();
            RefreshSearchRefineOptions();

            // The first file is only chosen here. It is opened after the finally, and only if no
            // tabs are restored.
            if (_libraryFiles.Count > 0)
            {
                fileToOpen = _libraryFiles[0];
            }
            else
            {
                ShowPlaceholder(LibraryStrings.Library_NoSupportedFiles);
            }

            // Onboarding can start only after a load that ran to the end without throwing.
            startOnboarding = true;
        }
        catch (OperationCanceledException)
        {
            // A superseded load's cancellation stays silent, and only the current generation
            // reports it.
            if (myGeneration == _loadGeneration)
            {
                StatusText.Text = LibraryStrings.Load_Cancelled;
                SearchStatusText.Text = LibraryStrings.Search_IndexingCancelled;
                ShowPlaceholder(LibraryStrings.Load_CancelledPlaceholder);
            }
        }
        catch (Exception ex)
        {
            if (myGeneration == _loadGeneration)
            {
                StatusText.Text = LibraryStrings.Load_Failed;
                ShowPlaceholder(LibraryStrings.Format(LibraryStrings.Load_FailedPlaceholder, ex.Message));
                GraphPlaceholder.Text = LibraryStrings.Graph_LibraryFailedToLoad;
                GraphPlaceholder.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            // A superseded load leaves the overlay to its successor, so only the newest load hides
            // it and clears the loading flag.
            if (myGeneration == _loadGeneration)
            {
                HideLoadOverlay();
                _isLoadingBundle = false;
                LibraryRagHost.WarmTouchedRootsInBackground();
            }
        }

        if (myGeneration != _loadGeneration)
        {
            return;
        }

        // Restoring saved tabs takes precedence, and the first file opens only when nothing was
        // restored.
        if (!TryRestoreOpenTabs() && fileToOpen != null)
        {
            SelectLibraryFile(fileToOpen);
        }

        if (startOnboarding)
        {
            MaybeStartLibraryOnboarding();
        }
    }

    private void RememberLastLibraryFolder(string libraryRoot)
    {
        if (string.IsNullOrWhiteSpace(libraryRoot))
        {
            return;
        }

        // Settings are saved only when the folder changed, ignoring case, so reloading the same
        // folder writes nothing.
        if (string.Equals(_settings.LastLibraryFolderPath, libraryRoot, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _settings.LastLibraryFolderPath = libraryRoot;
        _settings.Save();
    }

    // ---------------------------------------------------------------
    // Overlay plumbing.
    // ---------------------------------------------------------------
    private void ShowLoadOverlay(string title)
    {
        // Clears the activity log and resets both tracks to a waiting state with indeterminate
        // bars.
        _loadActivity.Clear();
        _loadSearchStatus = LibraryStrings.Load_Waiting;
        _loadTagsStatus = LibraryStrings.Load_Waiting;
        _loadSearchReady = false;
        _loadTagsReady = false;
        LoadTitleText.Text = title;
        LoadPhaseText.Text = LibraryStrings.Load_Starting;
        LoadDetailText.Text = "";
        ResetLoadTrack(LoadSearchProgressBar, LoadSearchStatusText, LoadSearchPercentText, LibraryStrings.Load_Waiting);
        ResetLoadTrack(LoadTagsProgressBar, LoadTagsStatusText, LoadTagsPercentText, LibraryStrings.Load_Waiting);
        UpdateLoadTrackLabels();
        ApplyLoadDetailsVisibility();
        // WebView2 controls are HWND-hosted and draw above WPF content, so they are hidden first
        // or they would cover the overlay.
        HideHwndHostsForOverlay();
        LoadOverlay.Visibility = Visibility.Visible;
        RefreshCombinedLoadStatus();
    }

    private static void ResetLoadTrack(ProgressBar bar, TextBlock status, TextBlock percent, string message)
    {
        // An indeterminate bar with an empty percent text means no known progress.
        bar.IsIndeterminate = true;
        bar.Value = 0;
        status.Text = message;
        percent.Text = "";
    }

    private void HideLoadOverlay()
    {
        LoadOverlay.Visibility = Visibility.Collapsed;
        RestoreHwndHostsAfterOverlay();
    }

    private void LoadDetailsToggle_Click(object sender, RoutedEventArgs e)
    {
        _loadOverlayDetailsExpanded = !_loadOverlayDetailsExpanded;
        ApplyLoadDetailsVisibility();
        RefreshCombinedLoadStatus();
    }

    private void ApplyLoadDetailsVisibility()
    {
        LoadDetailsPanel.Visibility = _loadOverlayDetailsExpanded
            ? Visibility.Visible
            : Visibility.Collapsed;
        LoadDetailsToggleButton.Content = _loadOverlayDetailsExpanded
            ? LibraryStrings.Load_LessDetails
            : LibraryStrings.Load_MoreDetails;
    }

    private void UpdateLoadTrackLabels()
    {
        LoadSearchLabelText.Text = _loadSearchReady
            ? LibraryStrings.Load_SearchReady
            : LibraryStrings.Load_SearchLoading;
        LoadTagsLabelText.Text = _loadTagsReady
            ? LibraryStrings.Load_TagsReady
            : LibraryStrings.Load_TagsLoading;
    }

    private void HideHwndHostsForOverlay()
    {
        foreach (var tab in _tabs)
        {
            HideHwndHostForOverlay(tab.Surface.PreviewWebView);
        }

        if (_prewarmedPreviewSurface != null)
        {
            HideHwndHostForOverlay(_prewarmedPreviewSurface.PreviewWebView);
        }

        HideHwndHostForOverlay(GraphWebView);
        HideHwndHostForOverlay(MapWebView);
    }

    private void RestoreHwndHostsAfterOverlay()
    {
        // Only hosts recorded in _overlayHiddenHwndHosts are restored. Elements already detached
        // from the tree (Parent null) are skipped, and the list is cleared for the next overlay.
        foreach (var element in _overlayHiddenHwndHosts)
        {
            try
            {
                if (element is FrameworkElement fe && fe.Parent == null)
                {
                    continue;
                }

                element.Visibility = Visibility.Visible;
            }
            catch
            {
                // ignore
            }
        }

        _overlayHiddenHwndHosts.Clear();
    }

    private void ApplyLoadProgress(LibraryLoadProgress p)
    {
        // The cached-index milestone forces the search track to 100% and the ready label, whatever
        // the phase.
        var cached = p.Milestone == LibraryLoadMilestone.UsingCachedIndex;
        var scanning = cached
            || p.Phase == LibraryLoadPhase.ScanningFolders
            || p.Phase == LibraryLoadPhase.PreparingIndex;

        LoadPhaseText.Text = cached ? LibraryStrings.Load_SearchReady : p.PhaseText;
        LoadDetailText.Text = p.Detail ?? "";

        // The search track changes only while scanning or preparing, or when a percent is given.
        // Other phases update only the phase and detail text. The track line is the detail, or the
        // phase text when the detail is empty.
        if (scanning || p.Percent.HasValue)
        {
            var line = cached
                ? LibraryStrings.Load_ReadyCached
                : string.IsNullOrEmpty(p.Detail) ? p.PhaseText : p.Detail;
            var pct = cached ? 100 : p.Percent;
            ApplyLoadTrack(
                LoadSearchProgressBar,
                LoadSearchStatusText,
                LoadSearchPercentText,
                line,
                pct);
            // The track counts as ready when the index is cached or the percent is at least 100. A
            // null percent means not ready.
            _loadSearchReady = cached || (pct.HasValue && pct.Value >= 100);
            _loadSearchStatus = cached
                ? LibraryStrings.Load_SearchStatusCached
                : LibraryStrings.Format(LibraryStrings.Load_SearchStatusFormat, p.PhaseText);
            UpdateLoadTrackLabels();
            RefreshCombinedLoadStatus();
        }

        if (!string.IsNullOrWhiteSpace(p.ActivityLine))
        {
            var full = p.ActivityLine!;
            // Lines longer than 120 characters become 119 characters plus an ellipsis, and the
            // full text is kept beside them. Entries go in newest first, and the oldest are
            // dropped beyond 60.
            var shortLine = full.Length > 120 ? full.Substring(0, 119) + "…" : full;
            _loadActivity.Insert(0, new LoadActivityItem(shortLine, full));
            while (_loadActivity.Count > 60)
            {
                _loadActivity.RemoveAt(_loadActivity.Count - 1);
            }
        }
    }

    private void ApplyTagLoadProgress(string status, double? percent, string? activityLine = null)
    {
        ApplyLoadTrack(LoadTagsProgressBar, LoadTagsStatusText, LoadTagsPercentText, status, percent);
        // Tags count as ready only when a percent is given and it is at least 100.
        _loadTagsReady = percent.HasValue && percent.Value >= 100;
        _loadTagsStatus = LibraryStrings.Format(LibraryStrings.Load_TagsStatusFormat, status);
        UpdateLoadTrackLabels();
        RefreshCombinedLoadStatus();

        if (!string.IsNullOrWhiteSpace(activityLine))
        {
            var shortLine = activityLine.Length > 120
                ? activityLine.Substring(0, 119) + "…"
                : activityLine;
            _loadActivity.Insert(0, new LoadActivityItem(shortLine, activityLine));
            while (_loadActivity.Count > 60)
            {
                _loadActivity.RemoveAt(_loadActivity.Count - 1);
            }
        }
    }

    /// <summary>
    /// A null pct makes the bar indeterminate. Otherwise the value is clamped to 0..100 and shown
    /// with no decimals: 150 becomes "100%" and 42.6 becomes "43%".
    /// </summary>
    private static void ApplyLoadTrack(
        ProgressBar bar,
        TextBlock status,
        TextBlock percent,
        string message,
        double? pct)
    {
        status.Text = message;
        if (pct.HasValue)
        {
            var p = pct.Value;
            bar.IsIndeterminate = false;
            bar.Value = Math.Clamp(p, 0, 100);
            percent.Text = $"{Math.Clamp(p, 0, 100):0}%";
        }
        else
        {
            bar.IsIndeterminate = true;
            bar.Value = 0;
            percent.Text = "";
        }
    }

    private void RefreshCombinedLoadStatus()
    {
        // The status line is written only while the overlay is visible, so the final status set
        // after loading is not overwritten.
        if (LoadOverlay.Visibility != Visibility.Visible)
        {
            return;
        }

        // Expanded details show both full status strings. Collapsed details show the short ready
        // or loading labels.
        if (_loadOverlayDetailsExpanded)
        {
            StatusText.Text = _loadSearchStatus + " · " + _loadTagsStatus;
        }
        else
        {
            var a = _loadSearchReady ? LibraryStrings.Load_SearchReady : LibraryStrings.Load_SearchLoading;
            var b = _loadTagsReady ? LibraryStrings.Load_TagsReady : LibraryStrings.Load_TagsLoading;
            StatusText.Text = a + " · " + b;
        }
    }

    private void CancelLoad_Click(object sender, RoutedEventArgs e)
    {
        // This cancels the load, index and tag sources and any background indexing. The load's
        // OperationCanceledException path then sets the final status. Map pin and thumb work is
        // not cancelled here.
        _loadCts?.Cancel();
        _indexCts?.Cancel();
        _tagIndexCts?.Cancel();
        LibraryRagHost.CancelBackgroundIndexing();
        LoadPhaseText.Text = LibraryStrings.Progress_Cancelling;
        LoadDetailText.Text = LibraryStrings.Load_StoppingScan;
        if (LoadOverlay.Visibility == Visibility.Visible)
        {
            StatusText.Text = LibraryStrings.Progress_Cancelling;
        }
    }

    private static string? ResolveOkfRoot(string libraryRoot)
    {
        // The library root wins when it has its own index.md. Otherwise a knowledge-map subfolder
        // with index.md is used, and null means no OKF root.
        if (File.Exists(Path.Combine(libraryRoot, "index.md")))
        {
            return libraryRoot;
        }

        var km = Path.Combine(libraryRoot, "knowledge-map");
        if (Directory.Exists(km) && File.Exists(Path.Combine(km, "index.md")))
        {
            return km;
        }

        return null;
    }
}
