/*
 * Restores saved document tabs and drives the properties pane and the tag menus of the library
 * window. The properties pane merges tags from the tag index, from per-file user tags and from
 * image metadata, then drops tags hidden on the file. Tag actions such as remove, hide, rename,
 * delete-everywhere and bulk apply change the user tag store (_userTags) first. They then patch
 * the in-memory _tagIndex, call MergeUserTagsIntoIndex, and refresh the properties pane and the
 * tag navigation list. These methods share state through _selectedLibraryFile and through the
 * _suppressTabPersistence and _suppressTreeOpen flags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfTextBox = System.Windows.Controls.TextBox;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views;

public partial class ConversionLibraryWindow : Window
{
    /// <summary>
    /// Returns false when there is no library root or none of the saved paths resolve to a library
    /// file. Duplicates are matched by absolute path, ignoring case. The active tab is the file
    /// whose relative path matches the saved active path, or else the last restored file. For
    /// example, saved [a, b, A, missing] with an unknown active path restores [a, b] and activates
    /// b.
    /// </summary>
    private bool TryRestoreOpenTabs()
    {
        if (string.IsNullOrWhiteSpace(_libraryRoot))
            return false;

        var saved = LibraryOpenTabsStore.TryLoad(_libraryRoot);
        var restoredFiles = new List<LibraryIndexDocument>();
        foreach (var path in saved.Paths)
        {
            var file = FindLibraryFile(path);
            if (file == null || restoredFiles.Any(existing =>
                    string.Equals(existing.AbsolutePath, file.AbsolutePath, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            restoredFiles.Add(file);
        }

        if (restoredFiles.Count == 0)
            return false;

        var activeFile = restoredFiles.FirstOrDefault(file =>
                             string.Equals(file.RelativePath, saved.ActiveRelativePath, StringComparison.OrdinalIgnoreCase)) ??
                         restoredFiles[^1];

        // The flag stays set while every tab is built. The single PersistOpenTabs call after both
        // finally blocks then records only the final set of tabs.
        _suppressTabPersistence = true;
        try
        {
            foreach (var file in restoredFiles)
                CreateTab(file);

            // newTab is false because the tab for this file was already created in the loop above.
            OpenOrActivateFile(activeFile, newTab: false);
            // The flag is raised only around the tree selection, and the finally block clears it
            // even if the selection throws.
            _suppressTreeOpen = true;
            try
            {
                SelectTreeNodeByPath(NormalizeId(activeFile.RelativePath));
            }
            finally
            {
                _suppressTreeOpen = false;
            }
        }
        finally
        {
            _suppressTabPersistence = false;
        }

        // Runs after _suppressTabPersistence is cleared, so the restored tabs are written back in
        // their cleaned form, without duplicates or missing files.
        PersistOpenTabs();
        return true;
    }

    /// <summary>
    /// Any exception from disposing the preview WebView is swallowed, so tab cleanup goes on
    /// regardless.
    /// </summary>
    private static void DisposeTabSurface(LibraryDocumentTab tab)
    {
        try
        {
            tab.Surface.PreviewWebView.Dispose();
        }
        catch
        {
        }
    }


    /// <summary>
    /// Does nothing while PropFileName is null. A null file clears every field, empties the tag
    /// list and shows the empty state instead of the details.
    /// </summary>
    private void UpdatePropertiesPane(LibraryIndexDocument? file)
    {
        if (PropFileName == null)
        {
            return;
        }

        if (file == null)
        {
            PropFileName.Text = "";
            PropPath.Text = "";
            PropType.Text = "";
            PropSize.Text = "";
            PropModified.Text = "";
            ApplyPropTags([]);
            SetImagePropertyVisibility(false);
            if (PropEmptyState != null) PropEmptyState.Visibility = Visibility.Visible;
            if (PropDetailsScroll != null) PropDetailsScroll.Visibility = Visibility.Collapsed;
            return;
        }

        if (PropEmptyState != null) PropEmptyState.Visibility = Visibility.Collapsed;
        if (PropDetailsScroll != null) PropDetailsScroll.Visibility = Visibility.Visible;

        PropFileName.Text = file.Title;
        // The relative path is shown with forward slashes whatever separator it is stored with.
        PropPath.Text = file.RelativePath.Replace('\\', '/');
        PropType.Text = LibraryStrings.Format(
            LibraryStrings.Props_FileType,
            FileTypeDisplayName(ExtToType(file.Extension)).ToUpperInvariant());

        // FileInfo can throw on a bad path. Both the missing-file case and the exception case fall
        // back to the "unknown" strings.
        try
        {
            var fi = new FileInfo(file.AbsolutePath);
            PropSize.Text = fi.Exists ? LibraryStrings.Format(LibraryStrings.Props_Size, FormatFileSize(fi.Length)) : LibraryStrings.Props_SizeUnknown;
            PropModified.Text = fi.Exists ? LibraryStrings.Format(LibraryStrings.Props_Modified, fi.LastWriteTime) : LibraryStrings.Props_ModifiedUnknown;
        }
        catch
        {
            PropSize.Text = LibraryStrings.Props_SizeUnknown;
            PropModified.Text = LibraryStrings.Props_ModifiedUnknown;
        }

        // Case-insensitive set, so "Cat" from the index and "cat" from user tags collapse to one
        // chip, spelled as it was first added.
        var tagNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (_tagIndex != null && _tagIndex.FilesById.TryGetValue(NormalizeId(file.RelativePath), out var fileTags))
        {
            foreach (var t in fileTags.Tags) tagNames.Add(t);
        }

        foreach (var t in _userTags.GetTags(file.RelativePath))
            tagNames.Add(t);

        LibraryImageMetadataResult? imageMeta = null;
        if (LibraryImageMetadata.IsImage(file.Extension))
        {
            imageMeta = LibraryImageMetadata.TryRead(file.AbsolutePath);
            if (imageMeta != null)
            {
                foreach (var t in imageMeta.Tags)
                    tagNames.Add(t);
            }

            // Opening an image file forces the right sidebar open, so the image properties are
            // visible.
            if (ToggleRightSidebarButton.IsChecked != true)
                ToggleRightSidebarButton.IsChecked = true;
        }

        // Suppressed tags are removed after all three sources are merged, so hiding a tag works
        // whatever source it came from.
        foreach (var hidden in _userTags.GetSuppressedTags(file.RelativePath))
            tagNames.Remove(hidden);

        ApplyImageProperties(file.AbsolutePath, file.Extension, imageMeta);

        // Chips are sorted ignoring case. A chip counts as a user tag if it is on this file or is
        // a known user tag anywhere in the library, which decides its context menu.
        var chipItems = tagNames
            .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
            .Select(t => new PropTagChipItem
            {
                Tag = t,
                IsUserTag = _userTags.IsUserTag(file.RelativePath, t) || _userTags.IsKnownUserTag(t)
            })
            .ToList();
        ApplyPropTags(chipItems);
        // Deferred to Loaded priority so the width constraint runs after the new chips have been
        // laid out.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, ConstrainPropertiesPanelWidth);
    }

    private void ApplyPropTags(IReadOnlyList<PropTagChipItem> tags)
    {
        if (PropTagsList != null)
            PropTagsList.ItemsSource = tags;
        if (PropTagsCount != null)
            PropTagsCount.Text = tags.Count > 0 ? tags.Count.ToString("N0") : "";
        if (PropTagsEmpty != null)
            PropTagsEmpty.Visibility = tags.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (PropTagsList != null)
            PropTagsList.Visibility = tags.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PropTagChip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Clicks that start on a chip's inner button (its remove button) are ignored here, so
        // removing a tag does not also open the tag's document list.
        if (e.OriginalSource is Button)
            return;
        if (sender is not FrameworkElement fe || fe.DataContext is not PropTagChipItem item || string.IsNullOrWhiteSpace(item.Tag))
            return;
        ShowTagDocuments(item.Tag);
        e.Handled = true;
    }

    private void PropTagRemove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not PropTagChipItem item || _selectedLibraryFile == null)
            return;

        e.Handled = true;
        RemoveTagFromCurrentDocument(item.Tag);
    }

    /// <summary>
    /// Builds the chip's context menu on each right-click. For a user tag the first item removes
    /// the tag from the document. For any other tag it hides the tag on this document. Rename and
    /// delete-from-library appear only for user tags.
    /// </summary>
    private void PropTagChip_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not PropTagChipItem chip || string.IsNullOrWhiteSpace(chip.Tag))
            return;

        var tag = chip.Tag;
        var menu = new ContextMenu { Style = TryFindResource("ModernContextMenu") as Style };
        var removeLabel = chip.IsUserTag ? LibraryStrings.Tags_MenuRemoveFromDoc : LibraryStrings.Tags_MenuHideOnDoc;
        var remove = new MenuItem { Header = removeLabel, Style = TryFindResource("ModernMenuItem") as Style };
        remove.Click += (_, _) => RemoveTagFromCurrentDocument(tag);
        menu.Items.Add(remove);
        if (chip.IsUserTag || _userTags.IsKnownUserTag(tag))
        {
            var rename = new MenuItem { Header = LibraryStrings.Tags_MenuRename, Style = TryFindResource("ModernMenuItem") as Style };
            rename.Click += (_, _) => RenameUserTag(tag);
            menu.Items.Add(rename);
            var delete = new MenuItem { Header = LibraryStrings.Tags_MenuDeleteFromLibrary, Style = TryFindResource("ModernMenuItem") as Style };
            delete.Click += (_, _) => DeleteUserTagEverywhere(tag);
            menu.Items.Add(delete);
        }

        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// A user tag on this file is removed from the store, and the index is patched only if that
    /// removal reported success. Any other tag comes from the index or image metadata, so it is
    /// suppressed for this file instead. The pane is then rebuilt so the hide takes effect.
    /// </summary>
    private void RemoveTagFromCurrentDocument(string tag)
    {
        if (_selectedLibraryFile == null)
            return;

        var file = _selectedLibraryFile;
        if (_userTags.IsUserTag(file.RelativePath, tag))
        {
            if (_userTags.RemoveTag(file.RelativePath, tag))
                RemoveUserTagFromIndex(file.RelativePath, tag);
        }
        else
        {
            _userTags.SuppressTagOnFile(file.RelativePath, tag);
        }

        UpdatePropertiesPane(file);
        RefreshNavTags();
        StatusText.Text = LibraryStrings.Format(LibraryStrings.Tags_StatusRemoved, tag);
    }

    /// <summary>
    /// Needs a known user tag and the user's confirmation. Then the tag is dropped from the store
    /// and from every file entry and the name map of the index. MergeUserTagsIntoIndex re-adds the
    /// user tags that remain, and the tag file view is reset.
    /// </summary>
    private void DeleteUserTagEverywhere(string tag)
    {
        if (!_userTags.IsKnownUserTag(tag))
            return;

        if (!LibraryMessageDialog.Confirm(
                this,
                LibraryStrings.Tags_DeleteTitle,
                LibraryStrings.Format(LibraryStrings.Tags_DeleteConfirm, tag)))
        {
            return;
        }

        var removed = _userTags.DeleteTagEverywhere(tag);
        if (_tagIndex != null)
        {
            _tagIndex.TagsByName.Remove(tag);
            foreach (var file in _tagIndex.FilesById.Values)
                file.Tags.RemoveAll(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));
        }

        MergeUserTagsIntoIndex();
        UpdatePropertiesPane(_selectedLibraryFile);
        RefreshNavTags();
        ShowTagFiles(null);
        StatusText.Text = removed > 0
            ? LibraryStrings.Format(LibraryStrings.Tags_StatusDeletedCount, tag, removed)
            : LibraryStrings.Format(LibraryStrings.Tags_StatusDeleted, tag);
    }

    /// <summary>
    /// The tag comes from the element under the cursor, or else from the list's selected item. The
    /// menu opens only for known user tags.
    /// </summary>
    private void NavTagsList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var tag = (e.OriginalSource as FrameworkElement)?.DataContext as TagEntry
                  ?? NavTagsList.SelectedItem as TagEntry;
        if (tag == null || !_userTags.IsKnownUserTag(tag.Tag))
            return;

        var menu = new ContextMenu { Style = TryFindResource("ModernContextMenu") as Style };
        var rename = new MenuItem { Header = LibraryStrings.Tags_MenuRename, Style = TryFindResource("ModernMenuItem") as Style };
        rename.Click += (_, _) => RenameUserTag(tag.Tag);
        menu.Items.Add(rename);
        var bulk = new MenuItem { Header = LibraryStrings.Tags_MenuApplyToOpenDoc, Style = TryFindResource("ModernMenuItem") as Style, IsEnabled = _selectedLibraryFile != null };
        // The selection is checked again on click because it can change while the menu is open.
        bulk.Click += (_, _) =>
        {
            if (_selectedLibraryFile == null)
                return;
            if (_userTags.AddTag(_selectedLibraryFile.RelativePath, tag.Tag))
            {
                MergeUserTagsIntoIndex();
                UpdatePropertiesPane(_selectedLibraryFile);
                RefreshNavTags();
                StatusText.Text = LibraryStrings.Format(LibraryStrings.Tags_StatusTagged, _selectedLibraryFile.Title, tag.Tag);
            }
        };
        menu.Items.Add(bulk);

        // Targets are collected when the menu opens. Changing the tree selection afterwards does
        // not change what the menu item applies to.
        var targets = CollectRelativePathsFromTreeSelection();
        var applyTree = new MenuItem
        {
            Header = targets.Count <= 1 ? LibraryStrings.Tags_MenuApplyToSelectedOne : LibraryStrings.Format(LibraryStrings.Tags_MenuApplyToSelectedMany, targets.Count),
            Style = TryFindResource("ModernMenuItem") as Style,
            IsEnabled = targets.Count > 0
        };
        applyTree.Click += (_, _) => BulkApplyUserTag(tag.Tag, targets);
        menu.Items.Add(applyTree);

        menu.Items.Add(new Separator());
        var delete = new MenuItem { Header = LibraryStrings.Tags_MenuDeleteFromLibrary, Style = TryFindResource("ModernMenuItem") as Style };
        delete.Click += (_, _) => DeleteUserTagEverywhere(tag.Tag);
        menu.Items.Add(delete);

        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Cancelling or entering blank text does nothing. When the store reports zero renamed entries,
    /// only a status message is shown.
    /// </summary>
    private void RenameUserTag(string oldTag)
    {
        if (!TryPromptText(LibraryStrings.Tags_RenameTitle, LibraryStrings.Tags_RenamePrompt, oldTag, out var newTag) || string.IsNullOrWhiteSpace(newTag))
            return;

        var affected = _userTags.RenameTag(oldTag, newTag);
        if (affected == 0)
        {
            StatusText.Text = LibraryStrings.Tags_StatusNotRenamed;
            return;
        }

        // The index entry is re-keyed under the trimmed new name and keeps its score and counts.
        // Every file's tag list is rewritten in place so it matches.
        if (_tagIndex != null && _tagIndex.TagsByName.TryGetValue(oldTag, out var oldEntry))
        {
            _tagIndex.TagsByName.Remove(oldTag);
            var renamed = new TagEntry { Tag = newTag.Trim(), Score = oldEntry.Score, DocCount = oldEntry.DocCount, Occurrences = oldEntry.Occurrences };
            _tagIndex.TagsByName[renamed.Tag] = renamed;
            foreach (var file in _tagIndex.FilesById.Values)
            {
                for (var i = 0; i < file.Tags.Count; i++)
                {
                    if (string.Equals(file.Tags[i], oldTag, StringComparison.OrdinalIgnoreCase))
                        file.Tags[i] = renamed.Tag;
                }
            }
        }

        MergeUserTagsIntoIndex();
        UpdatePropertiesPane(_selectedLibraryFile);
        RefreshNavTags();
        StatusText.Text = LibraryStrings.Format(LibraryStrings.Tags_StatusRenamed, newTag.Trim(), affected);
    }

    /// <summary>
    /// An empty path list returns early. Otherwise the status shows how many files gained the tag,
    /// or says that all of them already had it.
    /// </summary>
    private void BulkApplyUserTag(string tag, IReadOnlyList<string> relativePaths)
    {
        if (relativePaths.Count == 0)
            return;

        var added = _userTags.ApplyTagToMany(relativePaths, tag);
        MergeUserTagsIntoIndex();
        UpdatePropertiesPane(_selectedLibraryFile);
        RefreshNavTags();
        StatusText.Text = added > 0
            ? LibraryStrings.Format(LibraryStrings.Tags_StatusApplied, tag, added)
            : LibraryStrings.Format(LibraryStrings.Tags_StatusAllHadTag, tag);
    }

    /// <summary>
    /// Order of precedence: multi-selected tree items, then every file under the selected tree
    /// node, then the open document, and an empty list when none apply.
    /// </summary>
    private IReadOnlyList<string> CollectRelativePathsFromTreeSelection()
    {
        var multi = CollectMultiSelectedRelativePaths();
        if (multi.Count > 0)
            return multi;

        if (ConceptTree?.SelectedItem is ConceptTreeNode node)
        {
            var paths = new List<string>();
            CollectFilePaths(node, paths);
            return paths;
        }

        return _selectedLibraryFile != null ? [_selectedLibraryFile.RelativePath] : [];
    }

    /// <summary>
    /// Depth-first walk. Each node adds its own file before the files of its children, so paths
    /// come out in tree order.
    /// </summary>
    private static void CollectFilePaths(ConceptTreeNode node, List<string> into)
    {
        if (node.LibraryFile != null)
            into.Add(node.LibraryFile.RelativePath);
        foreach (var child in node.Children)
            CollectFilePaths(child, into);
    }
}
