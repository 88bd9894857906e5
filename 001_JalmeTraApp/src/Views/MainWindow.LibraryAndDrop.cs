/*
 * Drives the main window's library panel, its settings buttons, the file-tree search and
 * drag-and-drop loading. RefreshLibraryRecents and ApplyLibraryChrome show or hide the library
 * controls based on the Plus entitlement and the search trial, then fill the recents strip, which
 * ApplyLibraryRecentsLayout sizes to the list width. Dropped paths go from DropZone_Drop to
 * ProcessDroppedPathsAsync, which sorts them into folders and accepted source files. It then
 * replaces the loaded selection or merges into it through AddToExistingSelectionAsync. Search,
 * drop visuals and merging all read and rebuild the shared _rootFolder tree and then repopulate
 * FileTreeView from it.
 */
namespace JalmeTra.App.Views
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Effects;
    using JalmeTra.App.Localization;
    using GalroVik.Preview;
    using GalroVik.Preview.Localization;
    using JalmeTra.Core.Conversion;
    using JalmeTra.Core.Models;

    /// <summary>
    /// 메인 윈도우.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shows the "remaining of limit" trial text only to users without Plus whose trial is
        /// enabled. In every other case, including a licensed user with a live trial, the meter is
        /// collapsed.
        /// </summary>
        private void UpdateSearchTrialMeter(bool plusLicensed, SearchTrialStatus trial)
        {
            // The named element can still be null, so the method does nothing then instead of
            // throwing.
            if (LibrarySearchTrialMeter is null)
            {
                return;
            }

            if (!plusLicensed && trial.Enabled)
            {
                LibrarySearchTrialMeter.Text = LibraryStrings.Format(
                    LibraryStrings.SearchTrial_Remaining,
                    trial.Remaining,
                    trial.Limit);
                LibrarySearchTrialMeter.Visibility = Visibility.Visible;
            }
            else
            {
                LibrarySearchTrialMeter.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The footer button is visible when the user has Plus or when a trial exists and is
        /// enabled. The meter is updated with the same inputs.
        /// </summary>
        private void ApplyLibraryChrome()
        {
            var plusLicensed = App.HasPlusEntitlement;
            var trialPresent = TryGetSearchTrial(out var trial);
            var show = plusLicensed || (trialPresent && trial.Enabled);

            if (LibraryFooterButton is not null)
            {
                LibraryFooterButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            }

            // When TryGetSearchTrial finds no trial, the type's default value is passed in place
            // of the unset out variable.
            UpdateSearchTrialMeter(plusLicensed, trialPresent ? trial : default);
        }

        /// <summary>
        /// Refreshes the recents chip strip (Plus/Business + trial).
        /// </summary>
        internal void RefreshLibraryRecents()
        {
            // Does nothing when the recents card is not available. Otherwise it applies the same
            // visibility rule as ApplyLibraryChrome to the card and footer, then rebuilds the
            // recent rows.
            if (LibraryRecentsCard is null)
            {
                return;
            }

            var plusLicensed = App.HasPlusEntitlement;
            var trialPresent = TryGetSearchTrial(out var recentTrial);
            var show = plusLicensed || (trialPresent && recentTrial.Enabled);
            LibraryRecentsCard.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (LibraryFooterButton is not null)
            {
                LibraryFooterButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            }

            UpdateSearchTrialMeter(plusLicensed, trialPresent ? recentTrial : default);

            // Hidden panels skip loading recents, so GetRecentLibraries is only called for
            // entitled or trial users.
            if (!show)
            {
                return;
            }

            App.EnsurePreviewConfigured();
            OpenLibraryPrimaryButton.ToolTip =
                JalmeTra.App.Localization.Strings.Main_OpenLibraryTip;
            // Reads up to 32 entries. A blank DisplayName falls back to the folder's last path
            // segment after trailing separators are trimmed, so "C:\Docs\Letters\" becomes
            // "Letters".
            _libraryRecentRows = ConversionLibraryHost.GetRecentLibraries(32)
                .Select(e => new RecentLibraryRow
                {
                    DisplayName = string.IsNullOrWhiteSpace(e.DisplayName)
                        ? Path.GetFileName(e.FolderPath.TrimEnd('\\', '/'))
                        : e.DisplayName,
                    FolderPath = e.FolderPath,
                    MetaLine = BuildRecentMeta(e.FileCount, e.LastOpenedUtc),
                })
                .ToList();

            // Resetting both cached values to -1 makes the next layout pass rebuild the list, even
            // if the column and item counts are unchanged, so the new rows replace the old ones.
            _libraryRecentColumns = -1;
            _libraryRecentVisible = -1;
            var hasRecents = _libraryRecentRows.Count > 0;
            LibraryRecentsEmpty.Visibility = hasRecents ? Visibility.Collapsed : Visibility.Visible;
            LibraryRecentsList.Visibility = hasRecents ? Visibility.Visible : Visibility.Collapsed;
            // With no recents, ItemsSource is cleared so stale tiles from an earlier refresh do
            // not stay bound behind the empty message.
            if (!hasRecents)
            {
                LibraryRecentsList.ItemsSource = null;
                return;
            }

            ApplyLibraryRecentsLayout();
        }

        /// <summary>
        /// Height-only changes are ignored, because the column count depends only on width.
        /// </summary>
        private void LibraryRecentsList_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged)
            {
                ApplyLibraryRecentsLayout();
            }
        }

        private void ApplyLibraryRecentsLayout()
        {
            // Skips work until there are rows and the list has been measured. An unmeasured list
            // reports ActualWidth 0, which the width check below catches.
            if (LibraryRecentsList is null || _libraryRecentRows.Count == 0)
            {
                return;
            }

            const double tileMargin = 8;
            const double tilePitch = 208;
            var width = LibraryRecentsList.ActualWidth;
            if (width < 1)
            {
                return;
            }

            // Each tile takes 208 units including its margin, and adding one margin lets the last
            // tile fit without a trailing gap. For example, a width of 408 gives floor(416 / 208)
            // = 2 columns, and a width of 100 still gives 1.
            var columns = Math.Max(1, (int)Math.Floor((width + tileMargin) / tilePitch));
            // Only as many recents as fit in a single row are shown, so 5 recents in 3 columns
            // shows 3 tiles.
            var visible = Math.Min(_libraryRecentRows.Count, columns);
            const int rows = 1;
            var usedColumns = visible <= columns
                ? Math.Max(1, visible)
                : Math.Min(columns, (int)Math.Ceiling(visible / 2.0));

            // If the column and visible counts match the last pass, the template and items are
            // left as they are. This avoids rebuilding the panel on every pixel of resize.
            if (usedColumns == _libraryRecentColumns && visible == _libraryRecentVisible)
            {
                return;
            }

            _libraryRecentColumns = usedColumns;
            _libraryRecentVisible = visible;
            LibraryRecentsList.Height = 52;
            // A new list is assigned and the panel template is replaced, so the UniformGrid is
            // regenerated with the new column count.
            LibraryRecentsList.ItemsSource = _libraryRecentRows.Take(visible).ToList();
            LibraryRecentsList.ItemsPanel = CreateLibraryRecentsPanel(usedColumns, rows);
        }

        /// <summary>
        /// Builds the items panel in code as a UniformGrid with fixed rows and columns, because the
        /// column count is only known at run time.
        /// </summary>
        private static ItemsPanelTemplate CreateLibraryRecentsPanel(int columns, int rows)
        {
            var factory = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.UniformGrid));
            factory.SetValue(System.Windows.Controls.Primitives.UniformGrid.RowsProperty, rows);
            factory.SetValue(System.Windows.Controls.Primitives.UniformGrid.ColumnsProperty, columns);
            return new ItemsPanelTemplate(factory);
        }

        /// <summary>
        /// Formats the tile's second line with the local short date and time ("g" pattern in the
        /// current culture). When fileCount is null or zero, only the date is returned. Otherwise
        /// the count uses N0 grouping (1234 becomes "1,234" in en-US) inside the localized format.
        /// </summary>
        private static string BuildRecentMeta(int? fileCount, DateTimeOffset lastOpenedUtc)
        {
            var opened = lastOpenedUtc.ToLocalTime().ToString("g");
            if (fileCount is > 0)
            {
                return string.Format(
                    JalmeTra.App.Localization.Strings.Main_RecentMetaFormat,
                    fileCount.Value.ToString("N0"),
                    opened);
            }

            return opened;
        }

        /// <summary>
        /// Best-effort background backfill for converted outputs already on disk.
        /// Plus/Business only.
        /// </summary>
        private static void TryEnqueuePassBackfill(
            string outputDir,
            IReadOnlyList<ConversionFileResult>? successfulFiles,
            string? sourceRoot = null)
        {
            // Runs only for Plus users and only when there is at least one successful file result.
            if (!App.HasPlusEntitlement || successfulFiles is null || successfulFiles.Count == 0)
            {
                return;
            }

            // Keeps output paths that are non-blank and still exist on disk, and removes
            // case-insensitive duplicates. If none remain, nothing is queued.
            var paths = successfulFiles
                .Select(f => f.OutputPath)
                .Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (paths.Count == 0)
            {
                return;
            }

            // Any exception from configuring the preview or from queueing is caught and discarded,
            // so a backfill failure is never raised to the caller.
            try
            {
                App.EnsurePreviewConfigured();
                // The index root comes from the output directory and, when given, the source root.
                LibraryRagHost.EnqueueConvertedOutputsBackfill(
                    paths,
                    App.ResolveLibraryIndexRoot(outputDir, sourceRoot));
            }
            catch
            {
                // best-effort
            }
        }

        private void OpenFeedback_Click(object sender, RoutedEventArgs e)
        {
            // Opened modally with this window as owner, so the handler returns only after the
            // dialog closes.
            var window = new FeedbackWindow { Owner = this };
            window.ShowDialog();
        }

        private void OpenHistory_Click(object sender, RoutedEventArgs e)
        {
            var window = new HistoryWindow { Owner = this };
            window.ShowDialog();
        }

        private void ToggleTheme_Click(object sender, RoutedEventArgs e)
        {
            // The theme is switched first. The button label then reads Settings.Default.DarkMode,
            // and the charts re-read the theme colors.
            App.ToggleTheme();
            UpdateThemeButton();
            ProgressCharts.ApplyThemeColors();
        }

        private void LanguageButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a Button with an attached ContextMenu can open the language menu.
            if (sender is not Button button || button.ContextMenu is null)
            {
                return;
            }

            var menu = button.ContextMenu;
            menu.PlacementTarget = button;
            menu.Placement = PlacementMode.Bottom;
            menu.HorizontalOffset = 0;
            menu.VerticalOffset = 4;
            // Opening is queued on the dispatcher, so the menu opens after this click handler has
            // finished rather than during it.
            Dispatcher.BeginInvoke(new Action(() => menu.IsOpen = true));
        }

        private void LanguageMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu menu)
            {
                return;
            }

            // Each time the menu opens, it is passed the saved UiLanguage setting.
            JalmeTra.App.Localization.UiLanguage.ApplyLanguageMenu(
                menu,
                Settings.Default.UiLanguage);
        }

        private void Language_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item)
            {
                return;
            }

            // The menu item's Tag holds the language selection. A missing or non-string Tag is
            // passed as an empty string.
            var selection = item.Tag as string ?? "";
            JalmeTra.App.Localization.UiLanguage.PersistAndRestart(selection, this);
        }

        private void CheckUpdatesToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Guards against the handler running while CheckUpdatesToggle is still null.
            if (CheckUpdatesToggle is null)
            {
                return;
            }

            // The setting is saved as soon as the toggle changes. Turning checks off also hides an
            // update banner already on screen, but turning them on does not show one.
            Settings.Default.CheckForUpdates = CheckUpdatesToggle.IsChecked == true;
            Settings.Default.Save();
            if (!Settings.Default.CheckForUpdates && UpdateBanner is not null)
            {
                UpdateBanner.Visibility = Visibility.Collapsed;
            }
        }

        private void UpdateThemeButton()
        {
            if (Settings.Default.DarkMode)
            {
                ThemeToggleButton.Content = JalmeTra.App.Localization.Strings.Main_ThemeDark;
            }
            else
            {
                ThemeToggleButton.Content = JalmeTra.App.Localization.Strings.Main_ThemeLight;
            }
        }

        /// <summary>
        /// Lets the file tree scroll itself when the pointer is over it. Everywhere else the outer
        /// ScrollViewer scrolls by a third of the wheel delta and marks the event handled.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (IsMouseOverElement(FileTreeView))
            {
                return;
            }

            if (sender is ScrollViewer scrollViewer)
            {
                // Positive Delta (wheel up) lowers the offset. One standard notch of 120 moves 40
                // units.
                var offset = scrollViewer.VerticalOffset - (e.Delta / 3.0);
                scrollViewer.ScrollToVerticalOffset(offset);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Tests the pointer against the element's own bounds, edges included, in the element's
        /// coordinates. It does not check whether another element covers it or whether it is
        /// visible.
        /// </summary>
        private bool IsMouseOverElement(FrameworkElement element)
        {
            if (element is null)
            {
                return false;
            }

            var position = System.Windows.Input.Mouse.GetPosition(element);
            return position.X >= 0 && position.X <= element.ActualWidth &&
                   position.Y >= 0 && position.Y <= element.ActualHeight;
        }

        /// <summary>
        /// Rebuilds the tree from _rootFolder on every text change. An empty or whitespace-only
        /// query restores the full tree, and any other query shows only matching branches, fully
        /// expanded.
        /// </summary>
        private void FileSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_rootFolder is null)
            {
                return;
            }

            var query = FileSearchBox.Text?.Trim() ?? "";
            FileTreeView.Items.Clear();

            // The tree was cleared above, so returning without repopulating would leave it empty.
            if (string.IsNullOrEmpty(query))
            {
                PopulateTreeView(_rootFolder);
                return;
            }

            var filteredFolder = CreateFilteredFolderTree(_rootFolder, query);
            if (filteredFolder is not null)
            {
                var rootItem = CreateFolderTreeItem(filteredFolder);
                FileTreeView.Items.Add(rootItem);
                rootItem.IsExpanded = true;
                ExpandAllTreeItems(rootItem);
            }
            else
            {
                // When nothing matches, the tree stays empty and the count line shows the no-match
                // message.
                FileCountText.Text = JalmeTra.App.Localization.Strings.Status_NoMatching;
            }
        }

        /// <summary>
        /// Returns a pruned copy that keeps files whose names contain the query, ignoring case, and
        /// subfolders that contain a match at any depth. Folder names are not matched. For example,
        /// with "memo", a folder holding memo1.wpd and b.wpd plus a subfolder without matches
        /// becomes a folder with only memo1.wpd. Null is returned when a branch has no matches.
        /// </summary>
        private WpdFolderInfo? CreateFilteredFolderTree(WpdFolderInfo folder, string query)
        {
            var matchingFiles = folder.Files
                .Where(f => f.FileName.Contains(query, StringComparison.OrdinalIgnoreCase))
                .ToList();

            var matchingSubFolders = folder.SubFolders
                .Select(sf => CreateFilteredFolderTree(sf, query))
                .Where(sf => sf is not null)
                .Cast<WpdFolderInfo>()
                .ToList();

            if (matchingFiles.Count == 0 && matchingSubFolders.Count == 0)
            {
                return null;
            }

            // A new node with new lists is returned, so filtering does not change _rootFolder.
            return new WpdFolderInfo
            {
                FolderName = folder.FolderName,
                FullPath = folder.FullPath,
                RelativePath = folder.RelativePath,
                IsExpanded = true,
                Files = matchingFiles,
                SubFolders = matchingSubFolders
            };
        }

        /// <summary>
        /// Expands the item and then recurses into every TreeViewItem child, so each nested folder
        /// of a filtered result is opened.
        /// </summary>
        private void ExpandAllTreeItems(TreeViewItem item)
        {
            item.IsExpanded = true;
            foreach (var child in item.Items.OfType<TreeViewItem>())
            {
                ExpandAllTreeItems(child);
            }
        }

        /// <summary>
        /// For file drops, the normal preview is swapped for the highlighted drop prompt and a Copy
        /// effect. Any other data gets no effect, so the cursor shows it cannot be dropped.
        /// </summary>
        private void DropZone_DragEnter(object sender, DragEventArgs e)
        {
            var hasFileDrop = e.Data.GetDataPresent(DataFormats.FileDrop);

            if (hasFileDrop)
            {
                FilePreviewPanel.Visibility = Visibility.Collapsed;
                DropZoneDefault.Visibility = Visibility.Visible;
                DropZone.BorderBrush = (Brush)FindResource("AccentBrush");
                // Swaps the icon geometry for the drag state. ResetDropZoneVisual restores the
                // resting shape.
                DropZoneIcon.Data = Geometry.Parse("M5,20H19V18H5M19,9H15V3H9V9H5L12,16L19,9Z");
                DropZoneIcon.Fill = (Brush)FindResource("AccentBrush");
                DropZoneText.Text = JalmeTra.App.Localization.Strings.Status_DropToAdd;
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Leaving the zone restores the resting visuals, including the file preview if files are
        /// loaded.
        /// </summary>
        private void DropZone_DragLeave(object sender, DragEventArgs e)
        {
            ResetDropZoneVisual();
            e.Handled = true;
        }

        /// <summary>
        /// The effect is set again on every DragOver, so the cursor keeps matching the data for the
        /// whole drag.
        /// </summary>
        private void DropZone_DragOver(object sender, DragEventArgs e)
        {
            var hasFileDrop = e.Data.GetDataPresent(DataFormats.FileDrop);

            if (hasFileDrop)
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Visuals are reset first, so the zone returns to its resting state even when the drop
        /// holds no paths.
        /// </summary>
        private async void DropZone_Drop(object sender, DragEventArgs e)
        {
            ResetDropZoneVisual();

            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
            {
                return;
            }

            await ProcessDroppedPathsAsync(paths);
            e.Handled = true;
        }

        /// <summary>
        /// Restores the resting brushes, icon and prompt. The file preview is shown instead of the
        /// drop prompt only when a loaded tree contains at least one file.
        /// </summary>
        private void ResetDropZoneVisual()
        {
            DropZone.BorderBrush = (Brush)FindResource("BorderBrush");
            DropZone.Background = (Brush)FindResource("SurfaceBrush");
            DropZoneIcon.Data = Geometry.Parse("M10,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V8C22,6.89 21.1,6 20,6H12L10,4Z");
            DropZoneIcon.Fill = (Brush)FindResource("TextSecondaryBrush");
            DropZoneText.Text = JalmeTra.App.Localization.Strings.Main_DragAndDrop;

            if (_rootFolder is not null && CountFilesInFolder(_rootFolder) > 0)
            {
                DropZoneDefault.Visibility = Visibility.Collapsed;
                FilePreviewPanel.Visibility = Visibility.Visible;
            }
            else
            {
                DropZoneDefault.Visibility = Visibility.Visible;
                FilePreviewPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Sorts dropped paths into folders and accepted source files, then chooses one of four
        /// actions. It can merge into the current selection, scan a single folder, load a single
        /// file, or load a mixed set.
        /// </summary>
        private async Task ProcessDroppedPathsAsync(string[] paths)
        {
            // Add mode needs both the checkbox and an already loaded tree. Otherwise the drop
            // replaces the selection.
            var isAddMode = AddToExistingCheckBox.IsChecked == true && _rootFolder is not null;

            var wpdFiles = new List<string>();
            var folders = new List<string>();

            // Paths that are neither an existing directory nor an existing file are skipped
            // without notice.
            foreach (var path in paths)
            {
                if (Directory.Exists(path))
                {
                    folders.Add(path);
                }
                else if (File.Exists(path))
                {
                    // The accepted extension depends on the source mode: .str for DataPerfect, .nb
                    // for Notebook, and .wpd otherwise.
                    var isSourceFile = IsDataPerfectSource
                        ? path.EndsWith(".str", StringComparison.OrdinalIgnoreCase)
                        : IsNotebookSource
                            ? path.EndsWith(".nb", StringComparison.OrdinalIgnoreCase)
                            : path.EndsWith(".wpd", StringComparison.OrdinalIgnoreCase);

                    // A file with the wrong extension is accepted by signature only when the
                    // source is not structured and content detection is switched on.
                    if (!isSourceFile && !IsStructuredSource && DetectByContentCheckBox.IsChecked == true)
                    {
                        isSourceFile = DirectoryScanner.IsWpdFileBySignature(path);
                    }

                    if (isSourceFile)
                    {
                        wpdFiles.Add(path);
                    }
                }
            }

            if (wpdFiles.Count == 0 && folders.Count == 0)
            {
                // The detection tip is added only when content detection is off, because turning
                // it on is the suggested remedy.
                var hint = DetectByContentCheckBox.IsChecked == true
                    ? string.Empty
                    : JalmeTra.App.Localization.Strings.Msg_DetectTip;
                StyledMessageBox.Show(
                    IsDataPerfectSource
                        ? JalmeTra.App.Localization.Strings.Msg_NoValidDataPerfectDrop
                        : IsNotebookSource
                            ? JalmeTra.App.Localization.Strings.Msg_NoValidNotebookDrop
                            : string.Format(JalmeTra.App.Localization.Strings.Msg_NoValidDropFormat, hint),
                    JalmeTra.App.Localization.Strings.Msg_NoValidDropTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information,
                    this);
                return;
            }

            if (isAddMode)
            {
                await AddToExistingSelectionAsync(wpdFiles, folders);
                return;
            }

            // A single folder becomes the remembered source directory and is scanned as the new
            // root.
            if (folders.Count == 1 && wpdFiles.Count == 0)
            {
                var folder = folders[0];
                Settings.Default.LastSourceDirectory = folder;
                Settings.Default.Save();
                ScanDirectory(folder);
                return;
            }

            if (wpdFiles.Count == 1 && folders.Count == 0)
            {
                var filePath = wpdFiles[0];
                // A single file's parent folder is saved as the last source directory. An empty
                // string is saved when the path has no parent.
                var dir = Path.GetDirectoryName(filePath) ?? "";
                Settings.Default.LastSourceDirectory = dir;
                Settings.Default.Save();
                LoadSingleFile(filePath);
                return;
            }

            // Every other mix, such as several files or a folder plus a file, goes through the
            // multi-item loader.
            LoadMultipleItems(wpdFiles, folders);
        }

        /// <summary>
        /// Merges dropped items into _rootFolder and skips any file path already in the tree,
        /// compared without case. Loose files are grouped into one node per parent directory, and
        /// folders are scanned one by one and pruned of duplicates. The tree and the counters are
        /// then rebuilt.
        /// </summary>
        private async Task AddToExistingSelectionAsync(List<string> wpdFiles, List<string> folders)
        {
            SetIdleStatus(JalmeTra.App.Localization.Strings.Status_AddingItems);

            var existingPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The null-forgiving operator relies on the caller entering add mode only when
            // _rootFolder is set.
            CollectExistingFilePaths(_rootFolder!, existingPaths);

            var newFolderInfos = new List<WpdFolderInfo>();

            // Files already in the tree are dropped before grouping, and a file with no parent
            // directory is grouped under an empty key.
            var filesByDir = wpdFiles
                .Where(f => !existingPaths.Contains(f))
                .GroupBy(f => Path.GetDirectoryName(f) ?? "")
                .ToDictionary(g => g.Key, g => g.ToList());

            if (filesByDir.Count > 0)
            {
                foreach (var group in filesByDir)
                {
                    var folderPath = group.Key;
                    var files = group.Value;

                    // Each group becomes a flat folder node whose files are preselected, with
                    // sizes read from disk at merge time.
                    var wpdFolder = new WpdFolderInfo
                    {
                        FolderName = Path.GetFileName(folderPath),
                        FullPath = folderPath,
                        RelativePath = "",
                        IsExpanded = true,
                        Files = files.Select(f => new WpdFileInfo
                        {
                            FileName = Path.GetFileName(f),
                            FullPath = f,
                            RelativePath = Path.GetFileName(f),
                            Directory = folderPath,
                            FileSize = new FileInfo(f).Length,
                            IsSelected = true
                        }).ToList(),
                        SubFolders = new List<WpdFolderInfo>()
                    };
                    newFolderInfos.Add(wpdFolder);
                }
            }

            if (folders.Count > 0)
            {
                // One cancellation source covers the whole batch. It is checked between folders,
                // so cancelling stops before the next folder is scanned.
                var cts = ShowScanningIndicator(JalmeTra.App.Localization.Strings.Status_ScanningDropped);
                var progress = new Progress<string>(msg => ScanningDetailText.Text = LocalizeScanProgress(msg));

                foreach (var folder in folders)
                {
                    if (cts.IsCancellationRequested)
                    {
                        break;
                    }

                    var scanResult = await ScanSourceAsync(
                        folder,
                        IncludeSubfoldersCheckBox.IsChecked == true,
                        progress,
                        cts);

                    if (scanResult.Success && scanResult.RootFolder is not null)
                    {
                        // Files already loaded are pruned from the scan result, and a folder left
                        // with no files is not added.
                        RemoveDuplicateFiles(scanResult.RootFolder, existingPaths);
                        if (scanResult.RootFolder.TotalFileCount > 0)
                        {
                            newFolderInfos.Add(scanResult.RootFolder);
                        }
                    }
                }

                HideScanningIndicator();
            }

            // When everything dropped was already present, or every scan produced nothing, the
            // existing tree is kept unchanged.
            if (newFolderInfos.Count == 0)
            {
                SetIdleStatus(JalmeTra.App.Localization.Strings.Status_ReadyNoNew);
                return;
            }

            // If the root is already a container for dropped or selected items, recognized by its
            // localized name, the new nodes are appended to it. Otherwise the original root is
            // wrapped in a new container, with the new nodes as its siblings.
            if (_rootFolder!.FolderName == JalmeTra.App.Localization.Strings.Status_DroppedItems || _rootFolder.FolderName == JalmeTra.App.Localization.Strings.Status_SelectedFiles)
            {
                _rootFolder.SubFolders.AddRange(newFolderInfos);
            }
            else
            {
                var originalRoot = _rootFolder;
                _rootFolder = new WpdFolderInfo
                {
                    FolderName = JalmeTra.App.Localization.Strings.Status_DroppedItems,
                    FullPath = originalRoot.FullPath,
                    RelativePath = "",
                    IsExpanded = true,
                    Files = new List<WpdFileInfo>(),
                    SubFolders = new List<WpdFolderInfo> { originalRoot }
                };
                _rootFolder.SubFolders.AddRange(newFolderInfos);
            }

            // The tree is rebuilt from the merged root, and conversion is enabled only when it
            // holds at least one file.
            FileTreeView.Items.Clear();
            var fileCount = CountFilesInFolder(_rootFolder);
            var folderCount = CountFoldersInFolder(_rootFolder);
            UpdateSourceFileCount(fileCount);
            FileCountText.Text = string.Format(JalmeTra.App.Localization.Strings.Main_FilesFoundFormat, fileCount, folderCount);
            PopulateTreeView(_rootFolder);
            ConvertButton.IsEnabled = fileCount > 0;
            SetIdleStatus(JalmeTra.App.Localization.Strings.Main_Ready);
        }

        /// <summary>
        /// Adds every file path at any depth to the set. Because the set ignores case, paths that
        /// differ only in case count as one.
        /// </summary>
        private void CollectExistingFilePaths(WpdFolderInfo folder, HashSet<string> paths)
        {
            foreach (var file in folder.Files)
            {
                paths.Add(file.FullPath);
            }
            foreach (var subFolder in folder.SubFolders)
            {
                CollectExistingFilePaths(subFolder, paths);
            }
        }

        /// <summary>
        /// Removes files whose paths are in the set, in place and at every depth. Folders left
        /// empty are kept; only the top-level file count is checked by the caller.
        /// </summary>
        private void RemoveDuplicateFiles(WpdFolderInfo folder, HashSet<string> existingPaths)
        {
            folder.Files.RemoveAll(f => existingPaths.Contains(f.FullPath));
            foreach (var subFolder in folder.SubFolders)
            {
                RemoveDuplicateFiles(subFolder, existingPaths);
            }
        }

        /// <summary>
        /// An async void wrapper lets callers start the multi-item load without awaiting it.
        /// </summary>
        private async void LoadMultipleItems(List<string> wpdFiles, List<string> folders)
        {
            await LoadMultipleItemsAsync(wpdFiles, folders);
        }
    }
}
