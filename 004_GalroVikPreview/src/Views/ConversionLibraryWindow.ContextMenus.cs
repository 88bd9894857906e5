/*
 * Builds and wires the right-click menus for the concept tree, the search results list and the two
 * nav file lists, handles Escape and Ctrl+F, and sets up WebView2 preview hosts on demand. Each
 * list gets its menu from CreateLibraryFileContextMenu with a delegate that finds the target file.
 * A right-button preview handler selects the row under the cursor, raises that list's suppression
 * flag and starts a 500 ms timer that clears it; the menu's Closed handler clears it too. One
 * CoreWebView2Environment, created once through a cached task, is shared by every tab and by a
 * hidden prewarmed surface that a new tab can adopt instead of initializing cold. Navigation start
 * times are kept per CoreWebView2, and timings are written through Trace.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
namespace GalroVik.Preview.Views;

public partial class ConversionLibraryWindow : Window
{
    // ===== Concept Tree right-click context menu =====
    //
    // Three contexts share the same item shape (open default / show in Explorer /
    // open in new tab / bookmark) but resolve their target file differently:
    //   ConceptTree            — selected ConceptTreeNode
    //   SearchResultsList      — selected search hit (the right-clicked row is selected first)
    //   NavTagFilesList/Related — selected NavFileItem
    private void WireConceptTreeContextMenu()
    {
        // The shared file items here act only on the tree's SelectedItem; the multi-select set is
        // read separately by the bulk items inserted below.
        var menu = CreateLibraryFileContextMenu(GetContextMenuFile);

        // Multi-select commands are inserted above the shared file items.
        var menuItemStyle = TryFindResource("ModernMenuItem") as Style
                            ?? (Style)FindResource("ModernMenuItem");
        // The separator style is optional: a missing resource leaves the default separator look,
        // while the item style falls back to FindResource, which throws when the key is absent.
        var menuSep = TryFindResource("ModernMenuSeparator") as Style;

        var tagSelected = new MenuItem
        {
            Header = LibraryStrings.Multi_MenuTagSelected,
            Style = menuItemStyle
        };
        tagSelected.Click += (_, _) => PromptBulkTagSelectedFiles();

        var untagSelected = new MenuItem
        {
            Header = LibraryStrings.Multi_MenuUntagSelected,
            Style = menuItemStyle
        };
        untagSelected.Click += (_, _) => PromptBulkUntagSelectedFiles();

        var sep = new Separator();
        if (menuSep is not null) sep.Style = menuSep;

        // Inserting at 0, 1 and 2 puts the bulk items ahead of the shared ones, giving: tag,
        // untag, separator, open default, show in Explorer, open in new tab, separator, bookmark.
        menu.Items.Insert(0, tagSelected);
        menu.Items.Insert(1, untagSelected);
        menu.Items.Insert(2, sep);
        ConceptTree.ContextMenu = menu;

        // Right-button-down runs before ContextMenuOpening, so the node under the cursor is
        // already selected when the opening handler below reads the selection.
        ConceptTree.PreviewMouseRightButtonDown += ConceptTree_PreviewMouseRightButtonDown;
        ConceptTree.ContextMenuOpening += (_, e) =>
        {
            // With 3 picked, both headers use the count format with 3; with 0 or 1 they keep the
            // plain text, and with 0 both items are disabled.
            var picked = CollectRelativePathsFromTreeSelection();
            tagSelected.IsEnabled = picked.Count > 0;
            untagSelected.IsEnabled = picked.Count > 0;
            // Re-label the count-suffixed items each time the menu opens so "(N)" stays current.
            tagSelected.Header = picked.Count <= 1
                ? LibraryStrings.Multi_MenuTagSelected
                : LibraryStrings.Format(LibraryStrings.Multi_MenuTagSelectedCount, picked.Count);
            untagSelected.Header = picked.Count <= 1
                ? LibraryStrings.Multi_MenuUntagSelected
                : LibraryStrings.Format(LibraryStrings.Multi_MenuUntagSelectedCount, picked.Count);
            // The menu is cancelled only when both sources are empty; if picked is non-empty but
            // the selected node has no LibraryFile, the menu opens with only the bulk items
            // enabled, because the Opened handler from CreateLibraryFileContextMenu disables the
            // four file items.
            if (picked.Count == 0 && GetContextMenuFile() is null)
            {
                e.Handled = true;                                          // no file under cursor → skip menu
            }
        };

        // Closing the menu ends the suppression at once instead of waiting for the 500 ms timer
        // started in ConceptTree_PreviewMouseRightButtonDown.
        menu.Closed += (_, _) =>
        {
            _suppressTreeOpenFallbackTimer?.Stop();
            _suppressTreeOpen = false;
        };

        // The search and nav menus are wired from here too, so this single call sets up every
        // library context menu.
        WireConceptTreeMultiSelect();

        WireSearchResultsContextMenu();
        WireNavFileListsContextMenu();
    }

    // Menu for a "library file target" (Concept tree node, search hit, nav relation).
    // `getFile` resolves the target each time it is needed so a single menu builder is
    // reusable across the three lists with different selection models.
    private ContextMenu CreateLibraryFileContextMenu(Func<LibraryIndexDocument?> getFile)
    {
        var openDefault = new MenuItem { Header = LibraryStrings.Common_OpenInDefaultApp };
        // Each handler calls getFile at click time instead of capturing a file when the menu is
        // built, so the action follows the current selection; a null result makes the click do
        // nothing.
        openDefault.Click += (_, _) =>
        {
            var file = getFile();
            if (file is not null) OpenFileExternally(file);
        };

        var showExplorer = new MenuItem { Header = LibraryStrings.Common_ShowInExplorer };
        showExplorer.Click += (_, _) =>
        {
            var file = getFile();
            if (file is not null) ShowFileInExplorer(file);
        };

        var openNewTab = new MenuItem { Header = LibraryStrings.Common_OpenInNewTab };
        openNewTab.Click += (_, _) =>
        {
            var file = getFile();
            if (file is not null) OpenOrActivateFile(file, newTab: true);
        };

        var bookmark = new MenuItem { Header = LibraryStrings.Bookmark_MenuBookmark };
        bookmark.Click += (_, _) =>
        {
            var file = getFile();
            if (file is not null) BookmarkFile(file);
        };

        // The menu style is required and throws through FindResource if missing; the separator
        // style below is optional.
        var menu = new ContextMenu();
        menu.Style = TryFindResource("ModernContextMenu") as Style
                     ?? (Style)FindResource("ModernContextMenu");

        var menuItemStyle = TryFindResource("ModernMenuItem") as Style
                            ?? (Style)FindResource("ModernMenuItem");
        var menuSep = TryFindResource("ModernMenuSeparator") as Style;
        foreach (var item in new[] { openDefault, showExplorer, openNewTab, bookmark })
            item.Style = menuItemStyle;
        menu.Items.Add(openDefault);
        menu.Items.Add(showExplorer);
        menu.Items.Add(openNewTab);
        var itemSep = new Separator();
        if (menuSep is not null) itemSep.Style = menuSep;
        menu.Items.Add(itemSep);
        menu.Items.Add(bookmark);

        // Enabled state is recomputed on every open: when getFile returns null all four items are
        // disabled, but the menu still shows.
        menu.Opened += (_, _) =>
        {
            var f = getFile();
            openDefault.IsEnabled = f is not null;
            showExplorer.IsEnabled = f is not null;
            openNewTab.IsEnabled = f is not null;
            bookmark.IsEnabled = f is not null;
        };

        return menu;
    }

    // Files targeted by the Concept Tree selection: the multi-select set if any, otherwise
    // every file under the selected node, otherwise the currently selected library file.
    private IReadOnlyList<LibraryIndexDocument> CollectLibraryFilesFromTreeSelection()
    {
        // Priority is multi-select, then the selected node's subtree, then _selectedLibraryFile; a
        // non-empty multi-select wins even when the tree's SelectedItem points elsewhere.
        if (_multiSelectedNodes.Count > 0)
        {
            // Nodes without a LibraryFile are dropped and paths equal ignoring case collapse to
            // the first one, so "Docs/A.pdf" and "docs/a.pdf" count as one file.
            return _multiSelectedNodes
                .Where(n => n.LibraryFile is not null)
                .Select(n => n.LibraryFile!)
                .DistinctBy(f => f.RelativePath, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        if (ConceptTree?.SelectedItem is ConceptTreeNode node)
        {
            var collected = new List<LibraryIndexDocument>();
            // CollectLibraryFiles walks node before children, so the list keeps tree order and
            // DistinctBy keeps the first occurrence of each path.
            CollectLibraryFiles(node, collected);
            return collected.DistinctBy(f => f.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();
        }

        if (_selectedLibraryFile is not null)
            return new[] { _selectedLibraryFile };

        // An empty result, not null, so callers can test Count directly.
        return Array.Empty<LibraryIndexDocument>();
    }

    /// <summary>
    /// Pre-order recursion that adds the node's own file before its children's; recursion depth
    /// equals the depth of the subtree.
    /// </summary>
    private static void CollectLibraryFiles(ConceptTreeNode node, List<LibraryIndexDocument> into)
    {
        if (node.LibraryFile is not null)
            into.Add(node.LibraryFile);
        foreach (var child in node.Children)
            CollectLibraryFiles(child, into);
    }

    private void WireNavFileListsContextMenu()
    {
        WireNavFileListContextMenu(NavTagFilesList);
        WireNavFileListContextMenu(NavRelatedFilesList);
    }

    private void WireNavFileListContextMenu(ListBox list)
    {
        // The delegate reads the list's SelectedItem, which
        // NavFileList_PreviewMouseRightButtonDown sets before the menu opens.
        var menu = CreateLibraryFileContextMenu(() => (list.SelectedItem as NavFileItem)?.File);
        list.ContextMenu = menu;
        list.PreviewMouseRightButtonDown += NavFileList_PreviewMouseRightButtonDown;
        list.ContextMenuOpening += (_, e) =>
        {
            // Right-clicking empty space, or with no NavFileItem selected, cancels the menu.
            if (list.SelectedItem is not NavFileItem) e.Handled = true;
        };
        // Both nav lists share one flag and one timer, so closing either list's menu clears the
        // suppression for both.
        menu.Closed += (_, _) =>
        {
            _suppressNavListOpenFallbackTimer?.Stop();
            _suppressNavListOpen = false;
        };
    }

    private void NavFileList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a ListBox sender is handled; anything else returns before touching the flag.
        if (sender is not ListBox) return;
        var hit = e.OriginalSource as DependencyObject;
        var item = FindVisualParent<ListBoxItem>(hit);
        // Clicks that miss every row return here, so the flag and timer stay untouched.
        if (item is null) return;
        _suppressNavListOpen = true;
        item.IsSelected = true;
        item.Focus();
        // The timer is created once and reused; its Tick stops it, so it fires only once per
        // start.
        if (_suppressNavListOpenFallbackTimer is null)
        {
            _suppressNavListOpenFallbackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _suppressNavListOpenFallbackTimer.Tick += (_, _) =>
            {
                _suppressNavListOpenFallbackTimer.Stop();
                _suppressNavListOpen = false;
            };
        }
        // Stop then Start restarts the 500 ms countdown, so a second right-click within the window
        // extends the suppression instead of letting the first tick end it early.
        _suppressNavListOpenFallbackTimer.Stop();
        _suppressNavListOpenFallbackTimer.Start();
    }

    private void ConceptTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Walk up from the hit-test to the enclosing TreeViewItem and select it so the menu acts
        // on the right-clicked node.
        var hit = e.OriginalSource as DependencyObject;
        var item = FindVisualParent<TreeViewItem>(hit);
        if (item is null) return;
        // The flag is raised before IsSelected changes, so any handler reacting to the selection
        // change already sees it set.
        _suppressTreeOpen = true;
        item.IsSelected = true;       // select only — never touch IsExpanded
        item.Focus();
        // Fallback reset in case ContextMenu never opens (e.g. user clicks elsewhere instead).
        if (_suppressTreeOpenFallbackTimer is null)
        {
            _suppressTreeOpenFallbackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _suppressTreeOpenFallbackTimer.Tick += (_, _) =>
            {
                _suppressTreeOpenFallbackTimer.Stop();
                _suppressTreeOpen = false;
            };
        }
        // As with the nav lists, restarting the timer resets the 500 ms window on each
        // right-click.
        _suppressTreeOpenFallbackTimer.Stop();
        _suppressTreeOpenFallbackTimer.Start();
    }

    private void WireSearchResultsContextMenu()
    {
        var menu = CreateLibraryFileContextMenu(GetSearchResultContextFile);
        SearchResultsList.ContextMenu = menu;
        // The left-button handler is hooked next to the right-button one so both kinds of click
        // select the row under the cursor.
        SearchResultsList.PreviewMouseLeftButtonDown += SearchResultsList_PreviewMouseLeftButtonDown;
        SearchResultsList.PreviewMouseRightButtonDown += SearchResultsList_PreviewMouseRightButtonDown;

        SearchResultsList.ContextMenuOpening += (_, e) =>
        {
            if (GetSearchResultContextFile() is null)
                e.Handled = true;
        };
        menu.Closed += (_, _) =>
        {
            _suppressSearchListOpenFallbackTimer?.Stop();
            _suppressSearchListOpen = false;
        };
    }

    private void SearchResultsList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var item = FindVisualParent<ListBoxItem>(e.OriginalSource as DependencyObject);
        if (item is null) return;
        // Explicit LMB on the row — select and focus it, and mark the event handled.
        item.IsSelected = true;
        item.Focus();
        // Setting Handled on the preview event stops the ListBox's own mouse-down processing, so
        // this handler alone decides the selection for left clicks on a row.
        e.Handled = true;
    }

    private void SearchResultsList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Programmatic select for the right-clicked row (sets _suppressSearchListOpen so
        // the open-on-click path skips it); the menu then targets the selected row.
        var item = FindVisualParent<ListBoxItem>(e.OriginalSource as DependencyObject);
        if (item is null) return;
        // Search results have their own flag and timer, separate from the tree and nav lists.
        _suppressSearchListOpen = true;
        item.IsSelected = true;
        item.Focus();
        if (_suppressSearchListOpenFallbackTimer is null)
        {
            _suppressSearchListOpenFallbackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _suppressSearchListOpenFallbackTimer.Tick += (_, _) =>
            {
                _suppressSearchListOpenFallbackTimer.Stop();
                _suppressSearchListOpen = false;
            };
        }
        _suppressSearchListOpenFallbackTimer.Stop();
        _suppressSearchListOpenFallbackTimer.Start();
    }

    private LibraryIndexDocument? GetSearchResultContextFile()
    {
        // Null when the selection cannot be unwrapped to a hit; FindLibraryFileForSearchHit may
        // also return null, and either case cancels the menu in the opening handler above.
        var hit = UnwrapSearchHit(SearchResultsList.SelectedItem);
        if (hit is null) return null;
        return FindLibraryFileForSearchHit(hit);
    }

    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject =>
        WpfTree.FindAncestor<T>(child);

    /// <summary>
    /// Reads only the tree's SelectedItem and ignores the multi-select set.
    /// </summary>
    private LibraryIndexDocument? GetContextMenuFile() =>
        (ConceptTree.SelectedItem as ConceptTreeNode)?.LibraryFile;

    private static void OpenFileExternally(LibraryIndexDocument file)
    {
        // UseShellExecute opens the file with its associated application; any failure, such as a
        // missing file or no association, is swallowed, so the click does nothing visible.
        try { Process.Start(new ProcessStartInfo(file.AbsolutePath) { UseShellExecute = true }); }
        catch { }
    }

    private static void ShowFileInExplorer(LibraryIndexDocument file)
    {
        // The /select, switch opens the containing folder with the file highlighted; the path is
        // quoted so spaces stay part of one argument.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{file.AbsolutePath}\"") { UseShellExecute = true }); }
        catch { }
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            // Escape clears the find bar first and the multi-select only when no find bar is
            // shown; when neither applies the key is left unhandled.
            if (PreviewFindBar is { Visibility: Visibility.Visible })
            {
                ClosePreviewFind();
                e.Handled = true;
                return;
            }
            // Esc with no find bar open clears the multi-select.
            if (_multiSelectedNodes.Count > 0)
            {
                ClearMultiSelection(updateBar: true);
                e.Handled = true;
            }
            return;
        }

        // The Control test masks the modifiers, so Ctrl+Shift+F also enters here and is sent to
        // the Shift branch.
        if (e.Key == System.Windows.Input.Key.F
            && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
        {
            e.Handled = true;
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) == System.Windows.Input.ModifierKeys.Shift)
            {
                SetLeftSidebarMode(LeftSidebarMode.Search);
                return;
            }

            // In-preview find needs an open tab and something selected; otherwise Ctrl+F opens the
            // search sidebar instead.
            if (_activeTab is not null
                && (_selectedLibraryFile is not null || _selectedConcept is not null))
            {
                OpenPreviewFind();
            }
            else
            {
                SetLeftSidebarMode(LeftSidebarMode.Search);
            }
        }
    }

    private Task<CoreWebView2Environment?> EnsureSharedPreviewEnvironmentAsync()
    {
        // Fast path once an environment exists: no task is created or awaited.
        if (_sharedPreviewEnvironment is not null)
            return Task.FromResult<CoreWebView2Environment?>(_sharedPreviewEnvironment);

        // The ??= caches the in-flight task, so callers arriving during creation await the same
        // one; a completed task that returned null stays cached, so later calls get null again.
        return _sharedPreviewEnvironmentTask ??= CreateSharedPreviewEnvironmentAsync();
    }

    private async Task<CoreWebView2Environment?> CreateSharedPreviewEnvironmentAsync()
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var environment = await WebView2RuntimeLocator.CreateEnvironmentAsync(
                ResolveWebView2UserDataFolder("LibraryPreview"));
            // The field is set before returning, so the next EnsureSharedPreviewEnvironmentAsync
            // call takes the fast path.
            _sharedPreviewEnvironment = environment;
            LogPreviewTiming($"CreateSharedPreviewEnvironmentAsync ok elapsedMs={sw.ElapsedMilliseconds}");
            return environment;
        }
        catch (Exception ex)
        {
            _sharedPreviewEnvironment = null;
            // Only the exception type name is logged, not its message.
            LogPreviewTiming($"CreateSharedPreviewEnvironmentAsync failed elapsedMs={sw.ElapsedMilliseconds} error={ex.GetType().Name}");
            return null;
        }
    }

    // Background preheat: keep exactly one preview host parked (collapsed, 0×0) in the tab
    // content host, with its CoreWebView2 already initialized, so a new tab can adopt it.
    private void SchedulePrewarmedPreviewSurface()
    {
        // Nothing to do when a parked host already has its CoreWebView2.
        if (_prewarmedPreviewSurface?.PreviewWebView.CoreWebView2 is not null)
            return;

        var task = _prewarmPreviewSurfaceTask;
        // An in-flight attempt blocks a second one; a finished attempt, successful or not, lets a
        // new one start.
        if (task is not null && !task.IsCompleted)
            return;

        _prewarmPreviewSurfaceTask = EnsurePrewarmedPreviewSurfaceAsync();
    }

    private async Task EnsurePrewarmedPreviewSurfaceAsync()
    {
        if (_prewarmedPreviewSurface?.PreviewWebView.CoreWebView2 is not null)
            return;

        var environment = await EnsureSharedPreviewEnvironmentAsync();
        // Stops if the environment could not be created or the window is no longer loaded.
        if (environment is null || !IsLoaded)
            return;

        // Re-check before allocating: another path may have initialized the parked host meanwhile.
        if (_prewarmedPreviewSurface?.PreviewWebView.CoreWebView2 is not null)
            return;

        var surface = _prewarmedPreviewSurface;
        if (surface is null)
        {
            // Collapsed, 0×0, not hit-testable and not focusable: the parked host sits in
            // TabContentHost but cannot be seen, clicked or take keyboard focus.
            surface = new LibraryTabPreviewSurface
            {
                Visibility = Visibility.Collapsed,
                Width = 0,
                Height = 0,
                IsHitTestVisible = false,
                Focusable = false,
            };
            surface.PreviewWebView.Focusable = false;
            TabContentHost.Children.Add(surface);
            _prewarmedPreviewSurface = surface;
        }

        if (surface.PreviewWebView.CoreWebView2 is not null)
            return;

        var sw = Stopwatch.StartNew();
        try
        {
            await surface.PreviewWebView.EnsureCoreWebView2Async(environment);
            // During the await the window may have unloaded or the surface been taken or disposed;
            // then the method stops without theming it or hooking events.
            if (!IsLoaded || !ReferenceEquals(_prewarmedPreviewSurface, surface))
                return;

            ApplyPreviewWebViewTheme(surface.PreviewWebView);
            var core = surface.PreviewWebView.CoreWebView2;
            if (core is not null)
            {
                // Removing before adding keeps a single NavigationCompleted subscription if this
                // runs twice on the same core.
                core.NavigationCompleted -= PreviewWebView_NavigationCompleted;
                core.NavigationCompleted += PreviewWebView_NavigationCompleted;
            }
            LogPreviewTiming($"EnsureCoreWebView2Async source=park-prewarm elapsedMs={sw.ElapsedMilliseconds}");
        }
        catch (Exception ex)
        {
            LogPreviewTiming($"EnsureCoreWebView2Async source=park-prewarm failed elapsedMs={sw.ElapsedMilliseconds} error={ex.GetType().Name}");
            // Disposing also clears both fields, so the next SchedulePrewarmedPreviewSurface
            // starts from a fresh host.
            DisposePrewarmedPreviewSurface();
        }
    }

    // Hand the initialized parked surface to a new tab: restore its layout and input
    // properties, leaving it collapsed until the tab shows it.
    private LibraryTabPreviewSurface? TryTakePrewarmedPreviewSurface()
    {
        var surface = _prewarmedPreviewSurface;
        // Returns null when nothing is parked or initialization has not finished, leaving the
        // caller to initialize a WebView2 cold.
        if (surface?.PreviewWebView.CoreWebView2 is null)
            return null;

        // Clearing both fields hands ownership to the caller and lets the next schedule build a
        // new parked host; the surface stays a child of TabContentHost.
        _prewarmedPreviewSurface = null;
        _prewarmPreviewSurfaceTask = null;

        // NaN restores automatic width and height in WPF, undoing the 0×0 parking size.
        surface.Width = double.NaN;
        surface.Height = double.NaN;
        surface.IsHitTestVisible = true;
        surface.Focusable = true;
        surface.PreviewWebView.Focusable = true;
        surface.Visibility = Visibility.Collapsed;
        LogPreviewTiming("TryTakePrewarmedPreviewSurface adopted park surface for new tab");
        return surface;
    }

    private void DisposePrewarmedPreviewSurface()
    {
        var surface = _prewarmedPreviewSurface;
        // Fields are cleared first, so the surface is forgotten even if removal or disposal
        // throws.
        _prewarmedPreviewSurface = null;
        _prewarmPreviewSurfaceTask = null;
        if (surface is null) return;

        // Each step has its own try, so a failed removal does not skip Dispose.
        try { TabContentHost.Children.Remove(surface); } catch { }
        try { surface.PreviewWebView.Dispose(); } catch { }
    }

    private Task EnsurePreviewWebViewAsync()
    {
        // With no active tab there is nothing to initialize, so a completed task is returned.
        if (_activeTab is null)
            return Task.CompletedTask;
        return EnsureTabWebViewAsync(_activeTab);
    }

    private async Task EnsureTabWebViewAsync(LibraryDocumentTab tab)
    {
        // Returns at once when the tab's WebView2 is already initialized, for example one adopted
        // from the prewarmed surface.
        if (tab.Surface.PreviewWebView.CoreWebView2 is not null) return;

        var environment = await EnsureSharedPreviewEnvironmentAsync();
        // If the shared environment failed, the tab is left without a CoreWebView2 and nothing is
        // logged here.
        if (environment is null) return;

        var sw = Stopwatch.StartNew();
        try
        {
            await tab.Surface.PreviewWebView.EnsureCoreWebView2Async(environment);
            // Same theming and NavigationCompleted hookup as the prewarm path; the log uses
            // source=cold so the two paths can be told apart in timing output.
            ApplyPreviewWebViewTheme(tab.Surface.PreviewWebView);

            var core = tab.Surface.PreviewWebView.CoreWebView2;
            if (core is not null)
            {
                core.NavigationCompleted -= PreviewWebView_NavigationCompleted;
                core.NavigationCompleted += PreviewWebView_NavigationCompleted;
            }

            LogPreviewTiming($"EnsureCoreWebView2Async tab={tab.Id:N} source=cold elapsedMs={sw.ElapsedMilliseconds}");
        }
        catch (Exception ex)
        {
            LogPreviewTiming($"EnsureCoreWebView2Async tab={tab.Id:N} source=cold failed elapsedMs={sw.ElapsedMilliseconds} error={ex.GetType().Name}");
        }
    }

    // Viewer timing log written through Trace.
    private static void LogPreviewTiming(string message)
    {
        // Every line gets the same prefix so preview timing entries can be filtered out of the
        // Trace output.
        Trace.WriteLine("[PreviewTiming] " + message);
    }

    // Records (kind, uri, start timestamp) per CoreWebView2 before a navigation so its
    // completion can be timed.
    private void BeginPreviewNavigationTiming(CoreWebView2 core, string kind, string uri)
    {
        // The indexer overwrites, so a second navigation on the same core before completion
        // replaces the earlier record; the start is a raw Stopwatch timestamp, not milliseconds.
        _pendingPreviewNavTiming[core] = new PreviewNavTiming(kind, uri, Stopwatch.GetTimestamp());
        LogPreviewTiming($"Navigate begin kind={kind} uri={TruncateForTiming(uri)}");
    }

    private static string TruncateForTiming(string uri)
    {
        if (string.IsNullOrEmpty(uri)) return uri;
        // A 200-character URI becomes its first 117 characters plus "...", 120 in all; URIs of 120
        // or fewer are kept whole, and null or empty is returned unchanged.
        return uri.Length <= 120 ? uri : uri[..117] + "...";
    }

    private void ApplyPreviewWebViewTheme(WebView2 webView)
    {
        // A WebView2 without a CoreWebView2 is skipped, since the profile setting below needs one.
        if (webView?.CoreWebView2 is null)
            return;
        var dark = IsDarkTheme();
        try
        {
            // Match the surface color (dark: #0F172A, light: White).
            webView.DefaultBackgroundColor = dark
                ? System.Drawing.Color.FromArgb(255, 15, 23, 42)
                : System.Drawing.Color.White;
            // Setting the profile's preferred scheme lets pages that honor prefers-color-scheme
            // follow the app theme; any exception from either setting is swallowed.
            webView.CoreWebView2.Profile.PreferredColorScheme = dark
                ? CoreWebView2PreferredColorScheme.Dark
                : CoreWebView2PreferredColorScheme.Light;
        }
        catch { }
    }

    // Per-tab virtual host for the library root, bound to the active tab.
    private void EnsureLibraryVirtualHost(string libraryRoot)
    {
        // Delegates to the overload taking a tab, passing _activeTab, which may be null.
        EnsureLibraryVirtualHost(libraryRoot, _activeTab);
    }
}
