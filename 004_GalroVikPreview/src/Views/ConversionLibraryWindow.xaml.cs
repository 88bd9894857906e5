/*
 * Keeps the window's bookmarks: per-library groups of file bookmarks that are loaded, edited
 * through a dialog, saved and shown as a filterable two-level tree. Every edit follows the same
 * order: change `_bookmarkState` in memory, then `SaveBookmarks`, then `RefreshBookmarkTree`,
 * which rebuilds the tree and stores its group nodes in `_bookmarkTreeNodes` for expand/collapse.
 * Picking a bookmark in the tree matches its stored relative path against `_libraryFiles` and
 * opens that file through `OpenOrActivateFile`. Nothing is saved while `_libraryRoot` is unset.
 */
using System.Drawing;
using System.IO;
using System.Text.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Brushes = System.Windows.Media.Brushes;

namespace GalroVik.Preview.Views;

public partial class ConversionLibraryWindow
{
    // ===== Bookmarks =====
    private const string RootFolderGroupKey = "(root)";

    /// <summary>
    /// While true, `BookmarksTree_SelectedItemChanged` returns at once, so a selection change made
    /// this way opens no file.
    /// </summary>
    private bool _suppressBookmarkTreeOpen;
    private DispatcherTimer? _suppressBookmarkTreeOpenFallbackTimer;
    /// <summary>
    /// Expand/collapse state for the bookmark groups. `ExpandCollapseBookmarks_Click` flips it and
    /// applies it to the current group nodes.
    /// </summary>
    private bool _bookmarksExpanded;
    private System.Windows.Point _bookmarkDragStartPoint;
    private BookmarkTreeNode? _bookmarkDragCandidate;

    private ConceptTreeNode? _multiSelectAnchor;
    private int _onboardingStep;
    private bool _onboardingActive;
    private bool _onboardingLayoutHooked;
    private const int MaxOpenTabs = 12;
    private LibraryDocumentTab? _activeTab;
    private LeftSidebarMode _leftSidebarMode;
    private bool _tabsStacked;
    private bool _suppressTabPersistence;
    private bool _suppressModeToggle;
    private CoreWebView2Environment? _sharedPreviewEnvironment;
    private Task<CoreWebView2Environment>? _sharedPreviewEnvironmentTask;
    private LibraryTabPreviewSurface? _prewarmedPreviewSurface;
    private Task? _prewarmPreviewSurfaceTask;
    private DispatcherTimer? _suppressTreeOpenFallbackTimer;
    private DispatcherTimer? _suppressSearchListOpenFallbackTimer;
    private DispatcherTimer? _suppressNavListOpenFallbackTimer;
    private string? _libraryRoot;
    private string? _bundleRoot;
    private LibraryTagGraphDensity _tagGraphDensity;
    private OkfConceptInfo? _selectedConcept;
    private LibraryIndexDocument? _selectedLibraryFile;
    private bool _suppressTreeSelect;
    private bool _graphReady;
    private bool _hasOkf;
    private bool _isLoadingBundle;
    private int _loadGeneration;
    private CancellationTokenSource? _indexCts;
    private CancellationTokenSource? _tagIndexCts;
    private CancellationTokenSource? _loadCts;
    private LibraryTagIndex? _tagIndex;
    private bool _mapReady;
    private CancellationTokenSource? _mapPinsCts;
    private CancellationTokenSource? _mapThumbCts;
    private string? _photoMapHostDir;
    private static bool _loadOverlayDetailsExpanded;
    private bool _loadSearchReady;
    private bool _loadTagsReady;
    private DispatcherTimer? _filterDebounceTimer;
    private int _filterRequestId;
    private bool _suppressTreeOpen;
    private bool _suppressSearchListOpen;
    private bool _suppressNavListOpen;
    private string? _previewTempImagePath;
    private int _mediaPreviewGeneration;
    private string? _lastDebitedSearchKey;
    private string? _activeTag;
    private readonly IReadOnlyList<string> _focusOutputPaths;
    private bool _historyFilterCurrentOnly;
    private string? _currentSavedLibraryId;
    private bool _suppressSearchRefineChange;
    private const int BundleLoadBodyChars = 49152;
    private const int PreviewBodyChars = -1;
    private LibrarySortMode _sortMode;
    private bool _foldersExpanded;
    private const string NoExtensionGroupKey = "(none)";
    /// <summary>
    /// Size bucket limits in bytes: 1 GiB, 128 MiB, 1 MiB and 16 KiB, from largest to smallest.
    /// </summary>
    private const long SizeBucketHuge = 1024L * 1024 * 1024;
    private const long SizeBucketLarge = 128L * 1024 * 1024;
    private const long SizeBucketMedium = 1024L * 1024;
    private const long SizeBucketSmall = 16L * 1024;

    private static string DefaultBookmarkGroupName => LibraryStrings.Bookmark_DefaultGroupName;

