/*
 * Manages the WebView2 surfaces of the library window. Each preview tab gets the library folder
 * and an HTML preview cache folder mapped onto virtual host names, and a theme script is injected
 * once after an armed HTML navigation finishes. The graph and photo-map WebViews are created on
 * demand, restarted after their browser process fails, and the map page is rebuilt from image
 * geolocation. Per-tab mappings are stored in dictionaries keyed by tab id, and DisposeAllTabs
 * clears them all together. ArmHtmlDocumentTheme must run before a navigation starts so that
 * PreviewWebView_NavigationCompleted can consume it, and EnsureMapWebViewAsync must succeed before
 * RenderMapAsync can show anything.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Services;
using static System.Net.Mime.MediaTypeNames;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using Label = System.Windows.Controls.Label;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using TreeView = System.Windows.Controls.TreeView;

namespace GalroVik.Preview.Views;

public partial class ConversionLibraryWindow
{
    private LibraryBookmarkLibraryState _bookmarkState = new();
    private System.Collections.ObjectModel.ObservableCollection<BookmarkTreeNode> _bookmarkTreeNodes = new();
    private readonly HashSet<ConceptTreeNode> _multiSelectedNodes = new();
    private OnboardingStep[] _onboardingSteps = Array.Empty<OnboardingStep>();
    private readonly System.Collections.ObjectModel.ObservableCollection<LibraryDocumentTab> _tabs = new();
    /// <summary>
    /// Tab id mapped to the full library path currently served under LibraryVirtualHost on that
    /// tab's preview WebView; EnsureLibraryVirtualHost uses it to skip remapping a folder that is
    /// already mapped.
    /// </summary>
    private readonly Dictionary<Guid, string> _tabMappedRoots = new();
    /// <summary>
    /// Tab id mapped to the full cache directory currently served under HtmlPreviewCacheHost, used
    /// the same way as _tabMappedRoots.
    /// </summary>
    private readonly Dictionary<Guid, string> _tabMappedHtmlCacheDirs = new();
    /// <summary>
    /// Cores whose next completed navigation should get the theme script; membership is a one-shot
    /// flag that the completion handler removes.
    /// </summary>
    private readonly HashSet<CoreWebView2> _injectHtmlThemeCores = new();
    /// <summary>
    /// Start data of in-flight preview navigations per core; an entry is removed and logged when
    /// that core's NavigationCompleted fires.
    /// </summary>
    private readonly Dictionary<CoreWebView2, PreviewNavTiming> _pendingPreviewNavTiming = new();

    /// <summary>
    /// A null tab falls back to the active tab, and the method throws if neither exists or the
    /// tab's core is not created yet. Paths are compared after GetFullPath and ignoring case, so
    /// remapping "D:\Books" after "d:\books" returns early without touching the WebView.
    /// </summary>
    private void EnsureLibraryVirtualHost(string libraryRoot, LibraryDocumentTab? tab)
    {
        tab ??= _activeTab ?? throw new InvalidOperationException("No active preview tab.");
        var core = tab.Surface.PreviewWebView.CoreWebView2;
        if (core is null)
            throw new InvalidOperationException("Preview WebView2 is not initialized.");

        var fullPath = Path.GetFullPath(libraryRoot);
        if (_tabMappedRoots.TryGetValue(tab.Id, out var existing)
            && string.Equals(existing, fullPath, StringComparison.OrdinalIgnoreCase))
            return;

        // A different root was mapped before, so that mapping is removed first; a failure while
        // clearing is ignored so the new mapping is still attempted.
        if (existing is not null)
        {
            try
            {
                core.ClearVirtualHostNameToFolderMapping(LibraryVirtualHost);
            }
            catch
            {
            }
        }

        core.SetVirtualHostNameToFolderMapping(
            LibraryVirtualHost,
            fullPath,
            CoreWebView2HostResourceAccessKind.Allow);
        // The path is recorded only after SetVirtualHostNameToFolderMapping returns, so a throwing
        // call leaves the cache unchanged and the next call retries.
        _tabMappedRoots[tab.Id] = fullPath;
    }

    /// <summary>
    /// A subdomain of the library host, so cache files are served from a different origin than
    /// library files.
    /// </summary>
    private static string HtmlPreviewCacheHost => "html-nav." + LibraryVirtualHost;

    private void EnsureHtmlPreviewCacheVirtualHost(string cacheDir) =>
        EnsureHtmlPreviewCacheVirtualHost(cacheDir, _activeTab);

    /// <summary>
    /// Same steps as EnsureLibraryVirtualHost, applied to the HTML preview cache host and
    /// _tabMappedHtmlCacheDirs.
    /// </summary>
    private void EnsureHtmlPreviewCacheVirtualHost(string cacheDir, LibraryDocumentTab? tab)
    {
        tab ??= _activeTab ?? throw new InvalidOperationException("No active preview tab.");
        var core = tab.Surface.PreviewWebView.CoreWebView2;
        if (core is null)
            throw new InvalidOperationException("Preview WebView2 is not initialized.");

        var fullPath = Path.GetFullPath(cacheDir);
        if (_tabMappedHtmlCacheDirs.TryGetValue(tab.Id, out var existing)
            && string.Equals(existing, fullPath, StringComparison.OrdinalIgnoreCase))
            return;

        if (existing is not null)
        {
            try
            {
                core.ClearVirtualHostNameToFolderMapping(HtmlPreviewCacheHost);
            }
            catch
            {
            }
        }

        core.SetVirtualHostNameToFolderMapping(
            HtmlPreviewCacheHost,
            fullPath,
            CoreWebView2HostResourceAccessKind.Allow);
        _tabMappedHtmlCacheDirs[tab.Id] = fullPath;
    }

    /// <summary>
    /// Call before starting the navigation; the set ignores a repeated arm, so one completion
    /// consumes it.
    /// </summary>
    private void ArmHtmlDocumentTheme(CoreWebView2 core) =>
        _injectHtmlThemeCores.Add(core);

    /// <summary>
    /// Drops a pending theme injection for the core; null is accepted and does nothing.
    /// </summary>
    private void CancelHtmlDocumentTheme(CoreWebView2? core)
    {
        if (core is not null)
            _injectHtmlThemeCores.Remove(core);
    }

    /// <summary>
    /// Runs for every preview navigation completion. The timing log is written first and does not
    /// depend on theme injection.
    /// </summary>
    private async void PreviewWebView_NavigationCompleted(
        object? sender,
        CoreWebView2NavigationCompletedEventArgs e)
    {
        if (sender is CoreWebView2 logCore && _pendingPreviewNavTiming.Remove(logCore, out var timing))
        {
            // Converts the Stopwatch tick difference to milliseconds; for example, 2,500,000 ticks
            // at a frequency of 10,000,000 gives 250 ms.
            var elapsedMs = (System.Diagnostics.Stopwatch.GetTimestamp() - timing.StartTimestamp) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            LogPreviewTiming(
                $"NavigationCompleted kind={timing.Kind} success={e.IsSuccess} elapsedMs={elapsedMs:0} uri={TruncateForTiming(timing.Uri)}");
        }

        if (sender is not CoreWebView2 core)
            return;
        // The flag is removed before the success check, so a failed navigation still clears it and
        // a later navigation is not themed by mistake.
        if (!_injectHtmlThemeCores.Remove(core))
            return;
        if (!e.IsSuccess)
            return;
        try
        {
            // The script comes from the dark/light state at completion time, and any script
            // failure is ignored so the handler cannot throw out of async void.
            await core.ExecuteScriptAsync(
                    OfficeHtmlPreview.BuildThemeInjectionScript(IsDarkTheme()))
                .ConfigureAwait(true);
        }
        catch
        {
        }
    }

    private void ApplyShellFromSettings()
    {
        // A one-time migration that turns the right sidebar on once and persists a marker, so the
        // user's later choice is not overwritten on the next start.
        if (!_settings.RightSidebarDefaultOnApplied)
        {
            _settings.ShowRightSidebar = true;
            _settings.RightSidebarDefaultOnApplied = true;
            _settings.Save();
        }

        // The flag stays raised while the buttons are set in code, and the finally block lowers it
        // even if a step throws.
        _suppressModeToggle = true;
        try
        {
            ToggleSidebarButton.IsChecked = _settings.ShowLeftSidebar;
            ToggleRightSidebarButton.IsChecked = _settings.ShowRightSidebar;
            _tabsStacked = _settings.TabsStacked;
            // Case-insensitive parse of the stored mode, so "search" gives Search; a null or
            // unknown value falls back to Folder.
            _leftSidebarMode = Enum.TryParse<LeftSidebarMode>(
                _settings.LeftSidebarMode,
                true,
                out var mode)
                ? mode
                : LeftSidebarMode.Folder;
            ModeFolderButton.IsChecked = _leftSidebarMode == LeftSidebarMode.Folder;
            ModeSearchButton.IsChecked = _leftSidebarMode == LeftSidebarMode.Search;
            ModeNavButton.IsChecked = _leftSidebarMode == LeftSidebarMode.Nav;
            ModeBookmarksButton.IsChecked = _leftSidebarMode == LeftSidebarMode.Bookmarks;
            // This button is null-checked before use, unlike the other mode buttons.
            if (ModeLibrariesButton is not null)
                ModeLibrariesButton.IsChecked = _leftSidebarMode == LeftSidebarMode.Libraries;
        }
        finally
        {
            _suppressModeToggle = false;
        }

        // The visual apply steps run after every flag and field above has been set from settings.
        ApplySidebarVisibility();
        ApplyLeftSidebarMode();
        ApplyTabStripOrientation();
        ApplySpecialPanelVisibility(LibraryTabKind.Document);
        WireConceptTreeContextMenu();
        WireBookmarksTreeContextMenu();
        // Both tab strips bind to the same collection, so adding or removing a tab updates the
        // horizontal and vertical layouts together.
        TabStripHorizontal.ItemsSource = _tabs;
        TabStripVertical.ItemsSource = _tabs;
    }

    /// <summary>
    /// The prewarmed surface and each tab surface are disposed before the collection and per-tab
    /// maps are cleared, leaving no mapping or timing entry for a disposed core.
    /// </summary>
    private void DisposeAllTabs()
    {
        DisposePrewarmedPreviewSurface();

        foreach (var tab in _tabs)
            DisposeTabSurface(tab);

        _tabs.Clear();
        _tabMappedRoots.Clear();
        _tabMappedHtmlCacheDirs.Clear();
        _injectHtmlThemeCores.Clear();
        _pendingPreviewNavTiming.Clear();
        ClearAllHtmlPreviewNavFiles();
        _activeTab = null;
    }

    private static string LibraryVirtualHost => PreviewBootstrap.Options.VirtualHostName;

    private readonly IPreviewSettingsStore _settings = PreviewBootstrap.Options.SettingsStore;
    private IReadOnlyList<OkfConceptInfo> _allConcepts = Array.Empty<OkfConceptInfo>();
    private IReadOnlyList<LibraryIndexDocument> _libraryFiles = Array.Empty<LibraryIndexDocument>();
    private OkfGraphModel _graph = new();
    private readonly Dictionary<string, OkfConceptInfo> _byId = new(StringComparer.OrdinalIgnoreCase);
    private readonly LibraryIndexService _libraryIndex = new();
    private readonly LibraryUserTagStore _userTags = new();
    private IReadOnlyList<PhotoMapPin> _photoMapPins = Array.Empty<PhotoMapPin>();
    private string _libraryStatusBase = "";
    private readonly System.Collections.ObjectModel.ObservableCollection<LoadActivityItem> _loadActivity = new();
    private readonly List<UIElement> _overlayHiddenHwndHosts = new();
    private string _loadSearchStatus = LibraryStrings.Load_Waiting;
    private string _loadTagsStatus = LibraryStrings.Load_Waiting;

    private readonly Dictionary<Guid, string> _tabHtmlNavFiles = new();
    private readonly Dictionary<Guid, string> _tabPreviewContentKeys = new();
    /// <summary>
    /// Initial and maximum count of 1, so only one holder can pass the gate at a time.
    /// </summary>
    private readonly SemaphoreSlim _imagePreviewGate = new(1, 1);
    private int _previewFindTextIndex = -1;
    private List<TagOccurrence> _activeTagOccurrences = new();
    private int _activeTagOccurrenceIndex = -1;

    /// <summary>
    /// bundleRoot is optional. When it names an existing directory the library loads on Loaded;
    /// otherwise the welcome-back panel is shown or hidden. focusOutputPaths defaults to an empty
    /// array.
    /// </summary>
    public ConversionLibraryWindow(string? bundleRoot = null, IReadOnlyList<string>? focusOutputPaths = null)
    {
        _focusOutputPaths = focusOutputPaths ?? Array.Empty<string>();

        LibraryUiLanguage.ApplyFromHost();
        InitializeComponent();
        LibraryWindowPlacement.Attach(
            this,
            () => LibraryWindowPlacementStore.Load(),
            record => LibraryWindowPlacementStore.Save(record));
        PreviewTheme.HookTitleBar?.Invoke(this);
        Activated += (_, _) => RefreshSearchTrialChrome();
        Closing += (_, _) => FinishOnboardingIfActive();
        // This Closed handler is added before the one further down, so open tabs are persisted
        // before DisposeAllTabs empties _tabs.
        Closed += (_, _) => PersistOpenTabs();
        LoadActivityList.ItemsSource = _loadActivity;
        ApplyShellFromSettings();
        if (PropDetailsScroll is not null)
            PropDetailsScroll.SizeChanged += (_, _) => ConstrainPropertiesPanelWidth();
        if (PropTagsHost is not null)
            PropTagsHost.SizeChanged += (_, _) => ConstrainPropertiesPanelWidth();
        Loaded += async (_, _) =>
        {
            // The shared preview environment is awaited before prewarming or loading anything that
            // needs it.
            await EnsureSharedPreviewEnvironmentAsync();
            SchedulePrewarmedPreviewSurface();
            RefreshSearchTrialChrome();
            ApplyExpandCollapseBookmarksIcon();
            ConstrainPropertiesPanelWidth();

            // A missing or whitespace path, or one that no longer exists, falls through to the
            // welcome-back check.
            if (!string.IsNullOrWhiteSpace(bundleRoot) && Directory.Exists(bundleRoot))
            {
                HideWelcomeBack();
                await LoadLibraryAsync(bundleRoot);
                MaybeFocusConversionBatch();
            }
            else if (ShouldShowWelcomeBack())
            {
                ShowWelcomeBack();
            }
            else
            {
                HideWelcomeBack();
            }
        };
        Closed += (_, _) =>
        {
            // Pending load, index and tag-index work is cancelled before the index service and tab
            // surfaces are disposed.
            _loadCts?.Cancel();
            _indexCts?.Cancel();
            _tagIndexCts?.Cancel();
            _libraryIndex.Dispose();
            ClearPreviewTempImage();
            DisposeAllTabs();
        };
    }

    /// <summary>
    /// Gives each WebView a separate profile under LocalApplicationData, e.g.
    /// &lt;LocalAppData&gt;\&lt;WebView2UserDataFolderName&gt;\LibraryGraph for the graph.
    /// </summary>
    private static string ResolveWebView2UserDataFolder(string profileName) =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            PreviewBootstrap.Options.WebView2UserDataFolderName,
            profileName);

    /// <summary>
    /// Returns early once the graph core is ready. When no graph is available, the view is hidden
    /// and marked not ready. On failure, the placeholder says whether any WebView2 runtime is
    /// installed, choosing between "failed to start" and "requires WebView2".
    /// </summary>
    private async Task EnsureGraphWebViewAsync()
    {
        if (!HasGraphAvailable)
        {
            _graphReady = false;
            GraphWebView.Visibility = Visibility.Collapsed;
            return;
        }

        if (_graphReady && GraphWebView.CoreWebView2 is not null)
            return;

        try
        {
            var environment = await WebView2RuntimeLocator.CreateEnvironmentAsync(
                    ResolveWebView2UserDataFolder("LibraryGraph"))
                .ConfigureAwait(true);
            GraphWebView.Visibility = Visibility.Collapsed; // stays hidden until Graph view is active
            await GraphWebView.EnsureCoreWebView2Async(environment).ConfigureAwait(true);
            if (GraphWebView.CoreWebView2 is null)
            {
                _graphReady = false;
                GraphPlaceholder.Text = WebView2RuntimeLocator.IsAnyRuntimeAvailable()
                    ? LibraryStrings.Graph_FailedToStart
                    : LibraryStrings.Graph_RequiresWebView2;
                GraphPlaceholder.Visibility = Visibility.Visible;
                return;
            }

            // Detaching before attaching means repeated initialization leaves exactly one handler
            // per event.
            GraphWebView.CoreWebView2.WebMessageReceived -= Graph_WebMessageReceived;
            GraphWebView.CoreWebView2.WebMessageReceived += Graph_WebMessageReceived;
            GraphWebView.CoreWebView2.ProcessFailed -= Graph_ProcessFailed;
            GraphWebView.CoreWebView2.ProcessFailed += Graph_ProcessFailed;
            GraphWebView.DefaultBackgroundColor = IsDarkTheme()
                ? System.Drawing.Color.FromArgb(255, 26, 29, 35)
                : System.Drawing.Color.FromArgb(255, 244, 245, 247);
            _graphReady = true;
        }
        catch
        {
            _graphReady = false;
            GraphWebView.Visibility = Visibility.Collapsed;
            GraphPlaceholder.Text = WebView2RuntimeLocator.IsAnyRuntimeAvailable()
                ? LibraryStrings.Graph_FailedToStart
                : LibraryStrings.Graph_RequiresWebView2;
            GraphPlaceholder.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// The handler marshals onto the UI thread with Dispatcher.Invoke before touching controls,
    /// then starts recovery without awaiting it.
    /// </summary>
    private void Graph_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            _graphReady = false;
            if (!HasGraphAvailable)
                return;

            GraphPlaceholder.Text = LibraryStrings.Graph_Restarted;
            GraphPlaceholder.Visibility = Visibility.Visible;
            _ = RecoverGraphAsync();
        });
    }

    /// <summary>
    /// Waits 250 ms before recreating the core, then re-renders only when the graph has at least
    /// one node.
    /// </summary>
    private async Task RecoverGraphAsync()
    {
        if (!HasGraphAvailable)
            return;
        try
        {
            await Task.Delay(250).ConfigureAwait(true);
            await EnsureGraphWebViewAsync().ConfigureAwait(true);
            if (_graphReady && _graph.Nodes.Count > 0)
                await RenderGraphAsync().ConfigureAwait(true);
        }
        catch
        {
            GraphPlaceholder.Text = LibraryStrings.Graph_CouldNotRecover;
            GraphPlaceholder.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Scans images off the UI thread for GPS coordinates and stores the results as pins. Each call
    /// cancels the previous scan through _mapPinsCts, which is linked to the caller's token so
    /// either source can stop it.
    /// </summary>
    private async Task RebuildPhotoMapPinsAsync(
        IReadOnlyList<LibraryIndexDocument> files,
        CancellationToken cancellationToken)
    {
        _mapPinsCts?.Cancel();
        _mapPinsCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = _mapPinsCts.Token;
        // Resolved on the calling thread so the background scan reuses one directory for thumbnail
        // URLs.
        var mapDir = GetPhotoMapHostDirectory();

        try
        {
            var pins = await Task.Run(() =>
            {
                var result = new List<PhotoMapPin>();
                foreach (var file in files)
                {
                    token.ThrowIfCancellationRequested();
                    if (!LibraryImageMetadata.IsImage(file.Extension))
                        continue;
                    var meta = LibraryImageMetadata.TryRead(file.AbsolutePath);
                    // Skips files with no metadata or with only one of latitude and longitude;
                    // both must be present.
                    if (meta?.Latitude is not double lat || meta.Longitude is not double lon)
                        continue;

                    var thumbUrl = PhotoMapThumbCache.TryGetRelativeUrl(mapDir, file.AbsolutePath);

                    // The relative path is passed in two positions and the place name is left
                    // null.
                    result.Add(new PhotoMapPin(
                        file.RelativePath,
                        file.Title,
                        lat,
                        lon,
                        file.RelativePath,
                        PlaceName: null,
                        thumbUrl));
                }
                return result;
            }, token).ConfigureAwait(true);

            // Checked again after the await so a scan cancelled late does not overwrite pins from
            // a newer run.
            token.ThrowIfCancellationRequested();
            _photoMapPins = pins;

            // Pins are always stored, but the map is only re-rendered while a map tab is active.
            if (_activeTab?.Kind == LibraryTabKind.Map)
                await RenderMapAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Reuses the cached directory while it still exists; otherwise it is rebuilt as
    /// &lt;temp&gt;\&lt;StorageBaseName&gt;\photo-map with a thumbs subfolder, so deleting it
    /// between renders is tolerated.
    /// </summary>
    private string GetPhotoMapHostDirectory()
    {
        if (!string.IsNullOrWhiteSpace(_photoMapHostDir) && Directory.Exists(_photoMapHostDir))
            return _photoMapHostDir;

        var dir = Path.Combine(Path.GetTempPath(), PreviewBootstrap.Options.StorageBaseName, "photo-map");
        Directory.CreateDirectory(dir);
        Directory.CreateDirectory(Path.Combine(dir, "thumbs"));
        _photoMapHostDir = dir;
        return dir;
    }

    /// <summary>
    /// Like EnsureGraphWebViewAsync but with its own profile, and without changing the WebView's
    /// visibility; a failure only updates the placeholder text.
    /// </summary>
    private async Task EnsureMapWebViewAsync()
    {
        if (_mapReady && MapWebView.CoreWebView2 is not null)
            return;

        try
        {
            var environment = await WebView2RuntimeLocator.CreateEnvironmentAsync(
                    ResolveWebView2UserDataFolder("LibraryPhotoMap"))
                .ConfigureAwait(true);
            await MapWebView.EnsureCoreWebView2Async(environment).ConfigureAwait(true);
            if (MapWebView.CoreWebView2 is null)
            {
                _mapReady = false;
                MapPlaceholder.Text = WebView2RuntimeLocator.IsAnyRuntimeAvailable()
                    ? LibraryStrings.Map_FailedToStart
                    : LibraryStrings.Map_RequiresWebView2;
                return;
            }

            MapWebView.CoreWebView2.WebMessageReceived -= Map_WebMessageReceived;
            MapWebView.CoreWebView2.WebMessageReceived += Map_WebMessageReceived;
            MapWebView.CoreWebView2.ProcessFailed -= Map_ProcessFailed;
            MapWebView.CoreWebView2.ProcessFailed += Map_ProcessFailed;
            _mapReady = true;
        }
        catch
        {
            _mapReady = false;
            MapPlaceholder.Text = WebView2RuntimeLocator.IsAnyRuntimeAvailable()
                ? LibraryStrings.Map_FailedToStart
                : LibraryStrings.Map_RequiresWebView2;
        }
    }

    /// <summary>
    /// Marks the map not ready on the UI thread, shows the restarted message, and starts recovery
    /// without awaiting it.
    /// </summary>
    private void Map_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            _mapReady = false;
            MapPlaceholder.Text = LibraryStrings.Map_Restarted;
            MapPlaceholder.Visibility = Visibility.Visible;
            _ = RecoverMapAsync();
        });
    }

    /// <summary>
    /// Unlike graph recovery, this always re-renders, because RenderMapAsync itself handles zero
    /// pins and a core that is not ready.
    /// </summary>
    private async Task RecoverMapAsync()
    {
        try
        {
            await Task.Delay(250).ConfigureAwait(true);
            await EnsureMapWebViewAsync().ConfigureAwait(true);
            await RenderMapAsync().ConfigureAwait(true);
        }
        catch
        {
            MapPlaceholder.Text = LibraryStrings.Map_CouldNotRecover;
            MapPlaceholder.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Writes index.html from the current pins and theme, copies the Leaflet and basemap assets
    /// next to it, maps the folder to a fixed host, navigates there, and then chooses between the
    /// map and the placeholder.
    /// </summary>
    private async Task RenderMapAsync()
    {
        if (!_mapReady || MapWebView.CoreWebView2 is null)
        {
            MapPlaceholder.Text = WebView2RuntimeLocator.IsAnyRuntimeAvailable()
                ? LibraryStrings.Map_FailedToStartTryRefresh
                : LibraryStrings.Map_RequiresWebView2;
            MapPlaceholder.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            MapWebView.Visibility = Visibility.Collapsed;
            MapPlaceholder.Text = LibraryStrings.Map_Loading;
            MapPlaceholder.Visibility = Visibility.Visible;
            // An empty dispatcher callback at Loaded priority yields once, letting the loading
            // message render before the file work starts.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);

            const string hostName = "conversion-library-photomap.local";
            var mapDir = GetPhotoMapHostDirectory();
            var canGenerateThumbs = PhotoMapThumbCache.CanGenerateThumbs(PreviewBootstrap.Options.ImageBackend);
            var html = LibraryPhotoMapHtml.Build(_photoMapPins, IsDarkTheme(), canGenerateThumbs);
            // index.html is rewritten on every render, so theme and pin changes show up.
            await File.WriteAllTextAsync(Path.Combine(mapDir, "index.html"), html)
                .ConfigureAwait(true);

            CopyPhotoMapAsset("world-basemap.jpg", mapDir);
            CopyPhotoMapAsset("leaflet.css", mapDir);
            CopyPhotoMapAsset("leaflet.js", mapDir);

            MapWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                hostName,
                mapDir,
                CoreWebView2HostResourceAccessKind.Allow);

            // The completion source is set from the first NavigationCompleted, and TrySetResult
            // makes later completions harmless.
            var loaded = new TaskCompletionSource<bool>();
            void OnMapLoaded(object? s, CoreWebView2NavigationCompletedEventArgs ev) =>
                loaded.TrySetResult(ev.IsSuccess);
            MapWebView.CoreWebView2.NavigationCompleted += OnMapLoaded;
            // The millisecond timestamp query makes each URL distinct, so the rewritten index.html
            // is requested again instead of a previously loaded copy being reused.
            MapWebView.CoreWebView2.Navigate($"https://{hostName}/index.html?v={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}");
            // Waits at most 4 seconds; on timeout the handler is detached and rendering continues,
            // and the navigation result itself is not checked.
            var done = await Task.WhenAny(loaded.Task, Task.Delay(4000)).ConfigureAwait(true);
            if (done != loaded.Task)
                MapWebView.CoreWebView2.NavigationCompleted -= OnMapLoaded;

            // With zero pins the placeholder stays visible even though the page loaded.
            if (_photoMapPins.Count == 0)
            {
                MapPlaceholder.Text = LibraryStrings.Map_NoPhotos;
                MapPlaceholder.Visibility = Visibility.Visible;
                MapWebView.Visibility = Visibility.Collapsed;
            }
            else
            {
                MapPlaceholder.Visibility = Visibility.Collapsed;
                MapWebView.Visibility = Visibility.Visible;
            }

            // Layout pass recomputes size after the control becomes visible.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            try
            {
                // The script does nothing when no map object exists, and errors are swallowed in
                // both JavaScript and C#.
                await MapWebView.CoreWebView2.ExecuteScriptAsync(
                    "try{if(window.map){map.invalidateSize();}}catch(e){}")
                    .ConfigureAwait(true);
            }
            catch
            {
            }
        }
        catch (Exception ex)
        {
            // Any other failure during rendering puts the exception message into the placeholder.
            MapPlaceholder.Text = LibraryStrings.Format(LibraryStrings.Map_RenderFailed, ex.Message);
            MapPlaceholder.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Copies one asset from Assets\Map under the application base directory, overwriting the
    /// existing copy; a missing source or any copy error is ignored.
    /// </summary>
    private static void CopyPhotoMapAsset(string fileName, string mapDir)
    {
        try
        {
            var src = Path.Combine(AppContext.BaseDirectory, "Assets", "Map", fileName);
            if (!File.Exists(src))
                return;
            var dest = Path.Combine(mapDir, fileName);
            File.Copy(src, dest, overwrite: true);
        }
        catch
        {
        }
    }
}
