/*
 * Handles four groups of actions in the library window: the saved-library list (open, rename, pin,
 * remove), saved searches for the current library (save the current criteria, apply, rename,
 * delete), focusing the files produced by a conversion batch, and Ctrl/Shift multi-selection of
 * file leaves in the concept tree with bulk adding or removing of user tags. Saved-library and
 * saved-search edits go through their static stores, after which the matching panel is refreshed.
 * Saved-search work depends on _libraryRoot and stops when it is blank. Multi-select state lives
 * in _multiSelectedNodes and _multiSelectAnchor, kept in step with each node's IsMultiSelected
 * flag by SetNodeMultiSelected and ClearMultiSelection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views
{
    public partial class ConversionLibraryWindow : Window
    {
        #region Open / Rename / Pin / Remove saved libraries

        /// <summary>
        /// A missing folder only shows a notice and leaves the current library and sidebar as they
        /// are. Otherwise the welcome view is hidden first, and the sidebar switches to Folder mode
        /// only after the load has been awaited.
        /// </summary>
        private async Task OpenSavedLibraryAsync(SavedLibraryEntry entry)
        {
            if (!Directory.Exists(entry.FolderPath))
            {
                LibraryMessageDialog.ShowInfo(
                    this,
                    LibraryStrings.Libraries_OpenTitle,
                    LibraryStrings.Libraries_FolderMissing);
                return;
            }

            HideWelcomeBack();
            await LoadLibraryAsync(entry.FolderPath);
            SetLeftSidebarMode(LeftSidebarMode.Folder);
        }

        private void SavedLibraryRename_Click(object sender, RoutedEventArgs e)
        {
            // Acts on the list's selected row rather than on the sender; with no selection nothing
            // happens.
            if (SavedLibrariesList.SelectedItem is not SavedLibraryRow row) return;
            if (!TryPromptText(
                    LibraryStrings.Libraries_RenameTitle,
                    LibraryStrings.Libraries_RenamePrompt,
                    row.Entry.DisplayName,
                    out var name))
                return;
            // Cancelling the prompt or entering a blank name changes nothing, so the stored name
            // is never blanked.
            if (string.IsNullOrWhiteSpace(name)) return;
            // The panel is refreshed whether or not the store call succeeds, so it always shows
            // what the store now holds.
            LibrarySavedLibraryStore.TryRename(row.Entry.Id, name);
            RefreshLibrariesPanel();
        }

        private void SavedLibraryPin_Click(object sender, RoutedEventArgs e)
        {
            if (SavedLibrariesList.SelectedItem is not SavedLibraryRow row) return;
            // Pinning is a toggle that writes the negation of the entry's current flag.
            LibrarySavedLibraryStore.TrySetPinned(row.Entry.Id, !row.Entry.IsPinned);
            RefreshLibrariesPanel();
        }

        private void SavedLibraryRemove_Click(object sender, RoutedEventArgs e)
        {
            if (SavedLibrariesList.SelectedItem is not SavedLibraryRow row) return;
            // The entry is removed only after a confirmation that names it.
            if (!LibraryMessageDialog.Confirm(
                    this,
                    LibraryStrings.Libraries_RemoveTitle,
                    LibraryStrings.Format(LibraryStrings.Libraries_RemoveConfirm, row.Entry.DisplayName)))
                return;
            LibrarySavedLibraryStore.TryRemove(row.Entry.Id);
            RefreshLibrariesPanel();
        }

        #endregion

        private void HistoryFilterCurrent_Changed(object sender, RoutedEventArgs e)
        {
            // Comparing with true treats both a missing checkbox and an indeterminate (null) state
            // as unchecked.
            _historyFilterCurrentOnly = HistoryFilterCurrentCheck?.IsChecked == true;
            RefreshLibrariesPanel();
        }

        #region Saved searches

        private void RefreshSavedSearchesList()
        {
            if (SavedSearchesList == null) return;
            // Saved searches are stored per library root, so with no library open the list is
            // cleared and hidden.
            if (string.IsNullOrWhiteSpace(_libraryRoot))
            {
                SavedSearchesList.ItemsSource = null;
                SavedSearchesList.Visibility = Visibility.Collapsed;
                return;
            }

            var store = LibrarySavedSearchStore.LoadForLibrary(_libraryRoot);
            // Most recently used searches come first; the list is hidden when it has no rows.
            var rows = store.Searches
                .OrderByDescending(s => s.LastUsedUtc)
                .Select(s => new SavedSearchRow { Entry = s })
                .ToList();
            SavedSearchesList.ItemsSource = rows;
            SavedSearchesList.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SaveSearch_Click(object sender, RoutedEventArgs e)
        {
            // Stops before any other check when BlockLockedPlusRail returns true.
            if (BlockLockedPlusRail()) return;
            if (string.IsNullOrWhiteSpace(_libraryRoot))
            {
                LibraryMessageDialog.ShowInfo(
                    this,
                    LibraryStrings.Search_SaveTitle,
                    LibraryStrings.Search_SaveNeedsLibrary);
                return;
            }

            var query = SearchBox.Text?.Trim() ?? "";
            var tags = CollectActiveTagNamesForSave();
            var refine = CollectSearchRefine(query);
            // A save needs at least one criterion: search text, a tag, or a structured refine
            // filter.
            if (string.IsNullOrWhiteSpace(query) && tags.Count == 0 && !refine.HasStructuredFilters)
            {
                LibraryMessageDialog.ShowInfo(
                    this,
                    LibraryStrings.Search_SaveTitle,
                    LibraryStrings.Search_SaveNeedsCriteria);
                return;
            }

            // The suggested name is the query if present, else the tags joined by ", ", else the
            // non-blank extension and path prefix joined by a space; for example no query, no
            // tags, extension ".pdf" and prefix "docs/" give ".pdf docs/".
            var defaultName = !string.IsNullOrWhiteSpace(query)
                ? query
                : tags.Count > 0
                    ? string.Join(", ", tags)
                    : string.Join(" ",
                        new[] { refine.Extension, refine.RelativePathPrefix }
                            .Where(s => !string.IsNullOrWhiteSpace(s)));
            if (!TryPromptText(LibraryStrings.Search_SaveTitle, LibraryStrings.Search_SaveNamePrompt, defaultName,
                    out var name))
                return;
            if (string.IsNullOrWhiteSpace(name)) return;

            // The name is stored as entered, while the status line below shows it trimmed.
            LibrarySavedSearchStore.Add(_libraryRoot, name, query, tags, refine.Extension, refine.RelativePathPrefix,
                refine.MatchMode, refine.TitleOnly);
            RefreshSavedSearchesList();
            SearchStatusText.Text = LibraryStrings.Format(LibraryStrings.Search_StatusSaved, name.Trim());
        }

        private IReadOnlyList<string> CollectActiveTagNamesForSave()
        {
            var list = new List<string>();
            // A selected nav tag takes precedence over _activeTag, so at most one tag is
            // collected; the list is empty when neither is set.
            var selected = NavTagsList?.SelectedItem as TagEntry;
            if (selected != null && !string.IsNullOrWhiteSpace(selected.Tag))
                list.Add(selected.Tag);
            else if (!string.IsNullOrWhiteSpace(_activeTag))
                list.Add(_activeTag);
            return list;
        }

        private void SavedSearchesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double clicks that start inside a button on the row are ignored, so pressing a row
            // button does not also apply the search.
            if (e.OriginalSource is DependencyObject source && FindVisualParent<Button>(source) != null)
                return; // 用户点了行右侧按钮
            ApplySelectedSavedSearch();
        }

        private void SavedSearchesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 单击还原已改为「仅在双击 / 按钮时执行」，避免误触。
        }

        private void SavedSearchApply_Click(object sender, RoutedEventArgs e)
        {
            ApplySelectedSavedSearch();
        }

        private void ApplySelectedSavedSearch()
        {
            // Needs both a selected row and an open library.
            if (SavedSearchesList?.SelectedItem is not SavedSearchRow row || string.IsNullOrWhiteSpace(_libraryRoot))
                return;

            // Restores the text and refine fields, but only the first saved tag is reselected even
            // when several were stored.
            SearchBox.Text = row.Entry.Query ?? "";
            ApplySearchRefine(row.Entry);
            if (row.Entry.TagNames.Count > 0)
                TrySelectNavTag(row.Entry.TagNames[0]);
            // Usage is recorded in the store and the session before the libraries panel is
            // refreshed, so the refresh can show this run.
            LibrarySavedSearchStore.TryTouchLastUsed(_libraryRoot, row.Entry.Id);
            LibraryLibrarySession.RememberSavedSearchRun(_libraryRoot, row.Entry.Name, _currentSavedLibraryId);
            RefreshLibrariesPanel();

            // A search runs only when text, extension or path prefix is present; a tag-only entry
            // switches the sidebar to Nav, and match mode or title-only on its own restores the
            // fields without running anything.
            if (!string.IsNullOrWhiteSpace(row.Entry.Query)
                || !string.IsNullOrWhiteSpace(row.Entry.Extension)
                || !string.IsNullOrWhiteSpace(row.Entry.PathPrefix))
            {
                RunSearch();
            }
            else if (row.Entry.TagNames.Count > 0)
            {
                SetLeftSidebarMode(LeftSidebarMode.Nav);
            }

            SearchStatusText.Text = LibraryStrings.Format(LibraryStrings.Search_StatusApplied, row.Entry.Name);
        }

        private void TrySelectNavTag(string tagName)
        {
            if (_tagIndex == null || string.IsNullOrWhiteSpace(tagName))
                return;
            // The nav tag list is rebuilt before the lookup so the match is made against current
            // tags.
            RefreshNavTags();
            if (NavTagsList.ItemsSource is IEnumerable<TagEntry> tags)
            {
                var match = tags.FirstOrDefault(t => string.Equals(t.Tag, tagName, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    NavTagsList.SelectedItem = match;
                    return;
                }
            }

            // When no list item matches, the tag is kept in _activeTag, which
            // CollectActiveTagNamesForSave falls back to.
            _activeTag = tagName;
        }

        private void SavedSearchRename_Click(object sender, RoutedEventArgs e)
        {
            if (SavedSearchesList?.SelectedItem is not SavedSearchRow row || string.IsNullOrWhiteSpace(_libraryRoot))
                return;
            if (!TryPromptText(
                    LibraryStrings.Search_RenameSavedTitle,
                    LibraryStrings.Search_SaveNamePrompt,
                    row.Entry.Name,
                    out var name))
                return;
            if (string.IsNullOrWhiteSpace(name)) return;
            LibrarySavedSearchStore.TryRename(_libraryRoot, row.Entry.Id, name);
            RefreshSavedSearchesList();
        }

        private void SavedSearchDelete_Click(object sender, RoutedEventArgs e)
        {
            // The library-root check is left to DeleteSavedSearch.
            if (SavedSearchesList?.SelectedItem is not SavedSearchRow row)
                return;
            DeleteSavedSearch(row);
        }

        private void SavedSearchHoverDelete_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;
            // The press is marked handled for every click count, including double clicks, so it
            // never reaches the list as a selection change or a double-click apply; only the first
            // click of a sequence deletes.
            e.Handled = true;
            if (e.ClickCount != 1)
                return;
            // The row comes from the button's DataContext, so the hovered row is deleted even when
            // it is not the selected one.
            if (sender is FrameworkElement { DataContext: SavedSearchRow row })
                DeleteSavedSearch(row);
        }

        private void DeleteSavedSearch(SavedSearchRow row)
        {
            if (string.IsNullOrWhiteSpace(_libraryRoot))
                return;
            // Deletion happens only after a confirmation that names the search.
            if (!LibraryMessageDialog.Confirm(
                    this,
                    LibraryStrings.Search_DeleteSaved,
                    LibraryStrings.Format(LibraryStrings.Search_DeleteSavedConfirm, row.Entry.Name)))
                return;
            LibrarySavedSearchStore.TryRemove(_libraryRoot, row.Entry.Id);
            RefreshSavedSearchesList();
        }

        #endregion

        private void MaybeFocusConversionBatch()
        {
            if (_focusOutputPaths.Count == 0 || string.IsNullOrWhiteSpace(_libraryRoot)) return;
            // Case-insensitive set, so output paths that differ only in case count once.
            var rels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in _focusOutputPaths)
            {
                if (string.IsNullOrWhiteSpace(p)) continue;
                try
                {
                    var full = Path.GetFullPath(p);
                    // The root gets a trailing separator so that C:\Lib does not match
                    // C:\Library\x; with root C:\Lib, the output C:\Lib\out\a.txt becomes
                    // "out/a.txt". Paths outside the root, or paths GetFullPath rejects, are
                    // skipped.
                    var root = Path.GetFullPath(_libraryRoot).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                    if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        rels.Add(full[root.Length..].Replace('\\', '/'));
                }
                catch
                {
                }
            }

            if (rels.Count == 0) return;
            // The first match in _libraryFiles order is selected, while the status count is the
            // number of distinct outputs under the root, which may include files not in the list.
            var first = _libraryFiles.FirstOrDefault(f => rels.Contains(f.RelativePath.Replace('\\', '/')));
            if (first != null) SelectLibraryFile(first);
            StatusText.Text = LibraryStrings.Format(LibraryStrings.Library_StatusConversionBatch, rels.Count);
        }

        #region Multi-select (Ctrl+click / Shift+click, bulk user tags)

        /// <summary>Intercept Ctrl/Shift clicks on tree rows to multi-select file leaves.</summary>
        private void WireConceptTreeMultiSelect()
        {
            // Passing true registers the handler for events already marked handled, so tree items
            // cannot hide clicks from it.
            ConceptTree.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler(ConceptTree_PreviewMouseLeftButtonDownForMultiSelect), true);
        }

        private void ConceptTree_PreviewMouseLeftButtonDownForMultiSelect(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // Walks up from the clicked element to its TreeViewItem; clicks outside an item or on
            // a non-ConceptTreeNode item are ignored.
            var item = FindVisualParent<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (item?.DataContext is not ConceptTreeNode node) return;

            var shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            // The event is left unhandled, so a plain click still does the tree's normal
            // selection.
            if (!shift && !ctrl)
            {
                // 普通点击：清空多选
                if (_multiSelectedNodes.Count > 0) ClearMultiSelection(updateBar: true);
                return;
            }

            // Marking the event handled keeps the TreeView from changing its selection;
            // _suppressTreeOpen stops the selected-file logic from opening the clicked file during
            // this click.
            e.Handled = true;
            _suppressTreeOpen = true;
            item.Focus();

            // Shift wins when both Shift and Ctrl are held.
            if (shift) ApplyShiftMultiSelect(node);
            else ToggleMultiSelect(node);

            UpdateMultiSelectBar();
            // 点击释放后（MouseUp）抑制才解除，避免 mouse-up 时 SelectedItem 又被选中文件
            Dispatcher.BeginInvoke(new Func<bool>(() => _suppressTreeOpen = false), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>Ctrl+click: toggle; a folder toggles all of its file descendants.</summary>
        private void ToggleMultiSelect(ConceptTreeNode node)
        {
            // For a file node the list includes the node itself; for a folder it holds every file
            // below it in depth-first order.
            var files = new List<ConceptTreeNode>();
            CollectFileNodes(node, files);
            if (files.Count == 0) return;
            // If every collected file is already selected they are all deselected, otherwise all
            // are selected; a folder with 3 files of which 2 are selected ends with all 3
            // selected.
            var allSelected = files.All(f => f.IsMultiSelected);
            foreach (var f in files) SetNodeMultiSelected(f, !allSelected);
            // The anchor is set even when the toggle deselects.
            _multiSelectAnchor = files[0]; // anchor = leftmost file (works for Shift range)
        }

        /// <summary>Shift+click: continuously multi-select the flattened visible range between anchor and target.</summary>
        private void ApplyShiftMultiSelect(ConceptTreeNode target)
        {
            // The flat list walks every node's Children with no check on whether a node is
            // expanded.
            var flat = FlattenVisibleFileNodes();
            var targetFiles = new List<ConceptTreeNode>();
            CollectFileNodes(target, targetFiles);
            if (targetFiles.Count == 0 || flat.Count == 0) return;

            // With no anchor the range starts at the target itself. For a folder target, only its
            // first file serves as the range end.
            var anchor = _multiSelectAnchor ?? targetFiles[0];
            var ai = flat.IndexOf(anchor);
            var ti = flat.IndexOf(targetFiles[0]);
            // An anchor that is no longer in the tree, for example after the tree is rebuilt,
            // falls back to a Ctrl-style toggle.
            if (ai < 0 || ti < 0) { ToggleMultiSelect(target); return; }
            var lo = ai <= ti ? ai : ti;
            var hi = ai <= ti ? ti : ai;

            ClearMultiSelection(updateBar: false);
            // The previous selection is replaced, not extended: anchor at index 2 and target at
            // index 5 select exactly indexes 2 to 5, in either click direction.
            for (var i = lo; i <= hi; i++) SetNodeMultiSelected(flat[i], true);
            // The anchor stays put, so repeated Shift clicks all pivot from the same file.
            _multiSelectAnchor = anchor;
        }

        /// <summary>Depth-first flatten of the tree's file leaves.</summary>
        private List<ConceptTreeNode> FlattenVisibleFileNodes()
        {
            var list = new List<ConceptTreeNode>();
            if (ConceptTree.ItemsSource is not IEnumerable<ConceptTreeNode> roots) return list;
            foreach (var root in roots) CollectFileNodes(root, list);
            return list;
        }

        private static void CollectFileNodes(ConceptTreeNode node, List<ConceptTreeNode> into)
        {
            // Pre-order: a node with a LibraryFile is added before its descendants, which are
            // still visited.
            if (node.LibraryFile != null) into.Add(node);
            foreach (var c in node.Children) CollectFileNodes(c, into);
        }

        private void SetNodeMultiSelected(ConceptTreeNode node, bool selected)
        {
            // The collection changes only when the flag actually flips, keeping it in step with
            // the node flags.
            if (node.IsMultiSelected == selected) return;
            node.IsMultiSelected = selected;
            if (selected) _multiSelectedNodes.Add(node);
            else _multiSelectedNodes.Remove(node);
        }

        private void ClearMultiSelection(bool updateBar)
        {
            // Every tracked node's flag is cleared before the collection is emptied and the anchor
            // dropped.
            foreach (var n in _multiSelectedNodes.ToList()) n.IsMultiSelected = false;
            _multiSelectedNodes.Clear();
            _multiSelectAnchor = null;
            // Callers that refill the selection immediately pass false and update the bar
            // themselves afterwards.
            if (updateBar) UpdateMultiSelectBar();
        }

        private void UpdateMultiSelectBar()
        {
            if (MultiSelectBar == null || MultiSelectStatus == null) return;
            // Only file nodes are counted; at zero the bar is hidden, and one file uses its own
            // singular message.
            var fileCount = _multiSelectedNodes.Count(n => n.LibraryFile != null);
            if (fileCount == 0)
            {
                MultiSelectBar.Visibility = Visibility.Collapsed;
                MultiSelectStatus.Text = LibraryStrings.Multi_NoneSelected;
                return;
            }
            MultiSelectBar.Visibility = Visibility.Visible;
            MultiSelectStatus.Text = fileCount == 1
                ? LibraryStrings.Multi_OneSelected
                : LibraryStrings.Format(LibraryStrings.Multi_ManySelected, fileCount);
        }

        private void MultiSelectTag_Click(object sender, RoutedEventArgs e)
        {
            PromptBulkTagSelectedFiles();
        }

        private void MultiSelectUntag_Click(object sender, RoutedEventArgs e)
        {
            PromptBulkUntagSelectedFiles();
        }

        private void MultiSelectClear_Click(object sender, RoutedEventArgs e)
        {
            ClearMultiSelection(updateBar: true);
        }

        private void PromptBulkTagSelectedFiles()
        {
            var rels = CollectRelativePathsFromTreeSelection();
            // Nothing happens when the tree selection yields no paths.
            if (rels.Count == 0) return;
            // Cancelling or entering a blank tag aborts; the tag is trimmed before it is applied.
            if (!TryPromptText(
                    LibraryStrings.Multi_TagDialogTitle,
                    LibraryStrings.Multi_TagDialogPrompt,
                    "",
                    out var raw) || string.IsNullOrWhiteSpace(raw)) return;
            BulkApplyUserTag(raw.Trim(), rels);
        }

        private void PromptBulkUntagSelectedFiles()
        {
            var rels = CollectRelativePathsFromTreeSelection();
            if (rels.Count == 0) return;

            // The existing tags on the chosen files decide the flow: exactly one is removed
            // without asking, several are offered as a choice, and none falls back to typing a tag
            // name.
            var union = CollectUserTagsOnPaths(rels);
            if (union.Count == 1)
            {
                BulkRemoveUserTag(union[0], rels);
                return;
            }
            if (union.Count > 1)
            {
                if (!TryPromptChoice(
                        LibraryStrings.Multi_UntagDialogTitle,
                        LibraryStrings.Multi_UntagChoosePrompt,
                        union,
                        out var picked) || string.IsNullOrWhiteSpace(picked)) return;
                BulkRemoveUserTag(picked.Trim(), rels);
                return;
            }

            if (!TryPromptText(
                    LibraryStrings.Multi_UntagDialogTitle,
                    LibraryStrings.Multi_UntagTypePrompt,
                    "",
                    out var typed) || string.IsNullOrWhiteSpace(typed)) return;
            BulkRemoveUserTag(typed.Trim(), rels);
        }

        private IReadOnlyList<string> CollectUserTagsOnPaths(IReadOnlyList<string> relativePaths)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in relativePaths)
            {
                if (string.IsNullOrWhiteSpace(p)) continue;
                foreach (var t in _userTags.GetTags(p))
                    set.Add(t);
            }
            // Tags are deduplicated and sorted case-insensitively, so "Draft" and "draft" appear
            // once, in whichever form was added first.
            return set.OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private void BulkRemoveUserTag(string tag, IReadOnlyList<string> relativePaths)
        {
            if (relativePaths.Count == 0) return;
            // The count comes from the user tag store; after that the index is updated for each
            // path and merged, the properties pane of the single selected file and the nav tags
            // are refreshed, and the status shows a separate message when n is zero.
            var n = _userTags.RemoveTagFromMany(relativePaths, tag);
            foreach (var rel in relativePaths)
                RemoveUserTagFromIndex(rel, tag);
            MergeUserTagsIntoIndex();
            UpdatePropertiesPane(_selectedLibraryFile);
            RefreshNavTags();
            StatusText.Text = n > 0
                ? LibraryStrings.Format(LibraryStrings.Multi_StatusRemoved, tag, n)
                : LibraryStrings.Format(LibraryStrings.Multi_StatusNoneHadTag, tag);
        }

        private IReadOnlyList<string> CollectMultiSelectedRelativePaths()
        {
            // Returns an empty array when nothing is multi-selected; otherwise the paths of file
            // nodes only, deduplicated case-insensitively.
            if (_multiSelectedNodes.Count == 0) return Array.Empty<string>();
            return _multiSelectedNodes
                .Where(n => n.LibraryFile != null)
                .Select(n => n.LibraryFile.RelativePath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        #endregion
    }
}