    /// <summary>
    /// With no library root, an empty state is used. The tree is rebuilt in both cases, so the
    /// previous library's bookmarks leave the view.
    /// </summary>
    private void LoadBookmarksForCurrentLibrary()
    {
        _bookmarkState = !string.IsNullOrEmpty(_libraryRoot)
            ? LibraryBookmarkStore.LoadForLibrary(_libraryRoot!)
            : new LibraryBookmarkLibraryState();
        RefreshBookmarkTree();
    }

    private void SaveBookmarks()
    {
        // Without a root there is no store key, so changes stay in memory only.
        if (string.IsNullOrEmpty(_libraryRoot)) return;
        LibraryBookmarkStore.SaveForLibrary(_libraryRoot!, _bookmarkState);
    }

    private void BookmarkFile(LibraryIndexDocument file)
    {
        if (string.IsNullOrEmpty(_libraryRoot)) return;

        // The duplicate check looks across all groups and compares normalized ids ignoring case. A
        // file already bookmarked in any group is rejected, not added a second time.
        var relative = NormalizeId(file.RelativePath);
        var exists = _bookmarkState.Groups
            .SelectMany(g => g.Items)
            .Any(i => string.Equals(NormalizeId(i.RelativePath), relative, StringComparison.OrdinalIgnoreCase));

        if (exists)
        {
            StatusText.Text = LibraryStrings.Format(LibraryStrings.Bookmark_StatusAlreadyBookmarked, file.Title);
            return;
        }

        var groupNames = _bookmarkState.Groups.Select(g => g.Name).ToList();
        // The dialog suggests the first existing group, or the localized default name when there
        // are no groups yet.
        var defaultGroup = groupNames.FirstOrDefault() ?? DefaultBookmarkGroupName;
        var dialog = new LibraryBookmarkDialog(
            LibraryBookmarkDialogMode.Add,
            file.RelativePath,
            file.Title,
            defaultGroup,
            groupNames)
        {
            Owner = this
        };

        // Cancelling the dialog leaves the state untouched and saves nothing.
        if (dialog.ShowDialog() != true) return;

        // The group is matched by name ignoring case, or created if the name is new. The item
        // keeps the file's raw relative path, not the normalized one.
        var group = FindOrCreateBookmarkGroup(dialog.ResultGroupName);
        group.Items.Add(new LibraryBookmarkItem
        {
            RelativePath = file.RelativePath,
            Title = dialog.ResultTitle
        });
        SaveBookmarks();
        RefreshBookmarkTree();
        StatusText.Text = LibraryStrings.Format(LibraryStrings.Bookmark_StatusBookmarked, dialog.ResultTitle);
    }

    private void EditBookmark(LibraryBookmarkItem item, LibraryBookmarkGroup currentGroup)
    {
        var groupNames = _bookmarkState.Groups.Select(g => g.Name).ToList();
        var dialog = new LibraryBookmarkDialog(
            LibraryBookmarkDialogMode.Edit,
            item.RelativePath,
            item.Title,
            currentGroup.Name,
            groupNames)
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true) return;

        // The title is always updated in place. The item only moves when the chosen group name
        // differs ignoring case, so choosing "work" for an item in "Work" keeps it where it is.
        item.Title = dialog.ResultTitle;
        if (!string.Equals(currentGroup.Name, dialog.ResultGroupName, StringComparison.OrdinalIgnoreCase))
        {
            // It is removed before being added to the target, so it never sits in two groups.
            currentGroup.Items.Remove(item);
            var target = FindOrCreateBookmarkGroup(dialog.ResultGroupName);
            target.Items.Add(item);
        }

