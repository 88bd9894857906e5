/*
 * Turns dropped files and folders into the window's source tree and keeps the source card's
 * counts, file preview and grouped output plan in step with which files are selected.
 * LoadMultipleItemsAsync builds _rootFolder. UpdateSourceFileCount and RefreshFileSelectionSummary
 * both run UpdateFilePreview, which ends by rebuilding the plan through RefreshOutputPlan and
 * BuildOutputPlan. Plan checkboxes and the select/deselect links write selection back through
 * ApplyFilesSelected. That method refreshes the summary, and with it the plan, and then copies the
 * new state onto the tree checkboxes. Two flags, _updatingOutputPlanCheckboxes and
 * _suppressTreeCheckEvents, are raised around these programmatic checkbox updates so code that
 * reads them can tell them apart from user clicks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using JalmeTra.App.Localization;
using JalmeTra.Core.Conversion;

namespace JalmeTra.App.Views
{
    public partial class MainWindow : Window
    {
        // ── Multiple items (files + folders) ──

        private async Task LoadMultipleItemsAsync(List<string> wpdFiles, List<string> folders)
        {
            // Convert stays disabled and the tree is emptied for the whole load, so no stale tree
            // or half-built source can be converted while folders are still being scanned.
            SetIdleStatus(Strings.Status_LoadingDropped);
            ConvertButton.IsEnabled = false;
            FileTreeView.Items.Clear();

            // Combine all files and folders into one root
            List<WpdFolderInfo> folderInfos = new List<WpdFolderInfo>();
            // Both counts are taken only after _rootFolder is settled, because they must cover the
            // combined root and not a single dropped item.
            int fileCount, folderCount;

            // Add loose files, one folder per directory
            if (wpdFiles.Count > 0)
            {
                // Loose files are grouped by parent directory, so three files from one folder
                // become one folder node. A file whose directory name is null lands under the
                // empty key.
                foreach (var group in wpdFiles.GroupBy(f => Path.GetDirectoryName(f) ?? "").ToDictionary(g => g.Key, g => g.ToList()))
                {
                    string folderPath = group.Key;
                    System.Collections.Generic.List<string> files = group.Value;
                    // A synthetic folder node with an empty RelativePath. Each file's RelativePath
                    // is just its own name because it sits directly in that node, and every loose
                    // file starts selected.
                    WpdFolderInfo folderInfo = new WpdFolderInfo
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
                    folderInfos.Add(folderInfo);
                }
            }

            // Scan dropped folders
            if (folders.Count > 0)
            {
                // The token comes from the scanning indicator, so cancelling the indicator stops
                // the folder loop and is also passed into each running scan.
                CancellationToken ct = ShowScanningIndicator(Strings.Status_ScanningDropped);
                var scanProgress = new Progress<string>(msg =>
                {
                    // Scan progress messages are localized before display. Progress<T> posts back
                    // to the UI thread that created it, so the TextBlock can be set here.
                    ScanningDetailText.Text = LocalizeScanProgress(msg);
                });

                foreach (string folder in folders)
                {
                    // Cancellation is checked between folders. Folders already scanned are kept
                    // and the load goes on with what was gathered.
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }
                    ScanResult scanResult = await ScanSourceAsync(folder, IncludeSubfoldersCheckBox.IsChecked == true, scanProgress, ct);
                    // Failed scans and scans with no root folder are dropped quietly, so one
                    // unreadable folder does not stop the others from loading.
                    if (scanResult.Success && scanResult.RootFolder is not null)
                    {
                        folderInfos.Add(scanResult.RootFolder);
                    }
                }
                // The indicator is hidden after the loop whether it finished or broke early on
                // cancellation.
                HideScanningIndicator();
            }

            // Nothing usable was found. Clearing _rootFolder and calling RefreshOutputPlan
            // collapses the preview and the plan, and the count text reports that no source files
            // were found.
            if (folderInfos.Count == 0)
            {
                _rootFolder = null;
                UpdateSourceFileCount(0);
                RefreshOutputPlan();
                FileCountText.Text = Strings.Status_NoWpdFound;
                SetIdleStatus(Strings.Main_Ready);
                return;
            }

            // Create a combined root folder
            if (folderInfos.Count == 1)
            {
                // A single item becomes the root directly, and only in this case is its path
                // stored as the last source directory.
                _rootFolder = folderInfos[0];
                Settings.Default.LastSourceDirectory = _rootFolder.FullPath;
            }
            else
            {
                // With several items a synthetic root is built. It has no files of its own and
                // holds every item as a subfolder. Its FullPath is borrowed from the first item,
                // and the last source directory is left unchanged.
                _rootFolder = new WpdFolderInfo
                {
                    FolderName = Strings.Status_DroppedItems,
                    FullPath = folderInfos[0].FullPath,
                    RelativePath = "",
                    IsExpanded = true,
                    Files = new List<WpdFileInfo>(),
                    SubFolders = folderInfos
                };
            }
            // Settings are saved in both branches, even when the multi-item branch changed
            // nothing.
            Settings.Default.Save();

            fileCount = CountFilesInFolder(_rootFolder);
            folderCount = CountFoldersInFolder(_rootFolder);
            UpdateSourceFileCount(fileCount);
            FileCountText.Text = string.Format(Strings.Main_FilesFoundFormat, fileCount, folderCount);
            PopulateTreeView(_rootFolder);
            // A root can hold folders with no files, so Convert is enabled only if at least one
            // file was found.
            ConvertButton.IsEnabled = fileCount > 0;
            SetIdleStatus(Strings.Main_Ready);
        }

        private void UpdateSourceFileCount(int fileCount)
        {
            // Zero or a negative count shows no parenthesised count at all instead of "(0)".
            SourceFileCount.Text = ((fileCount <= 0) ? "" : string.Format(Strings.Main_SourceFilesParenFormat, fileCount));
            UpdateFilePreview();
            UpdateStackedCollapse();
        }

        /// <summary>Keeps path rows, file preview, and convert enablement in sync with checkbox selection.</summary>
        private void RefreshFileSelectionSummary()
        {
            // With no source loaded, the card is reset: counts cleared, Convert disabled and the
            // source section marked collapsed.
            if (_rootFolder is null)
            {
                UpdateSourceFileCount(0);
                FileCountText.Text = Strings.Main_NoFilesFound;
                ConvertButton.IsEnabled = false;
                _sourceExpanded = false;
                UpdateStackedCollapse();
                return;
            }

            int totalFiles = CountFilesInFolder(_rootFolder);
            if (totalFiles > 0)
            {
                // The source section is only ever forced open here. Having zero files leaves
                // _sourceExpanded as it was.
                _sourceExpanded = true;
            }
            int selectedCount = _rootFolder.SelectedFileCount;
            SourceFileCount.Text = ((selectedCount <= 0) ? "" : string.Format(Strings.Main_SourceFilesParenFormat, selectedCount));
            // Three cases: no files, all selected (e.g. 10 of 10 gives the plain total format), or
            // a partial selection (e.g. 3 of 10 gives the "of" format with both numbers).
            FileCountText.Text = ((totalFiles == 0) ? Strings.Main_NoFilesFound : ((selectedCount == totalFiles) ? string.Format(Strings.Main_FilesSelectedFormat, totalFiles) : string.Format(Strings.Main_FilesSelectedOfFormat, selectedCount, totalFiles)));
            ConvertButton.IsEnabled = selectedCount > 0;
            UpdateFilePreview();
            UpdateStackedCollapse();
        }

        /// <summary>
        /// Chooses between the empty drop zone and the preview panel, fills the preview with
        /// figures for the selected files only, and then rebuilds the output plan.
        /// </summary>
        private void UpdateFilePreview()
        {
            if (_rootFolder is null)
            {
                DropZoneDefault.Visibility = Visibility.Visible;
                FilePreviewPanel.Visibility = Visibility.Collapsed;
                return;
            }
            System.Collections.Generic.List<WpdFileInfo> allFiles = new System.Collections.Generic.List<WpdFileInfo>();
            CollectAllFiles(_rootFolder, allFiles);
            if (allFiles.Count == 0)
            {
                DropZoneDefault.Visibility = Visibility.Visible;
                FilePreviewPanel.Visibility = Visibility.Collapsed;
                return;
            }
            DropZoneDefault.Visibility = Visibility.Collapsed;
            FilePreviewPanel.Visibility = Visibility.Visible;
            // The count, size and date range below cover only checked files, while the plan
            // rebuild at the end receives every file.
            System.Collections.Generic.List<WpdFileInfo> selectedFiles = allFiles.Where((WpdFileInfo f) => f.IsSelected).ToList();
            PreviewFileCount.Text = selectedFiles.Count.ToString();
            long totalBytes = selectedFiles.Sum((WpdFileInfo f) => f.FileSize);
            PreviewTotalSize.Text = FormatPreviewSize(totalBytes);
            try
            {
                // Files that no longer exist on disk are skipped, so the date range covers only
                // files still present.
                List<DateTime> modifiedDates = selectedFiles
                    .Select(f => new FileInfo(f.FullPath))
                    .Where(fi => fi.Exists)
                    .Select(fi => fi.LastWriteTime)
                    .ToList();
                if (modifiedDates.Count > 0)
                {
                    var oldest = modifiedDates.Min(); var newest = modifiedDates.Max();
                    var fmt = Strings.Main_MonthYearFormat;
                    // If both ends fall in the same year, only the oldest file's month-year is
                    // shown. For example, March 2020 to June 2020 shows March 2020 alone, while
                    // March 2019 to June 2021 shows both in the range format.
                    PreviewDateRange.Text = oldest.Year == newest.Year
                        ? oldest.ToString(fmt, System.Globalization.CultureInfo.CurrentCulture)
                        : string.Format(Strings.Main_DateRangeFormat,
                            oldest.ToString(fmt, System.Globalization.CultureInfo.CurrentCulture),
                            newest.ToString(fmt, System.Globalization.CultureInfo.CurrentCulture));
                }
                else { PreviewDateRange.Text = "—"; }
            }
            catch
            {
                // Any failure while reading file times falls back to the same dash as having no
                // dates.
                PreviewDateRange.Text = "—";
            }
            RefreshOutputPlan(allFiles);
        }

        // ── Output plan (collapsible grouped conversion plan in the source card) ──

        private void RefreshOutputPlan(List<WpdFileInfo>? selectedFiles = null)
        {
            // Returns early while the plan controls are not yet available, so calls made before
            // the window content exists do nothing.
            if (OutputPlanBox is null || OutputPlanList is null || OutputPlanUniversalList is null)
            {
                return;
            }

            // Structured sources show no grouped plan.
            if (IsStructuredSource)
            {
                OutputPlanBox.Visibility = Visibility.Collapsed;
                return;
            }

            // The plan is always rebuilt from scratch. The stored rows are cleared too, so after
            // an early return below the select/deselect handlers find nothing to act on.
            OutputPlanList.Children.Clear();
            OutputPlanUniversalList.Children.Clear();
            if (OutputPlanUniversalBox is not null)
            {
                OutputPlanUniversalBox.Visibility = Visibility.Collapsed;
            }
            _outputPlanTypeRows.Clear();

            // Callers that pass no list, such as the expand toggle, get every file under the
            // current root.
            if (selectedFiles is null)
            {
                if (_rootFolder is null)
                {
                    OutputPlanBox.Visibility = Visibility.Collapsed;
                    return;
                }
                System.Collections.Generic.List<WpdFileInfo> allFiles = new System.Collections.Generic.List<WpdFileInfo>();
                CollectAllFiles(_rootFolder, allFiles);
                selectedFiles = allFiles;
            }

            var (typeRows, universalLines) = BuildOutputPlan(selectedFiles);
            if (typeRows.Count == 0 && universalLines.Count == 0)
            {
                OutputPlanBox.Visibility = Visibility.Collapsed;
                return;
            }

            // All rows are stored, including those past the cap, so Select all and Deselect all
            // also reach file types that are currently hidden.
            _outputPlanTypeRows = typeRows;
            UpdateOutputPlanColumns();

            // Only the first OutputPlanTypeCap rows show while collapsed. For instance, seven rows
            // against a cap of five would show five and label the toggle with two more.
            bool hasHidden = typeRows.Count > OutputPlanTypeCap;
            IEnumerable<OutputPlanTypeRow> visibleRows = hasHidden && !_outputPlanExpanded
                ? typeRows.Take(OutputPlanTypeCap)
                : typeRows;

            // Raised while rows are created so that any Checked or Unchecked raised during the
            // rebuild is ignored by OnOutputPlanTypeToggled. The finally block lowers it even if
            // building a row throws.
            _updatingOutputPlanCheckboxes = true;
            try
            {
                foreach (OutputPlanTypeRow row in visibleRows)
                {
                    OutputPlanList.Children.Add(CreatePlanTypeRow(row));
                }

                if (universalLines.Count > 0)
                {
                    if (OutputPlanUniversalBox is not null)
                    {
                        bool hasTypeRows = visibleRows.Any();
                        OutputPlanUniversalBox.Visibility = Visibility.Visible;
                        if (OutputPlanUniversalSeparator is not null)
                        {
                            OutputPlanUniversalSeparator.Visibility = hasTypeRows ? Visibility.Visible : Visibility.Collapsed;
                        }
                        if (OutputPlanUniversalHeader is not null)
                        {
                            // The header reads "also" only when visible type rows sit above the
                            // extra-format lines. Otherwise it is the lone export heading.
                            OutputPlanUniversalHeader.Text = hasTypeRows
                                ? Strings.Main_AlsoExportAs
                                : Strings.Main_ExportAs;
                            OutputPlanUniversalHeader.Visibility = Visibility.Visible;
                        }
                    }
                    foreach (string line in universalLines)
                    {
                        OutputPlanUniversalList.Children.Add(CreatePlanLine(line, muted: true));
                    }
                }
            }
            finally
            {
                _updatingOutputPlanCheckboxes = false;
            }

            if (OutputPlanSelectAllLink is not null)
            {
                OutputPlanSelectAllLink.Visibility = typeRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            if (OutputPlanDeselectAllLink is not null)
            {
                OutputPlanDeselectAllLink.Visibility = typeRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            // When expanded with more rows than the cap, the list is held to 150 units high and
            // scrolls. In every other case the height is unbounded and scrolling is off.
            if (_outputPlanExpanded && hasHidden)
            {
                OutputPlanScroll.MaxHeight = 150;
                OutputPlanScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            }
            else
            {
                OutputPlanScroll.MaxHeight = double.PositiveInfinity;
                OutputPlanScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }

            if (hasHidden)
            {
                OutputPlanToggle.Visibility = Visibility.Visible;
                OutputPlanToggle.Text = _outputPlanExpanded
                    ? Strings.Main_ShowFewerFileTypes
                    : string.Format(Strings.Main_MoreFileTypesFormat, typeRows.Count - OutputPlanTypeCap);
            }
            else
            {
                OutputPlanToggle.Visibility = Visibility.Collapsed;
            }

            OutputPlanBox.Visibility = Visibility.Visible;
        }

        private FrameworkElement CreatePlanTypeRow(OutputPlanTypeRow row)
        {
            // Three-state result: none selected is unchecked, all selected is checked, and a mix
            // shows the indeterminate null state.
            int selectedCount = row.Files.Count(f => f.IsSelected);
            bool? checkState = selectedCount == 0 ? false : (selectedCount == row.Files.Count ? true : null);
            CheckBox checkBox = new CheckBox
            {
                IsChecked = checkState,
                IsThreeState = true,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 1)
            };
            // Only Checked and Unchecked are wired, so a move into the indeterminate state changes
            // no selection. IsChecked is set in the initializer before these handlers are
            // attached.
            checkBox.Checked += (_, _) => OnOutputPlanTypeToggled(row, true);
            checkBox.Unchecked += (_, _) => OnOutputPlanTypeToggled(row, false);

            TextBlock label = new TextBlock
            {
                Text = row.LineText,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

            StackPanel rowPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 8, 3)
            };
            rowPanel.Children.Add(checkBox);
            rowPanel.Children.Add(label);
            return rowPanel;
        }

        private void OutputPlanSelectAll_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_outputPlanTypeRows.Count == 0)
            {
                return;
            }
            // Affects every file in every stored row, including rows beyond the visible cap.
            ApplyFilesSelected(_outputPlanTypeRows.SelectMany(r => r.Files), selected: true);
        }

        private void OutputPlanDeselectAll_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_outputPlanTypeRows.Count == 0)
            {
                return;
            }
            ApplyFilesSelected(_outputPlanTypeRows.SelectMany(r => r.Files), selected: false);
        }

        private void OnOutputPlanTypeToggled(OutputPlanTypeRow row, bool selected)
        {
            if (_updatingOutputPlanCheckboxes)
            {
                return;
            }
            // Reached from a real click on a row checkbox. ApplyFilesSelected then rebuilds the
            // whole plan, replacing the checkbox that raised this event.
            ApplyFilesSelected(row.Files, selected);
        }

        private void ApplyFilesSelected(IEnumerable<WpdFileInfo> files, bool selected)
        {
            if (_rootFolder is null)
            {
                return;
            }

            // Build the target set before changing any selection.
            HashSet<string> targetPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (WpdFileInfo file in files)
            {
                targetPaths.Add(file.FullPath);
            }
            // An empty input leaves every selection and the UI untouched.
            if (targetPaths.Count == 0)
            {
                return;
            }

            // Selection is applied to the tree's own file objects found by path, not to the passed
            // objects, so every node with that path changes.
            List<WpdFileInfo> all = new List<WpdFileInfo>();
            CollectAllFiles(_rootFolder, all);
            foreach (WpdFileInfo file in all)
            {
                if (targetPaths.Contains(file.FullPath))
                {
                    file.IsSelected = selected;
                }
            }
            // The summary refresh rebuilds the preview and plan first, then the tree checkboxes
            // are brought in line with the new IsSelected values.
            RefreshFileSelectionSummary();
            SyncFileTreeCheckboxes();
        }

        /// <summary>
        /// Synchroniseert de bestand-checkboxen van de boom met 'IsSelected', zodat de boom
        /// na een wijziging in de lijst hetzelfde selectiemodel weerspiegelt.
        /// </summary>
        private void SyncFileTreeCheckboxes()
        {
            // Held for the whole walk and lowered in finally, so a failure partway through cannot
            // leave tree check events suppressed.
            _suppressTreeCheckEvents = true;
            try
            {
                foreach (TreeViewItem treeItem in FileTreeView.Items)
                {
                    SyncFolderTreeItemCheckboxes(treeItem);
                }
            }
            finally
            {
                _suppressTreeCheckEvents = false;
            }
        }

        private static void SyncFolderTreeItemCheckboxes(TreeViewItem item)
        {
            // Only file nodes whose header is a panel with a CheckBox as first child are updated.
            // Folder nodes are passed over but their children are still visited.
            if (item.Tag is WpdFileInfo file && item.Header is StackPanel panel && panel.Children.Count > 0
                && panel.Children[0] is CheckBox cb)
            {
                cb.IsChecked = file.IsSelected;
            }
            foreach (var child in item.Items.OfType<TreeViewItem>())
            {
                SyncFolderTreeItemCheckboxes(child);
            }
        }

        private TextBlock CreatePlanLine(string text, bool muted)
        {
            TextBlock line = new TextBlock
            {
                Text = text,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 2),
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            line.SetResourceReference(TextBlock.ForegroundProperty,
                muted ? "TextMutedBrush" : "TextSecondaryBrush");
            return line;
        }

        private void OutputPlanToggle_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Flips between the capped and full list, then rebuilds from the current root with no
            // list passed.
            _outputPlanExpanded = !_outputPlanExpanded;
            RefreshOutputPlan();
        }

        private void UpdateOutputPlanColumns()
        {
            if (OutputPlanList is null || OutputPlanScroll is null)
            {
                return;
            }

            // Two columns only once the scroll viewer's actual width reaches
            // OutputPlanTwoColumnMinWidth. The count is written only when it changes.
            int columns = OutputPlanScroll.ActualWidth >= OutputPlanTwoColumnMinWidth ? 2 : 1;
            if (OutputPlanList.Columns != columns)
            {
                OutputPlanList.Columns = columns;
            }
        }

        private void OutputPlanScroll_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the column count in step when the card is resized without a full plan rebuild.
            UpdateOutputPlanColumns();
        }

        /// <summary>
        /// Type rows group all given files, selected or not, by extension against the first target
        /// format. Universal lines count only selected files for each further format.
        /// </summary>
        private (List<OutputPlanTypeRow> typeRows, List<string> universalLines) BuildOutputPlan(List<WpdFileInfo> files)
        {
            List<OutputPlanTypeRow> typeRows = new List<OutputPlanTypeRow>();
            List<string> universalLines = new List<string>();
            if (files.Count == 0)
            {
                return (typeRows, universalLines);
            }

            System.Collections.Generic.List<OutputFormat> targetFormats = GetSelectedFormats();
            // With none checked, fall back to Jpeg.
            if (targetFormats.Count == 0)
            {
                targetFormats.Add(OutputFormat.Jpg);
            }
            // The first selected format is the primary target for every type row. The rest become
            // extra "export as" lines.
            OutputFormat primaryFormat = targetFormats[0];
            IEnumerable<WpdFileInfo> typed = files.Where((WpdFileInfo f) => !string.IsNullOrEmpty(Path.GetExtension(f.FileName))).ToList();
            List<WpdFileInfo> noExtension = files.Where((WpdFileInfo f) => string.IsNullOrEmpty(Path.GetExtension(f.FileName))).ToList();
            // One row per extension, most frequent first.
            foreach (IGrouping<string, WpdFileInfo> extGroup in from g in typed.GroupBy(delegate (WpdFileInfo f)
            {
                // Extensions are lowercased, so ".WPD" and ".wpd" share one row. OrderBy is
                // stable, so groups of equal size keep their first-seen order.
                return (Path.GetExtension(f.FileName) ?? string.Empty).ToLowerInvariant();
            })
                                                                orderby g.Count() descending
                                                                select g)
            {
                TryAddTypeRow(typeRows, extGroup.ToList(), ExtLabel(extGroup.Key), primaryFormat);
            }

            if (noExtension.Count > 0)
            {
                // All files without an extension share one final row, labelled with the product's
                // source format label.
                TryAddTypeRow(typeRows, noExtension, string.Format(Strings.Main_NoExtensionTypeFormat, App.Product.SourceFormatLabel), primaryFormat);
            }

            List<WpdFileInfo> selected = files.Where((WpdFileInfo f) => f.IsSelected).ToList();
            foreach (OutputFormat format in targetFormats.Skip(1))
            {
                // Selected files that already match a further format are left out of that format's
                // count. For example, 3 selected files of which 1 already matches format B give a
                // line counting 2.
                List<WpdFileInfo> convertible = selected.Where((WpdFileInfo f) => !OutputFormatExtensions.InputAlreadyMatchesTarget(f.FullPath, format)).ToList();
                if (convertible.Count == 0)
                {
                    // A further format with nothing to convert adds no line at all.
                    continue;
                }

                universalLines.Add(string.Format(Strings.Main_OutputPlanFilesFormat, convertible.Count, OutputFormatLabel(format)));
            }

            return (typeRows, universalLines);
        }

    }
}
