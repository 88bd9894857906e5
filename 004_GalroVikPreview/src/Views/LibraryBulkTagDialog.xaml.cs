/*
 * Backs a WPF dialog for adding, removing, renaming and hiding tags across many library files at
 * once. The filter checkboxes narrow the full file list into the visible list. Every tag action
 * targets the selected rows, or all visible rows when nothing is selected. Each change goes to the
 * user tag store and then rebuilds the tag list, which counts how many target files carry each
 * user or auto tag. TagsChanged tells the caller afterwards whether anything was modified.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views;

/// <summary>One row in the file list (checkbox selects files to tag).</summary>
internal sealed class BulkTagFileItem : INotifyPropertyChanged
{
    public required string RelativePath { get; init; }
    public required string AbsolutePath { get; init; }
    public required string Title { get; init; }
    public required string Extension { get; init; }
    public bool HasGps { get; init; }
    public string? PlaceTag { get; init; }
    public string? PlaceName { get; set; }
    public bool HasUserTags { get; set; }
    public bool HasAnyTags { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises a change notification naming Title, so bindings on that property re-read the row.
    /// </summary>
    public void Notify() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
}

/// <summary>One row in the tag list (applies to every selected file, or every visible file when none is selected).</summary>
internal sealed class BulkTagListItem
{
    public required string Tag { get; init; }
    public required bool IsUserTag { get; init; }
    public int FileCount { get; init; }
    public int SelectionCount { get; init; }

    public string DisplayText => FormatDisplayText(Tag, IsUserTag, FileCount, SelectionCount);

    /// <summary>
    /// The count suffix appears only when more than one file is targeted. For example, ("beach",
    /// auto, 3, 5) gives "beach  · auto  (3)", while a single target gives just "beach  · auto".
    /// </summary>
    internal static string FormatDisplayText(string tag, bool isUserTag, int fileCount, int selectionCount)
    {
        var prefix = isUserTag ? tag : $"{tag}  · auto";
        return selectionCount > 1 ? $"{prefix}  ({fileCount})" : prefix;
    }
}

/// <summary>
/// Click files + filters to decide WHICH photos; then tag list applies to every selected file, or every visible file when none is selected.
/// </summary>
public partial class LibraryBulkTagDialog : Window
{
    private readonly LibraryUserTagStore _userTags;
    private readonly LibraryPlaceNameStore _placeNames;
    /// <summary>
    /// Maps a file's relative path to its automatically derived tags; RefreshTagList calls it once
    /// per target file.
    /// </summary>
    private readonly Func<string, IReadOnlyList<string>> _getAutoTags;
    private readonly Action<IReadOnlyList<string>>? _onWriteTagsRequested;
    /// <summary>
    /// _all holds every file passed in and is never filtered; _visible is the filtered, sorted
    /// subset bound to FilesList.
    /// </summary>
    private readonly List<BulkTagFileItem> _all;
    private readonly ObservableCollection<BulkTagFileItem> _visible = new();

    public bool TagsChanged { get; private set; }

    internal LibraryBulkTagDialog(
        Window owner,
        IReadOnlyList<BulkTagFileItem> files,
        LibraryUserTagStore userTags,
        LibraryPlaceNameStore placeNames,
        Func<string, IReadOnlyList<string>> getAutoTags,
        Action<IReadOnlyList<string>>? onWriteTagsRequested = null)
    {
        InitializeComponent();
        Owner = owner;
        _userTags = userTags;
        _placeNames = placeNames;
        _getAutoTags = getAutoTags;
        _onWriteTagsRequested = onWriteTagsRequested;
        // ApplyFilters runs last because it reads the filter checkboxes and fills _visible, and
        // its RefreshTagList call reads the stores, so the fields and ItemsSource must be set
        // first.
        _all = files.ToList();
        CopyTheme(owner);
        FilesList.ItemsSource = _visible;
        ApplyFilters();
    }

    /// <summary>
    /// Selected rows win; otherwise all visible rows.
    /// </summary>
    internal static IReadOnlyList<T> ResolveFilesForTagAction<T>(IReadOnlyList<T> selected, IReadOnlyList<T> visible)
        => selected.Count > 0 ? selected : visible;

    /// <summary>
    /// Every plural word depends on fileCount being exactly 1. For 1 it reads "...photo so they
    /// stay with the file if you copy it? Your original photo stays intact.", and for any other
    /// count, including 0, it uses photos, files, them and stay.
    /// </summary>
    internal static string BuildWriteTagsConfirmMessage(int fileCount)
        => "Save these tags onto the selected photo" + (fileCount == 1 ? "" : "s")
           + " so they stay with the file"
           + (fileCount == 1 ? "" : "s")
           + " if you copy " + (fileCount == 1 ? "it" : "them")
           + "? Your original photo" + (fileCount == 1 ? "" : "s")
           + " stay" + (fileCount == 1 ? "s" : "") + " intact.";

    /// <summary>
    /// N0 formats counts with culture group separators and no decimals, so 1234 shows as "1,234" in
    /// an English culture.
    /// </summary>
    internal static string BuildWriteTagsSuccessStatus(int okCount, int failedCount)
        => failedCount == 0
            ? $"Saved tags for {okCount:N0} file(s)."
            : $"Saved tags for {okCount:N0} file(s); {failedCount:N0} failed.";

    /// <summary>User tags first (alphabetical), then auto tags (alphabetical).</summary>
    internal static IReadOnlyList<BulkTagListItem> BuildTagListItems(
        IReadOnlyList<(string Tag, bool IsUser, int FileCount)> entries,
        int selectionCount)
        => entries
            .OrderBy(e => e.IsUser ? 0 : 1)
            .ThenBy(e => e.Tag, StringComparer.OrdinalIgnoreCase)
            .Select(e => new BulkTagListItem
            {
                Tag = e.Tag,
                IsUserTag = e.IsUser,
                FileCount = e.FileCount,
                SelectionCount = selectionCount,
            })
            .ToList();

    /// <summary>
    /// Copies the listed brushes from the owner's resources into this window's resources so the
    /// dialog matches the owner's theme; a key the owner cannot resolve, or one that is not a
    /// Brush, is left as the dialog's own value.
    /// </summary>
    private void CopyTheme(Window? owner)
    {
        if (owner is null)
        {
            return;
        }

        foreach (var key in new[]
                 {
                     "BackgroundBrush", "CardBrush", "SurfaceBrush", "BorderBrush",
                     "TextPrimaryBrush", "TextSecondaryBrush", "TextMutedBrush",
                     "AccentBrush", "PrimaryBrush",
                 })
        {
            if (owner.TryFindResource(key) is Brush brush)
            {
                Resources[key] = brush;
            }
        }
    }

    /// <summary>
    /// Active filters combine with AND. With none checked, every file in _all is shown.
    /// </summary>
    private void ApplyFilters()
    {
        IEnumerable<BulkTagFileItem> items = _all;
        if (FilterUntagged.IsChecked == true)
        {
            // A file counts as untagged only if its HasAnyTags flag is false and the user tag
            // store also has no tags for its path.
            items = items.Where(f => !f.HasAnyTags && !_userTags.GetTags(f.RelativePath).Any());
        }

        if (FilterHasGps.IsChecked == true)
        {
            items = items.Where(f => f.HasGps);
        }

        if (FilterMissingPlace.IsChecked == true)
        {
            // An explicit PlaceName wins; otherwise the place store's display name for PlaceTag is
            // used, and the file passes when both are empty or blank.
            items = items.Where(f => f.HasGps && string.IsNullOrWhiteSpace(f.PlaceName ?? _placeNames.TryGetDisplayName(f.PlaceTag)));
        }

        _visible.Clear();
        foreach (var file in items.OrderBy(f => f.RelativePath, StringComparer.OrdinalIgnoreCase))
        {
            _visible.Add(file);
        }

        SummaryText.Text = $"{_visible.Count:N0} of {_all.Count:N0} file(s) · select rows then add/remove tags";
        // With no rows selected the tag targets are the visible rows, so the tag list has to be
        // recounted whenever the visible set changes.
        RefreshTagList();
    }

    private IReadOnlyList<BulkTagFileItem> SelectedFiles()
        => FilesList.SelectedItems.Cast<BulkTagFileItem>().ToList();

    private IReadOnlyList<BulkTagFileItem> FilesForTagAction()
        => ResolveFilesForTagAction(SelectedFiles(), _visible.ToList());

    /// <summary>
    /// Counts, for each tag, how many target files carry it. Per-file hash sets ensure a file adds
    /// at most one to a tag's count. Example: file A has user tag "Trip" and auto tag "trip"; file
    /// B has only auto "Trip". The result is user "Trip" (1) and auto "Trip" (1), because A's auto
    /// copy is hidden by its case-insensitive user match.
    /// </summary>
    private void RefreshTagList(string? selectTag = null)
    {
        var files = FilesForTagAction();
        var userCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var autoCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in files)
        {
            var userTags = new HashSet<string>(_userTags.GetTags(file.RelativePath), StringComparer.OrdinalIgnoreCase);
            foreach (var tag in userTags)
            {
                userCounts[tag] = userCounts.TryGetValue(tag, out var n) ? n + 1 : 1;
            }

            var autoVisible = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var tag in _getAutoTags(file.RelativePath))
            {
                // Auto tags hidden on this file, or already present as a user tag, are left out so
                // the same tag is not listed twice.
                if (!_userTags.IsSuppressedOnFile(file.RelativePath, tag) && !userTags.Contains(tag))
                {
                    autoVisible.Add(tag);
                }
            }

            if (!string.IsNullOrWhiteSpace(file.PlaceName))
            {
                // The place name becomes an auto tag through the grid's formatter, unless the user
                // already holds that exact tag on this file.
                var place = LibraryPlaceGrid.FormatPlaceNameTag(file.PlaceName!);
                if (!userTags.Contains(place))
                {
                    autoVisible.Add(place);
                }
            }

            foreach (var tag in autoVisible)
            {
                autoCounts[tag] = autoCounts.TryGetValue(tag, out var n) ? n + 1 : 1;
            }
        }

        var rows = BuildTagListItems(
            userCounts.Select(kv => (kv.Key, true, kv.Value))
                .Concat(autoCounts.Select(kv => (kv.Key, false, kv.Value)))
                .ToList(),
            files.Count);

        TagsList.ItemsSource = rows;
        // selectTag lets an add or rename keep the affected tag highlighted after the list is
        // rebuilt.
        if (!string.IsNullOrWhiteSpace(selectTag))
        {
            SelectTagInList(selectTag, rows);
        }
    }

    private void SelectTagInList(string tag, IReadOnlyList<BulkTagListItem> items)
    {
        var match = items.FirstOrDefault(i => string.Equals(i.Tag, tag, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            return;
        }

        TagsList.SelectedItem = match;
        TagsList.ScrollIntoView(match);
        // Forcing layout after ScrollIntoView lets ContainerFromItem return the generated
        // ListBoxItem even when the list virtualizes its rows; if no container exists, the
        // selection still stands.
        TagsList.UpdateLayout();
        if (TagsList.ItemContainerGenerator.ContainerFromItem(match) is System.Windows.Controls.ListBoxItem container)
        {
            container.BringIntoView();
        }
    }

    /// <summary>
    /// Typed text takes priority over the highlighted list row, so a partly typed name overrides
    /// the selection.
    /// </summary>
    private string? CurrentTagName()
    {
        var typed = TagBox.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(typed))
        {
            return typed;
        }

        return TagsList.SelectedItem is BulkTagListItem list ? list.Tag : null;
    }

    private void Filter_Changed(object sender, RoutedEventArgs e) => ApplyFilters();

    private void FilesList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => RefreshTagList();

    private void TagBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Marking Enter handled stops it from being processed further once the tag has been added.
        e.Handled = true;
        TryAddCurrentTag();
    }

    private void Add_Click(object sender, RoutedEventArgs e) => TryAddCurrentTag();

    private void TryAddCurrentTag()
    {
        var tag = CurrentTagName();
        if (string.IsNullOrWhiteSpace(tag))
        {
            return;
        }

        var targets = FilesForTagAction();
        if (targets.Count == 0)
        {
            LibraryMessageDialog.ShowInfo(this, "Manage tags", "Select a file first.");
            return;
        }

        // The text box is cleared afterwards so later actions fall back to the highlighted row,
        // which RefreshTagList(tag) sets to the tag just added.
        _userTags.ApplyTagToMany(targets.Select(f => f.RelativePath), tag);
        TagsChanged = true;
        TagBox.Text = "";
        SummaryText.Text = $"Added “{tag}” to {targets.Count:N0} file(s) · {_visible.Count:N0} of {_all.Count:N0} visible";
        RefreshTagList(tag);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        var tag = CurrentTagName();
        if (string.IsNullOrWhiteSpace(tag))
        {
            return;
        }

        var targets = FilesForTagAction();
        if (targets.Count == 0)
        {
            LibraryMessageDialog.ShowInfo(this, "Manage tags", "Select a file first.");
            return;
        }

        _userTags.RemoveTagFromMany(targets.Select(f => f.RelativePath), tag);
        TagsChanged = true;
        RefreshTagList();
    }

    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        var tag = CurrentTagName();
        if (string.IsNullOrWhiteSpace(tag))
        {
            return;
        }

        // A null or blank answer from the prompt aborts with no change.
        var next = LibraryInputDialog.Prompt(this, "Rename tag", "New name:", tag);
        if (string.IsNullOrWhiteSpace(next))
        {
            return;
        }

        // The rename call receives no file list, so it does not depend on the selected or visible
        // targets. The box is then set to the new name so follow-up actions act on it.
        _userTags.RenameTag(tag, next);
        TagsChanged = true;
        TagBox.Text = next;
        RefreshTagList(next);
    }

    private void HideAuto_Click(object sender, RoutedEventArgs e)
    {
        var tag = CurrentTagName();
        if (string.IsNullOrWhiteSpace(tag))
        {
            return;
        }

        var targets = FilesForTagAction();
        if (targets.Count == 0)
        {
            LibraryMessageDialog.ShowInfo(this, "Manage tags", "Select a file first.");
            return;
        }

        // Each target gets a per-file suppression. RefreshTagList then leaves that tag out of the
        // auto counts for those files, and only for them.
        foreach (var file in targets)
        {
            _userTags.SuppressTagOnFile(file.RelativePath, tag);
        }

        TagsChanged = true;
        RefreshTagList();
    }

    private void WriteTags_Click(object sender, RoutedEventArgs e)
    {
        var paths = FilesForTagAction();
        if (paths.Count == 0)
        {
            LibraryMessageDialog.ShowInfo(this, "Manage tags", "Select a file first.");
            return;
        }

        // Only relative paths are handed to the callback. With no callback nothing is written, and
        // TagsChanged is left unchanged because this action does not touch the tag store.
        _onWriteTagsRequested?.Invoke(paths.Select(f => f.RelativePath).ToList());
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a modally shown dialog. Callers read TagsChanged to learn
        // whether to refresh.
        DialogResult = true;
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // DragMove throws InvalidOperationException when the left button is no longer pressed.
            // That exception is swallowed so a quick click on the title bar does nothing.
            DragMove();
        }
        catch (InvalidOperationException)
        {
        }
    }
}