        SaveBookmarks();
        RefreshBookmarkTree();
        StatusText.Text = LibraryStrings.Format(LibraryStrings.Bookmark_StatusUpdated, item.Title);
    }

    /// <summary>
    /// Group names are matched case-insensitively. A new group is appended, so it shows last in the
    /// tree.
    /// </summary>
    private LibraryBookmarkGroup FindOrCreateBookmarkGroup(string name)
    {
        var existing = _bookmarkState.Groups.FirstOrDefault(g =>
            string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing != null) return existing;

        var group = new LibraryBookmarkGroup { Name = name };
        _bookmarkState.Groups.Add(group);
        return group;
    }

    /// <summary>
    /// Bookmarks the file in the active tab. With no tab, or a tab without a file, it shows an info
    /// message instead.
    /// </summary>
    private void BookmarkActiveTab_Click(object sender, RoutedEventArgs e)
    {
        var file = _activeTab?.File;
        if (file != null)
        {
            BookmarkFile(file);
            return;
        }

        LibraryMessageDialog.ShowInfo(
            this,
            LibraryStrings.Bookmark_DialogTitle,
            LibraryStrings.Bookmark_OpenFileFirst);
    }

    private void NewBookmarkGroup_Click(object sender, RoutedEventArgs e)
    {
        var name = ShowTextPrompt(
            LibraryStrings.Bookmark_NewGroupTitle,
            LibraryStrings.Bookmark_NewGroupPrompt,
            LibraryStrings.Bookmark_NewGroupDefault);
        // A cancelled prompt or a blank name creates nothing. The stored name is trimmed.
        if (string.IsNullOrWhiteSpace(name)) return;

        _bookmarkState.Groups.Add(new LibraryBookmarkGroup { Name = name.Trim() });
        SaveBookmarks();
        RefreshBookmarkTree();
    }

    private void ExpandCollapseBookmarks_Click(object sender, RoutedEventArgs e)
    {
        _bookmarksExpanded = !_bookmarksExpanded;
        // Only the top-level group nodes from the last refresh are changed. `RefreshBookmarkTree`
        // builds new nodes and does not reapply this flag.
        foreach (var node in _bookmarkTreeNodes)
            node.IsExpanded = _bookmarksExpanded;
        ApplyExpandCollapseBookmarksIcon();
    }

    private void ApplyExpandCollapseBookmarksIcon()
    {
        // Returns when the button is null. Otherwise the two glyphs swap places with the state,
        // and the tooltip names the action the next click performs.
        if (ExpandCollapseBookmarksButton == null) return;
        ExpandCollapseBookmarksIconTop.Text = _bookmarksExpanded ? "\uE70E" : "\uE70D";
        ExpandCollapseBookmarksIconBottom.Text = _bookmarksExpanded ? "\uE70D" : "\uE70E";
        ExpandCollapseBookmarksButton.ToolTip = _bookmarksExpanded
            ? LibraryStrings.Common_CollapseAll
            : LibraryStrings.Common_ExpandAll;
    }

    private void ToggleBookmarkFilter_Changed(object sender, RoutedEventArgs e)
    {
        var show = ToggleBookmarkFilterButton.IsChecked == true;
        BookmarkFilterBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Focus is deferred to Input priority so the box can become visible first. Hiding it
        // clears any text, which raises TextChanged and rebuilds the tree unfiltered.
        if (show)
            Dispatcher.BeginInvoke(() => BookmarkFilterBox.Focus(), DispatcherPriority.Input);
        else if (BookmarkFilterBox.Text.Length > 0)
            BookmarkFilterBox.Text = "";
    }

    private void BookmarkFilterBox_TextChanged(object sender, TextChangedEventArgs e)
        => RefreshBookmarkTree();

    private void RefreshBookmarkTree()
    {
        // Returns when the tree control does not exist yet.
        if (BookmarksTree == null) return;

        // A missing filter box counts as an empty filter. Surrounding spaces are ignored.
        var filter = BookmarkFilterBox?.Text?.Trim() ?? "";
        var nodes = new ObservableCollection<BookmarkTreeNode>();

        foreach (var group in _bookmarkState.Groups)
        {
            var groupNode = new BookmarkTreeNode
            {
                Label = group.Name,
                IsGroup = true,
                Group = group
            };

            foreach (var item in group.Items)
            {
                // An item passes when its title or path contains the filter, ignoring case. For
                // example, "rep" keeps a bookmark titled "Report" and one whose path is
                // "docs/reply.md".
                if (filter.Length > 0 &&
                    item.Title.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0 &&
                    item.RelativePath.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                groupNode.Children.Add(new BookmarkTreeNode
                {
                    Label = item.Title,
                    SubText = item.RelativePath,
                    Group = group,
                    BookmarkItem = item
                });
            }

            // 멀티 그룹 앱에서는 매칭 항목이 없는 그룹도 비워서 숨깁니다 (검색 필터 적용 시).
            if (filter.Length == 0 || groupNode.Children.Count > 0)
                nodes.Add(groupNode);
        }

        // While filtering, every shown group is expanded so matching items are visible without
        // extra clicks.
        if (filter.Length > 0)
        {
            foreach (var node in nodes)
                node.IsExpanded = true;
        }

        // The new collection replaces the old one, both for binding and for later expand/collapse.
        _bookmarkTreeNodes = nodes;
        BookmarksTree.ItemsSource = nodes;
        // The empty message depends on the group count, not on what is shown. A filter that
        // matches nothing hides every group but does not show this text.
        BookmarksEmptyText.Visibility = _bookmarkState.Groups.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Linear search over the indexed files, comparing normalized ids ignoring case. It returns
    /// null when the bookmarked path is no longer in the loaded index.
    /// </summary>
    private LibraryIndexDocument? ResolveBookmarkFile(LibraryBookmarkItem item)
        => _libraryFiles.FirstOrDefault(f => string.Equals(
            NormalizeId(f.RelativePath),
            NormalizeId(item.RelativePath),
            StringComparison.OrdinalIgnoreCase));

    private void BookmarksTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
    {
        if (_suppressBookmarkTreeOpen) return;
        // Group nodes and nodes without an item are ignored. Only a bookmark leaf can open a file.
        if (e.NewValue is not BookmarkTreeNode { IsGroup: false, BookmarkItem: { } item }) return;

        var file = ResolveBookmarkFile(item);
        // A bookmark whose file is missing from the index opens nothing. The status bar shows the
        // stored relative path instead.
        if (file != null)
            OpenOrActivateFile(file, false);
        else
            StatusText.Text = LibraryStrings.Format(LibraryStrings.Bookmark_StatusFileNotFound, item.RelativePath);
    }
}
