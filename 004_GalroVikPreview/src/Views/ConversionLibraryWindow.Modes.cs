/*
 * Drives the library window's left sidebar modes and its tab strip. The mode toggle buttons work
 * as a radio group, and the Graph and Map toggles open or close special tabs. Whenever code sets
 * IsChecked itself, it first raises _suppressModeToggle so the Checked and Unchecked handlers
 * return at once instead of re-entering. ActivateTab is the hub for every tab change: it swaps the
 * visible surface and panel, resyncs the Graph and Map toggles, updates the properties pane and
 * persists the open tabs. Files open through OpenOrActivateFile, which reuses or creates a tab and
 * waits for its web view before showing the file. EnforceMaxOpenTabs caps the tab count, and
 * CloseTab releases per-tab caches and hands activation to the most recently used remaining tab.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views;

public partial class ConversionLibraryWindow
{
    /// <summary>
    /// Routes a checked mode button to SetLeftSidebarMode. It returns early while the flag is set,
    /// because SetLeftSidebarMode checks and unchecks all five buttons itself and would otherwise
    /// recurse.
    /// </summary>
    private void ModeButton_Checked(object sender, RoutedEventArgs e)
    {
        if (_suppressModeToggle)
            return;
        // The handler can run while some named buttons are still null, for example during XAML
        // loading, so it does nothing until all five exist.
        if (ModeFolderButton == null || ModeSearchButton == null || ModeNavButton == null || ModeBookmarksButton == null || ModeLibrariesButton == null)
            return;
        if (sender == ModeFolderButton)
            SetLeftSidebarMode(LeftSidebarMode.Folder);
        else if (sender == ModeSearchButton)
            SetLeftSidebarMode(LeftSidebarMode.Search);
        else if (sender == ModeNavButton)
        {
            // Nav and Bookmarks are gated: when BlockLockedPlusRail returns true, the sidebar mode
            // is left unchanged.
            if (BlockLockedPlusRail())
                return;
            SetLeftSidebarMode(LeftSidebarMode.Nav);
        }
        else if (sender == ModeBookmarksButton)
        {
            if (BlockLockedPlusRail())
                return;
            SetLeftSidebarMode(LeftSidebarMode.Bookmarks);
        }
        else if (sender == ModeLibrariesButton)
            SetLeftSidebarMode(LeftSidebarMode.Libraries);
    }

    /// <summary>
    /// Runs when a mode button is unchecked by the user, which happens when the already active
    /// button is clicked again.
    /// </summary>
    private void ModeButton_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_suppressModeToggle)
            return;
        // Re-checks the button under the flag so one mode stays selected, and Checked does not
        // route the mode a second time.
        if (sender is ToggleButton { IsChecked: not true })
        {
            // Keep a mode always active.
            _suppressModeToggle = true;
            try
            {
                ((ToggleButton)sender).IsChecked = true;
            }
            finally
            {
                // The finally block clears the flag even if the setter throws, so later toggles
                // are not silently ignored.
                _suppressModeToggle = false;
            }
        }
    }

    /// <summary>
    /// Central mode switch: records the mode, syncs all toggles, opens the sidebar, applies panel
    /// visibility, saves the setting and then runs per-mode follow-up work.
    /// </summary>
    private void SetLeftSidebarMode(LeftSidebarMode mode)
    {
        if (ModeFolderButton == null || ModeSearchButton == null || ModeNavButton == null || ModeBookmarksButton == null || ModeLibrariesButton == null)
            return;
        _leftSidebarMode = mode;
        // Each IsChecked assignment below raises Checked or Unchecked; with the flag set,
        // unchecking the old button does not trigger the re-check in ModeButton_Unchecked.
        _suppressModeToggle = true;
        try
        {
            ModeFolderButton.IsChecked = mode == LeftSidebarMode.Folder;
            ModeSearchButton.IsChecked = mode == LeftSidebarMode.Search;
            ModeNavButton.IsChecked = mode == LeftSidebarMode.Nav;
            ModeBookmarksButton.IsChecked = mode == LeftSidebarMode.Bookmarks;
            ModeLibrariesButton.IsChecked = mode == LeftSidebarMode.Libraries;
            // Picking a mode also opens a collapsed sidebar; GetValueOrDefault treats a null
            // IsChecked as closed.
            if (ToggleSidebarButton != null && !ToggleSidebarButton.IsChecked.GetValueOrDefault())
                ToggleSidebarButton.IsChecked = true;
        }
        finally
        {
            _suppressModeToggle = false;
        }

        // Visibility is applied only after the flag is cleared; the mode is then saved by enum
        // name, for example "Search".
        ApplySidebarVisibility();
        ApplyLeftSidebarMode();
        _settings.LeftSidebarMode = mode.ToString();
        _settings.Save();
        switch (mode)
        {
            case LeftSidebarMode.Search:
                RefreshSavedSearchesList();
                RefreshSearchRefineOptions();
                // Queued at Input priority so focus and selection run after pending
                // higher-priority dispatcher work, such as the layout of the panel just made
                // visible.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    SearchBox.Focus();
                    SearchBox.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
                break;
            case LeftSidebarMode.Nav:
                // Wrapped as Func<bool> because Focus returns a bool.
                Dispatcher.BeginInvoke(new Func<bool>(() => NavTagFilterBox.Focus()), System.Windows.Threading.DispatcherPriority.Input);
                break;
            case LeftSidebarMode.Libraries:
                RefreshLibrariesPanel();
                break;
            case LeftSidebarMode.Folder:
            case LeftSidebarMode.Bookmarks:
                break;
            // Any enum value not listed throws, so a new mode must be added to this switch and to
            // ApplyLeftSidebarMode.
            default:
                throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
        }
    }

    /// <summary>
    /// Shows only the panel for _leftSidebarMode and sets the localized title; it returns early if
    /// the folder panel or title is not yet created.
    /// </summary>
    private void ApplyLeftSidebarMode()
    {
        if (FolderModePanel == null || LeftModeTitle == null)
            return;
        var mode = _leftSidebarMode;
        FolderModePanel.Visibility = mode == LeftSidebarMode.Folder ? Visibility.Visible : Visibility.Collapsed;
        SearchModePanel.Visibility = mode == LeftSidebarMode.Search ? Visibility.Visible : Visibility.Collapsed;
        NavModePanel.Visibility = mode == LeftSidebarMode.Nav ? Visibility.Visible : Visibility.Collapsed;
        BookmarksModePanel.Visibility = mode == LeftSidebarMode.Bookmarks ? Visibility.Visible : Visibility.Collapsed;
        if (LibrariesModePanel != null)
            LibrariesModePanel.Visibility = mode == LeftSidebarMode.Libraries ? Visibility.Visible : Visibility.Collapsed;
        // The switch expression throws for an unlisted mode, matching the switch in
        // SetLeftSidebarMode.
        LeftModeTitle.Text = mode switch
        {
            LeftSidebarMode.Folder => GalroVik.Preview.Localization.LibraryStrings.Library_ModeTitleFiles,
            LeftSidebarMode.Search => GalroVik.Preview.Localization.LibraryStrings.Library_ModeTitleSearch,
            LeftSidebarMode.Nav => GalroVik.Preview.Localization.LibraryStrings.Library_ModeTitleTags,
            LeftSidebarMode.Bookmarks => GalroVik.Preview.Localization.LibraryStrings.Library_ModeTitleBookmarks,
            LeftSidebarMode.Libraries => GalroVik.Preview.Localization.LibraryStrings.Library_ModeTitleLibraries,
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
        };
    }

    /// <summary>
    /// Dims the Graph button to 0.6 opacity and swaps its tooltip when HasGraphAvailable is false.
    /// The button stays usable.
    /// </summary>
    private void ApplyOkfAvailability()
    {
        if (ModeGraphButton == null)
            return;
        // Graph and Map modes are always reachable; the content area shows a
        // placeholder when no data is loaded yet. Visual cue only reflects
        // whether anything is loaded.
        bool any = HasGraphAvailable;
        ModeGraphButton.Opacity = any ? 1.0 : 0.6;
        ModeGraphButton.ToolTip = any
            ? GalroVik.Preview.Localization.LibraryStrings.Library_ModeGraphTooltipAvailable
            : GalroVik.Preview.Localization.LibraryStrings.Library_ModeGraphTooltipUnavailable;
        // Refreshes the search rail opacity in the same pass, so both visual cues update together.
        ApplySearchTrialRailOpacity();
    }

    /// <summary>
    /// A checked Graph toggle opens or focuses the Graph tab, and an unchecked one closes it.
    /// </summary>
    private void ModeGraphButton_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressModeToggle) return;
        if (ModeGraphButton.IsChecked == true)
        {
            // When blocked, the toggle is reverted under the flag so the unchecked branch does not
            // run and CloseSpecialTab is skipped.
            if (BlockLockedPlusRail())
            {
                _suppressModeToggle = true;
                try { ModeGraphButton.IsChecked = false; }
                finally { _suppressModeToggle = false; }
                return;
            }
            OpenOrActivateSpecialTab(LibraryTabKind.Graph);
        }
        else
        {
            CloseSpecialTab(LibraryTabKind.Graph);
        }
    }

    /// <summary>
    /// Same flow as the Graph toggle, applied to the Map tab.
    /// </summary>
    private void ModeMapButton_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressModeToggle) return;
        if (ModeMapButton.IsChecked == true)
        {
            if (BlockLockedPlusRail())
            {
                _suppressModeToggle = true;
                try { ModeMapButton.IsChecked = false; }
                finally { _suppressModeToggle = false; }
                return;
            }
            OpenOrActivateSpecialTab(LibraryTabKind.Map);
        }
        else
        {
            CloseSpecialTab(LibraryTabKind.Map);
        }
    }

    /// <summary>
    /// Keeps one tab per special kind: an existing tab is activated, otherwise one is created.
    /// Rendering then starts with its task discarded, so the caller returns before rendering
    /// finishes.
    /// </summary>
    private void OpenOrActivateSpecialTab(LibraryTabKind kind)
    {
        var existing = _tabs.FirstOrDefault(t => t.Kind == kind);
        if (existing != null)
            ActivateTab(existing);
        else
            CreateSpecialTab(kind);
        switch (kind)
        {
            case LibraryTabKind.Graph:
                _ = ShowGraphCenterAsync();
                break;
            case LibraryTabKind.Map:
                _ = ShowMapCenterAsync();
                break;
            // Document and Help are listed so that default catches only unknown kinds.
            case LibraryTabKind.Document:
            case LibraryTabKind.Help:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
        }
    }

    /// <summary>
    /// Keeps a single Help tab; an existing one is activated and its content rebuilt each time this
    /// runs.
    /// </summary>
    private async Task OpenOrActivateHelpTabAsync()
    {
        var existing = _tabs.FirstOrDefault(t => t.Kind == LibraryTabKind.Help);
        if (existing != null)
        {
            ActivateTab(existing);
            await ShowHelpInTabAsync(existing).ConfigureAwait(true);
            return;
        }

        var tab = CreateHelpTab();
        await ShowHelpInTabAsync(tab).ConfigureAwait(true);
    }

    /// <summary>
    /// Builds the Help tab on a preview surface like CreateTab does, but hides the open-externally
    /// button.
    /// </summary>
    private LibraryDocumentTab CreateHelpTab()
    {
        EnforceMaxOpenTabs();
        // A prewarmed surface is not added to TabContentHost again; only a freshly created surface
        // is added.
        var reusedSurface = TryTakePrewarmedPreviewSurface();
        var tab = LibraryDocumentTab.CreateSpecial(LibraryTabKind.Help, reusedSurface);
        WireTabSurfaceEvents(tab);
        tab.Surface.OpenExternallyButton.Visibility = Visibility.Collapsed;
        // Starts collapsed; ActivateTab makes it visible when the tab kind uses a preview surface.
        tab.Surface.Visibility = Visibility.Collapsed;
        if (reusedSurface == null)
            TabContentHost.Children.Add(tab.Surface);
        _tabs.Add(tab);
        ActivateTab(tab);
        RebuildOpenTabsMenu();
        // Takes one prewarmed surface and schedules the next, so later tab openings can reuse one.
        SchedulePrewarmedPreviewSurface();
        return tab;
    }

    /// <summary>
    /// Loads the help HTML into the tab's web view, choosing the theme from IsDarkTheme.
    /// </summary>
    private async Task ShowHelpInTabAsync(LibraryDocumentTab tab)
    {
        if (tab.Kind != LibraryTabKind.Help)
            return;
        await EnsureTabWebViewAsync(tab).ConfigureAwait(true);
        // The user may switch tabs during the await. Writing now would drive the shared surface
        // helpers for another tab, so it stops and leaves IsLoaded false; TabHeader_Click or
        // CycleTab loads it later.
        if (_activeTab != tab)
            return;
        var html = LibraryHelpHtml.Build(IsDarkTheme());
        // Without an initialized CoreWebView2, a plain text fallback is shown instead of HTML.
        if (tab.Surface.PreviewWebView.CoreWebView2 != null)
        {
            CancelHtmlDocumentTheme(tab.Surface.PreviewWebView.CoreWebView2);
            ShowWebViewSurface();
            tab.Surface.PreviewWebView.NavigateToString(html);
        }
        else
        {
            ShowTextSurface(GalroVik.Preview.Localization.LibraryStrings.Help_TextFallback);
        }
        // Set in both branches, so the text fallback also counts as loaded and is not retried on
        // activation.
        tab.IsLoaded = true;
    }

    /// <summary>
    /// Does nothing when no tab of that kind is open.
    /// </summary>
    private void CloseSpecialTab(LibraryTabKind kind)
    {
        var tab = _tabs.FirstOrDefault(t => t.Kind == kind);
        if (tab != null)
            CloseTab(tab);
    }

    /// <summary>
    /// Unlike CreateTab and CreateHelpTab, no surface is wired or added to TabContentHost. Graph
    /// and Map content comes from the panels that ApplySpecialPanelVisibility shows during
    /// ActivateTab.
    /// </summary>
    private LibraryDocumentTab CreateSpecialTab(LibraryTabKind kind)
    {
        EnforceMaxOpenTabs();
        var tab = LibraryDocumentTab.CreateSpecial(kind);
        _tabs.Add(tab);
        ActivateTab(tab);
        RebuildOpenTabsMenu();
        return tab;
    }

    /// <summary>
    /// Passing Document or Help hides both the Graph and Map panels.
    /// </summary>
    private void ApplySpecialPanelVisibility(LibraryTabKind kind)
    {
        if (GraphPanel != null)
            GraphPanel.Visibility = kind == LibraryTabKind.Graph ? Visibility.Visible : Visibility.Collapsed;
        if (MapPanel != null)
            MapPanel.Visibility = kind == LibraryTabKind.Map ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Mirrors the active tab kind on the Graph and Map toggles without running their open and
    /// close handlers.
    /// </summary>
    private void SyncModeToggles(LibraryTabKind kind)
    {
        SetToggleCheckedSuppressed(ModeGraphButton, kind == LibraryTabKind.Graph);
        SetToggleCheckedSuppressed(ModeMapButton, kind == LibraryTabKind.Map);
    }

    private void SetToggleCheckedSuppressed(ToggleButton? button, bool value)
    {
        // Returns when the value is unchanged, so no event fires and the flag is not touched.
        if (button == null || button.IsChecked == value)
            return;
        _suppressModeToggle = true;
        try { button.IsChecked = value; }
        finally { _suppressModeToggle = false; }
    }

    private async Task ShowGraphCenterAsync()
    {
        // Lazy build path for non-OKF libraries: populate _graph from the tag index
        // if we don't have one yet.
        if (!_hasOkf && _tagIndex != null && _graph.Nodes.Count == 0)
        {
            _graph = LibraryTagGraphBuilder.Build(_tagIndex, _tagGraphDensity, _libraryRoot, _libraryFiles);
        }

        // Without a graph, the web view is hidden. The placeholder says "building" while _tagIndex
        // is null and "no graph yet" once it exists.
        if (!HasGraphAvailable || _graph.Nodes.Count == 0)
        {
            if (GraphWebView != null)
                GraphWebView.Visibility = Visibility.Collapsed;
            if (GraphPlaceholder != null)
            {
                GraphPlaceholder.Text = _tagIndex == null
                    ? GalroVik.Preview.Localization.LibraryStrings.Graph_TagGraphBuilding
                    : GalroVik.Preview.Localization.LibraryStrings.Graph_NoGraphYet;
                GraphPlaceholder.Visibility = Visibility.Visible;
            }
            return;
        }
        await EnsureGraphWebViewAsync().ConfigureAwait(true);
        // _graphReady is checked after EnsureGraphWebViewAsync; if it is still false, the
        // placeholder is shown with whatever text it already holds.
        if (_graphReady)
            await RenderGraphAsync().ConfigureAwait(true);
        else if (GraphWebView != null)
        {
            GraphWebView.Visibility = Visibility.Collapsed;
            if (GraphPlaceholder != null)
                GraphPlaceholder.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Unlike the graph path, there is no availability check; the map web view is ensured and
    /// rendered every time.
    /// </summary>
    private async Task ShowMapCenterAsync()
    {
        await EnsureMapWebViewAsync().ConfigureAwait(true);
        await RenderMapAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Applies the orientation at once and saves it so it survives restarts.
    /// </summary>
    private void SetTabsStacked(bool stacked)
    {
        _tabsStacked = stacked;
        ApplyTabStripOrientation();
        _settings.TabsStacked = stacked;
        _settings.Save();
    }

    /// <summary>
    /// The hidden strip's row or column is sized to zero so it takes no space. When stacked is
    /// true, the horizontal row gets height 0 and the vertical column gets width Auto; when false,
    /// the reverse.
    /// </summary>
    private void ApplyTabStripOrientation()
    {
        if (TabStripHorizontalHost == null || TabStripVerticalHost == null)
            return;

        TabStripHorizontalHost.Visibility = _tabsStacked ? Visibility.Collapsed : Visibility.Visible;
        TabStripHorizontalRow.Height = _tabsStacked ? new GridLength(0) : GridLength.Auto;

        TabStripVerticalHost.Visibility = _tabsStacked ? Visibility.Visible : Visibility.Collapsed;
        TabStripVerticalColumn.Width = _tabsStacked ? GridLength.Auto : new GridLength(0);
    }

    private void RebuildOpenTabsMenu()
    {
    }

    private LibraryDocumentTab? FindTab(LibraryIndexDocument file)
        => FindTabByPath(file.AbsolutePath);

    /// <summary>
    /// Matches only Document tabs, comparing AbsolutePath case-insensitively; a null or empty path
    /// returns null.
    /// </summary>
    private LibraryDocumentTab? FindTabByPath(string? absolutePath)
    {
        if (string.IsNullOrEmpty(absolutePath))
            return null;
        return _tabs.FirstOrDefault(t =>
            t.Kind == LibraryTabKind.Document &&
            t.File != null &&
            string.Equals(t.File.AbsolutePath, absolutePath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Order of choice: a tab already showing the file wins. Without newTab, the active Document
    /// tab, or else the most recently activated one, is reused. Otherwise a new tab is made. For
    /// example, if Graph is active and Document tabs A and B exist with B activated later, B's file
    /// is replaced.
    /// </summary>
    private LibraryDocumentTab PrepareTabForFile(LibraryIndexDocument file, bool newTab)
    {
        var existing = FindTab(file);
        if (existing != null)
        {
            ActivateTab(existing);
            return existing;
        }

        if (!newTab)
        {
            LibraryDocumentTab? reusable = _activeTab is { Kind: LibraryTabKind.Document }
                ? _activeTab
                : _tabs
                    .Where(t => t.Kind == LibraryTabKind.Document)
                    .OrderByDescending(t => t.LastActivatedUtc)
                    .FirstOrDefault();
            if (reusable != null)
            {
                reusable.ReplaceFile(file);
                ActivateTab(reusable);
                PersistOpenTabs();
                return reusable;
            }
        }

        return CreateTab(file);
    }

    private async void OpenOrActivateFile(LibraryIndexDocument file, bool newTab)
    {
        var existing = FindTab(file);
        // A loaded tab that already shows the file is only brought forward; nothing is reloaded.
        if (existing != null && existing.IsLoaded && !newTab)
        {
            ActivateTab(existing);
            _selectedLibraryFile = file;
            RefreshRelatedFiles();
            return;
        }

        // With newTab, an existing tab is activated but not loaded here; an unloaded one loads
        // when its header is clicked or cycled to.
        if (existing != null && newTab)
        {
            ActivateTab(existing);
            _selectedLibraryFile = file;
            return;
        }

        // Reached when no tab shows the file, or when one exists but is not loaded and newTab is
        // false.
        var tab = PrepareTabForFile(file, newTab);
        _selectedLibraryFile = file;
        var ensureSw = System.Diagnostics.Stopwatch.StartNew();
        // Captured only for the timing log below.
        bool hadCoreBeforeEnsure = tab.Surface.PreviewWebView.CoreWebView2 != null;
        await EnsureTabWebViewAsync(tab).ConfigureAwait(true);
        // If the user closed this tab during the await (or another
        // open replaced/closed this tab), the tab object is no longer
        // registered in _tabs. ShowLibraryFile would then write into
        // _activeTab (a different tab) while _selectedLibraryFile
        // (set synchronously above) points at `file`, so the viewer
        // and the properties pane would show different files.
        if (FindTab(file) != tab)
            return;
        LogPreviewTiming($"OpenOrActivateFile ensure tab={tab.Id:N} file={file.Extension} hadCoreBefore={hadCoreBeforeEnsure} hasCoreAfter={tab.Surface.PreviewWebView.CoreWebView2 != null} elapsedMs={ensureSw.ElapsedMilliseconds}");
        // Uses tab.File, which equals file once PrepareTabForFile has reused or created the tab.
        ShowLibraryFile(tab.File);
        tab.IsLoaded = true;
        RefreshRelatedFiles();
    }

    /// <summary>
    /// Creates a Document tab, reusing a prewarmed surface when one is available; the tab count is
    /// capped first.
    /// </summary>
    private LibraryDocumentTab CreateTab(LibraryIndexDocument file)
    {
        EnforceMaxOpenTabs();
        var reusedSurface = TryTakePrewarmedPreviewSurface();
        var tab = reusedSurface != null
            ? new LibraryDocumentTab(file, LibraryTabKind.Document, reusedSurface)
            : new LibraryDocumentTab(file, LibraryTabKind.Document);
        WireTabSurfaceEvents(tab);
        tab.Surface.Visibility = Visibility.Collapsed;
        if (reusedSurface == null)
            TabContentHost.Children.Add(tab.Surface);
        _tabs.Add(tab);
        ActivateTab(tab);
        RebuildOpenTabsMenu();
        SchedulePrewarmedPreviewSurface();
        return tab;
    }

    /// <summary>
    /// Routes the surface's find, raw-view, external-open and install buttons to the window's
    /// shared handlers; it is called once for each new surface.
    /// </summary>
    private void WireTabSurfaceEvents(LibraryDocumentTab tab)
    {
        var surface = tab.Surface;
        surface.FindNextButton.Click += PreviewFindNext_Click;
        surface.FindPreviousButton.Click += PreviewFindPrevious_Click;
        surface.FindCloseButton.Click += ClosePreviewFind_Click;
        surface.PreviewFindBox.TextChanged += PreviewFindBox_TextChanged;
        surface.PreviewFindBox.KeyDown += PreviewFindBox_KeyDown;
        surface.OpenExternallyButton.Click += OpenExternally_Click;
        surface.RawViewTextButton.Click += RawViewText_Click;
        surface.RawViewHexButton.Click += RawViewHex_Click;
        surface.InstallWebView2Button.Click += InstallWebView2_Click;
    }

    /// <summary>
    /// Makes room for one more tab by closing the least recently activated inactive tab until the
    /// count drops below MaxOpenTabs. If every tab is active, it stops instead of looping.
    /// </summary>
    private void EnforceMaxOpenTabs()
    {
        while (_tabs.Count >= MaxOpenTabs)
        {
            var victim = _tabs
                .Where(t => !t.IsActive)
                .OrderBy(t => t.LastActivatedUtc)
                .FirstOrDefault();
            if (victim == null)
                break;
            CloseTab(victim);
        }
    }

    /// <summary>
    /// Single entry point for activation. Later steps run even when the tab is already active,
    /// refreshing its timestamp and saved state.
    /// </summary>
    private void ActivateTab(LibraryDocumentTab tab)
    {
        if (_activeTab != tab)
        {
            // Only kinds that use a preview surface have their surface collapsed or shown; Graph
            // and Map rely on panel visibility instead.
            if (_activeTab != null && LibraryDocumentTab.UsesPreviewSurface(_activeTab.Kind))
                _activeTab.Surface.Visibility = Visibility.Collapsed;
            if (_activeTab != null)
                _activeTab.IsActive = false;
            _activeTab = tab;
            if (LibraryDocumentTab.UsesPreviewSurface(tab.Kind))
                tab.Surface.Visibility = Visibility.Visible;
        }

        tab.IsActive = true;
        // The timestamp orders later choices in EnforceMaxOpenTabs, PrepareTabForFile and
        // CloseTab.
        tab.LastActivatedUtc = DateTime.UtcNow;
        PersistOpenTabs();
        EmptyTabsPlaceholder.Visibility = Visibility.Collapsed;
        ApplySpecialPanelVisibility(tab.Kind);
        SyncModeToggles(tab.Kind);
        if (tab.Kind == LibraryTabKind.Document)
        {
            // Only Document tabs change the properties pane and the selected file; other kinds
            // leave both as they were.
            UpdatePropertiesPane(tab.File);
            _selectedLibraryFile = tab.File;
        }
    }

    /// <summary>
    /// The header button's Tag carries the tab; other senders are ignored.
    /// </summary>
    private void TabHeader_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: LibraryDocumentTab tab })
            return;
        ActivateTab(tab);
        if (tab.Kind == LibraryTabKind.Help)
        {
            // Don't await; let the help view populate in the background.
            if (!tab.IsLoaded)
                _ = ShowHelpInTabAsync(tab);
            return;
        }
        if (tab.Kind != LibraryTabKind.Document)
            return;
        // Document tabs load lazily on their first activation.
        if (!tab.IsLoaded)
        {
            ShowLibraryFile(tab.File);
            tab.IsLoaded = true;
        }
    }

    private void TabClose_Click(object sender, RoutedEventArgs e)
    {
        // Marks the routed event handled so it stops bubbling to parent elements.
        e.Handled = true;
        if (sender is not Button { Tag: LibraryDocumentTab tab })
            return;
        CloseTab(tab);
    }

    private void PrevTab_Click(object sender, RoutedEventArgs e) => CycleTab(-1);
    private void NextTab_Click(object sender, RoutedEventArgs e) => CycleTab(1);

    /// <summary>
    /// Moves through tabs in list order and wraps at both ends. C# % can return a negative value,
    /// so the count is added back: with 3 tabs, index 0 and direction -1 give ((-1)%3+3)%3 = 2.
    /// </summary>
    private void CycleTab(int direction)
    {
        if (_tabs.Count == 0)
            return;
        // With no active tab the index is -1, and cycling starts at the first tab.
        var currentIdx = _activeTab != null ? _tabs.IndexOf(_activeTab) : -1;
        var nextIdx = currentIdx < 0
            ? 0
            : ((currentIdx + direction) % _tabs.Count + _tabs.Count) % _tabs.Count;
        var next = _tabs[nextIdx];
        ActivateTab(next);
        // Loads the target lazily: Help asynchronously without awaiting, and Document
        // synchronously.
        if (next.Kind == LibraryTabKind.Help && !next.IsLoaded)
        {
            _ = ShowHelpInTabAsync(next);
        }
        else if (next.Kind == LibraryTabKind.Document && !next.IsLoaded)
        {
            ShowLibraryFile(next.File);
            next.IsLoaded = true;
        }
    }

    private void CloseTab(LibraryDocumentTab tab)
    {
        var idx = _tabs.IndexOf(tab);
        // A tab no longer in the list is ignored, so closing it twice is harmless.
        if (idx < 0)
            return;
        _tabs.RemoveAt(idx);
        if (LibraryDocumentTab.UsesPreviewSurface(tab.Kind))
            TabContentHost.Children.Remove(tab.Surface);
        DisposeTabSurface(tab);
        // Clears the per-tab caches keyed by tab Id, along with the tab's navigation file.
        _tabMappedRoots.Remove(tab.Id);
        _tabMappedHtmlCacheDirs.Remove(tab.Id);
        _tabPreviewContentKeys.Remove(tab.Id);
        DeleteTabHtmlPreviewNavFile(tab.Id);

        if (ReferenceEquals(_activeTab, tab))
        {
            // Cleared before choosing a successor so ActivateTab does not touch the removed tab's
            // surface; the most recently activated remaining tab takes over.
            _activeTab = null;
            var next = _tabs.OrderByDescending(t => t.LastActivatedUtc).FirstOrDefault();
            if (next != null)
            {
                ActivateTab(next);
            }
            else
            {
                // No tabs remain: the placeholder is shown, and selection, properties pane, panels
                // and toggles are reset.
                EmptyTabsPlaceholder.Visibility = Visibility.Visible;
                _selectedLibraryFile = null;
                UpdatePropertiesPane(null);
                ApplySpecialPanelVisibility(LibraryTabKind.Document);
                SyncModeToggles(LibraryTabKind.Document);
            }
        }
        else if (tab.Kind is LibraryTabKind.Graph or LibraryTabKind.Map)
        {
            // Closing an inactive Graph or Map tab resyncs the toggles so its button is unchecked.
            SyncModeToggles(_activeTab?.Kind ?? LibraryTabKind.Document);
        }

        RebuildOpenTabsMenu();
        PersistOpenTabs();
    }

    /// <summary>Close document tabs before switching library root. Dashboards (graph/map)
    /// are kept open.</summary>
    private void CloseDocumentTabsForLibrarySwitch()
    {
        // ToList copies the list because CloseTab removes from _tabs during the loop; each web
        // view is also dropped from _overlayHiddenHwndHosts first.
        foreach (var tab in _tabs.Where(t => t.Kind == LibraryTabKind.Document).ToList())
        {
            _overlayHiddenHwndHosts.Remove(tab.Surface.PreviewWebView);
            CloseTab(tab);
        }
    }

    private void CloseAllTabs_Click(object sender, RoutedEventArgs e) => CloseAllTabs();

    private void CloseAllTabs()
    {
        // Only Document tabs are closed; Graph, Map and Help tabs stay open.
        foreach (var tab in _tabs.Where(t => t.Kind == LibraryTabKind.Document).ToList())
            CloseTab(tab);
    }

    /// <summary>
    /// Writes the current tab list to disk so the next launch can
    /// restore it. Skips empty roots and special tabs (Graph/Help).
    /// </summary>
    private void PersistOpenTabs()
    {
        // Nothing is written while persistence is suppressed or no library root is set.
        if (_suppressTabPersistence || string.IsNullOrWhiteSpace(_libraryRoot))
            return;
        // Stores paths relative to the library root and skips Document tabs with a blank relative
        // path.
        var relPaths = _tabs
            .Where(t => t.Kind == LibraryTabKind.Document && !string.IsNullOrWhiteSpace(t.File.RelativePath))
            .Select(t => t.File!.RelativePath)
            .ToArray();
        // The active path is saved as an empty string when no Document tab is active.
        var activeRel = _activeTab is { Kind: LibraryTabKind.Document }
            ? _activeTab.File!.RelativePath
            : "";
        GalroVik.Preview.Services.LibraryOpenTabsStore.Save(_libraryRoot, relPaths, activeRel);
    }
}
