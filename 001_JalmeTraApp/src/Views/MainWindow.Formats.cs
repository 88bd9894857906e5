/*
 * Builds the file-selection tree from a WpdFolderInfo hierarchy and keeps each file's IsSelected
 * flag in step with its checkbox. It also handles the output-folder picker and the output-format
 * checkboxes. Document sources use eight format toggles and structured sources use three
 * DataPerfect toggles. The _suppressFormatCheck flag brackets programmatic IsChecked changes so
 * that the check-changed handlers return early for them. The structured selection is saved to
 * Settings as a comma-separated list and restored by ApplyStructuredOutputFormats.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using JalmeTra.App.Localization;
using JalmeTra.Core.Conversion;
using JalmeTra.Core.DataPerfect;

namespace JalmeTra.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Recursively builds the tree item for one folder. Tag holds the model object, so later code
    /// can get back from a tree item to its WpdFolderInfo or WpdFileInfo.
    /// </summary>
    private TreeViewItem CreateFolderTreeItem(WpdFolderInfo folder)
    {
        // When FolderName is null or empty, the full path is shown instead, so the header is never
        // blank as long as FullPath has text.
        string displayFolderName = string.IsNullOrEmpty(folder.FolderName) ? folder.FullPath : folder.FolderName;
        TreeViewItem folderItem = new()
        {
            Header = CreateFolderHeader(displayFolderName),
            IsExpanded = folder.IsExpanded,
            Tag = folder
        };

        // Every file directly in this folder gets a child item, listed before any subfolder items.
        foreach (WpdFileInfo file in folder.Files)
        {
            TreeViewItem fileItem = new()
            {
                Header = CreateFileHeader(file),
                Tag = file
            };
            folderItem.Items.Add(fileItem);
        }

        foreach (WpdFolderInfo subFolder in folder.SubFolders)
        {
            // A subfolder for which CountFilesInFolder returns 0 gets no tree item at all, so its
            // branch is left out of the tree.
            if (CountFilesInFolder(subFolder) > 0)
                folderItem.Items.Add(CreateFolderTreeItem(subFolder));
        }

        return folderItem;
    }

    private object CreateFolderHeader(string folderName)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal };

        // The icon's Fill comes from the TextPrimaryBrush resource, so FindResource throws if that
        // key cannot be found.
        System.Windows.Shapes.Path folderIcon = new()
        {
            Data = Geometry.Parse("M10,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V8C22,6.89 21.1,6 20,6H12L10,4Z"),
            Fill = (Brush)FindResource("TextPrimaryBrush"),
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        };

        TextBlock nameText = new()
        {
            Text = folderName,
            VerticalAlignment = VerticalAlignment.Center
        };

        panel.Children.Add(folderIcon);
        panel.Children.Add(nameText);

        return panel;
    }

    /// <summary>
    /// Header for a file row: a checkbox, then the file name, then the formatted size shown dimmed.
    /// </summary>
    private object CreateFileHeader(WpdFileInfo file)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal };

        CheckBox checkBox = new()
        {
            IsChecked = file.IsSelected,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        // The handlers capture this file's model object and write the checkbox state back to
        // IsSelected, then refresh the selection summary.
        checkBox.Checked += (s, e) =>
        {
            // Code that sets IsChecked in bulk can raise _suppressTreeCheckEvents, so these
            // handlers skip both the model write and the summary refresh for those changes.
            if (_suppressTreeCheckEvents) return;
            file.IsSelected = true;
            RefreshFileSelectionSummary();
        };
        checkBox.Unchecked += (s, e) =>
        {
            if (_suppressTreeCheckEvents) return;
            file.IsSelected = false;
            RefreshFileSelectionSummary();
        };

        TextBlock nameText = new()
        {
            Text = file.FileName,
            VerticalAlignment = VerticalAlignment.Center
        };

        TextBlock sizeText = new()
        {
            Text = $"  ({file.FileSizeFormatted})",
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.6
        };

        panel.Children.Add(checkBox);
        panel.Children.Add(nameText);
        panel.Children.Add(sizeText);

        return panel;
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        // The dialog opens at the last saved output directory.
        FolderBrowserWindow dialog = new(Settings.Default.LastOutputDirectory)
        {
            Owner = this
        };
        dialog.ConfigureForOutputFolder();

        // A cancelled dialog, or one that returns an empty path, leaves both the text box and the
        // saved setting unchanged.
        if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedPath))
        {
            OutputPathTextBox.Text = dialog.SelectedPath;
            Settings.Default.LastOutputDirectory = dialog.SelectedPath;
            Settings.Default.Save();
        }
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e) => SetAllFilesSelected(true);
    private void DeselectAll_Click(object sender, RoutedEventArgs e) => SetAllFilesSelected(false);

    private void ClearFiles_Click(object sender, RoutedEventArgs e)
    {
        // Drops the loaded model and every tree item, then refreshes the summary so it reflects
        // the empty list.
        _rootFolder = null;
        FileTreeView.Items.Clear();
        RefreshFileSelectionSummary();
        SetIdleStatus(Strings.Main_Ready);
    }

    private void SetAllFilesSelected(bool selected)
    {
        // Nothing is loaded, so there is nothing to select.
        if (_rootFolder is null) return;
        // The model is updated first, then the checkboxes are synced from it, and only then is the
        // summary computed from the updated flags.
        SetFolderFilesSelected(_rootFolder, selected);
        SyncFileTreeCheckboxes();
        RefreshFileSelectionSummary();
    }

    /// <summary>
    /// Walks the whole folder hierarchy, including subfolders that CreateFolderTreeItem left out of
    /// the tree.
    /// </summary>
    private void SetFolderFilesSelected(WpdFolderInfo folder, bool selected)
    {
        foreach (WpdFileInfo file in folder.Files)
            file.IsSelected = selected;
        foreach (WpdFolderInfo subFolder in folder.SubFolders)
            SetFolderFilesSelected(subFolder, selected);
    }

    private void Format_CheckChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressFormatCheck) return;

        if (sender is ToggleButton changed && changed.IsChecked == false && GetSelectedFormats().Count == 0)
        {
            _suppressFormatCheck = true;
            changed.IsChecked = true;
            _suppressFormatCheck = false;
            return;
        }

        UpdateFormatLabel();
    }

    /// <summary>
    /// Structured sources check all three DataPerfect formats, refresh the label and save the
    /// choice. Document sources only set the eight document toggles, and this branch makes no
    /// explicit label call.
    /// </summary>
    private void SelectAllFormats_Click(object sender, MouseButtonEventArgs e)
    {
        if (IsStructuredSource)
        {
            FormatDpCsv.IsChecked = true;
            FormatDpXlsx.IsChecked = true;
            FormatDpSqlite.IsChecked = true;
            UpdateFormatLabel();
            PersistStructuredFormats();
            return;
        }

        FormatDocx.IsChecked = true;
        FormatPdf.IsChecked = true;
        FormatRtf.IsChecked = true;
        FormatTxt.IsChecked = true;
        FormatOdt.IsChecked = true;
        FormatHtml.IsChecked = true;
        FormatMarkdown.IsChecked = true;
        FormatEpub.IsChecked = true;
    }

    private void ClearAllFormats_Click(object sender, MouseButtonEventArgs e)
    {
        if (IsStructuredSource)
        {
            // The flag is raised while formats are unchecked, so an uncheck that leaves nothing
            // selected is not reverted by the handler. XLSX is then checked outside the flag,
            // leaving exactly one format selected.
            _suppressFormatCheck = true;
            FormatDpCsv.IsChecked = false;
            FormatDpSqlite.IsChecked = false;
            _suppressFormatCheck = false;
            FormatDpXlsx.IsChecked = true;
            UpdateFormatLabel();
            PersistStructuredFormats();
            return;
        }

        // Everything except DOCX is unchecked under suppression, then DOCX is checked, so DOCX
        // ends up as the only document format.
        _suppressFormatCheck = true;
        FormatPdf.IsChecked = false;
        FormatRtf.IsChecked = false;
        FormatTxt.IsChecked = false;
        FormatOdt.IsChecked = false;
        FormatHtml.IsChecked = false;
        FormatMarkdown.IsChecked = false;
        FormatEpub.IsChecked = false;
        _suppressFormatCheck = false;
        FormatDocx.IsChecked = true;
        UpdateFormatLabel();
    }

    private void DataPerfectFormat_CheckChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressFormatCheck) return;

        // If unchecking this box would leave no DataPerfect format selected, it is checked again
        // under suppression. Its own Checked event then returns early, and neither the label nor
        // the saved setting changes.
        if (sender is ToggleButton changed && changed.IsChecked == false &&
            GetSelectedDataPerfectFormats() == DataPerfectOutputFormat.None)
        {
            _suppressFormatCheck = true;
            changed.IsChecked = true;
            _suppressFormatCheck = false;
            return;
        }

        UpdateFormatLabel();
        PersistStructuredFormats();
    }

    private void UpdateFormatLabel()
    {
        // Does nothing while the FormatLabel control is null.
        if (FormatLabel is null)
            return;

        if (IsStructuredSource)
        {
            int count = DataPerfectFormatCount(GetSelectedDataPerfectFormats());
            // Structured sources have no all-selected text, so three checked formats show the
            // N-selected text with 3.
            FormatLabel.Text = count switch
            {
                0 => Strings.Main_FormatNoneSelected,
                1 => Strings.Main_FormatOneSelected,
                _ => string.Format(Strings.Main_FormatNSelected, count)
            };
            RefreshOutputPlan();
            return;
        }

        int docCount = GetSelectedFormats().Count;
        FormatLabel.Text = docCount switch
        {
            0 => Strings.Main_FormatNoneSelected,
            1 => Strings.Main_FormatOneSelected,
            8 => Strings.Main_FormatAllSelected,
            _ => string.Format(Strings.Main_FormatNSelected, docCount)
        };
        RefreshOutputPlan();
    }

    /// <summary>
    /// The list follows a fixed order: DOCX, PDF, RTF, TXT, ODT, HTML, Markdown, EPUB. If PDF and
    /// EPUB are checked, the result is [Pdf, Epub].
    /// </summary>
    private List<OutputFormat> GetSelectedFormats()
    {
        List<OutputFormat> formats = [];
        if (FormatDocx?.IsChecked == true) formats.Add(OutputFormat.Docx);
        if (FormatPdf?.IsChecked == true) formats.Add(OutputFormat.Pdf);
        if (FormatRtf?.IsChecked == true) formats.Add(OutputFormat.Rtf);
        if (FormatTxt?.IsChecked == true) formats.Add(OutputFormat.Txt);
        if (FormatOdt?.IsChecked == true) formats.Add(OutputFormat.Odt);
        if (FormatHtml?.IsChecked == true) formats.Add(OutputFormat.Html);
        if (FormatMarkdown?.IsChecked == true) formats.Add(OutputFormat.Markdown);
        if (FormatEpub?.IsChecked == true) formats.Add(OutputFormat.Epub);
        // When no toggle is checked, DOCX is returned, so the list is never empty.
        if (formats.Count == 0)
            formats.Add(OutputFormat.Docx);
        return formats;
    }

    /// <summary>
    /// Combines the checked toggles into a flags value, which is None when none is checked.
    /// </summary>
    private DataPerfectOutputFormat GetSelectedDataPerfectFormats()
    {
        DataPerfectOutputFormat selected = DataPerfectOutputFormat.None;
        if (FormatDpCsv?.IsChecked == true) selected |= DataPerfectOutputFormat.Csv;
        if (FormatDpXlsx?.IsChecked == true) selected |= DataPerfectOutputFormat.Xlsx;
        if (FormatDpSqlite?.IsChecked == true) selected |= DataPerfectOutputFormat.Sqlite;
        return selected;
    }

    /// <summary>
    /// Counts the three known flags, so Csv|Sqlite gives 2.
    /// </summary>
    private static int DataPerfectFormatCount(DataPerfectOutputFormat formats)
    {
        int count = 0;
        if (formats.HasFlag(DataPerfectOutputFormat.Csv)) count++;
        if (formats.HasFlag(DataPerfectOutputFormat.Xlsx)) count++;
        if (formats.HasFlag(DataPerfectOutputFormat.Sqlite)) count++;
        return count;
    }

    /// <summary>
    /// Names are uppercase, for example "CSV,SQLITE" once joined. ApplyStructuredOutputFormats
    /// matches them ignoring case, so a saved value restores the same selection.
    /// </summary>
    private static List<string> DataPerfectFormatNames(DataPerfectOutputFormat formats)
    {
        List<string> names = [];
        if (formats.HasFlag(DataPerfectOutputFormat.Csv)) names.Add("CSV");
        if (formats.HasFlag(DataPerfectOutputFormat.Xlsx)) names.Add("XLSX");
        if (formats.HasFlag(DataPerfectOutputFormat.Sqlite)) names.Add("SQLITE");
        return names;
    }

    private string StructuredFormatSettingValue() =>
        string.Join(",", DataPerfectFormatNames(GetSelectedDataPerfectFormats()));

    private void PersistStructuredFormats()
    {
        // Saving is skipped until _structuredFormatsReady is set.
        if (!_structuredFormatsReady)
            return;

        Settings.Default.LastStructuredOutputFormats = StructuredFormatSettingValue();
        Settings.Default.Save();
    }

    private void ApplyStructuredOutputFormats(string saved)
    {
        if (FormatDpCsv is null || FormatDpXlsx is null || FormatDpSqlite is null)
            return;

        // Tokens are split on commas, trimmed, and emptied of blanks. A null, empty or all-blank
        // value leaves the current checkboxes untouched.
        string[] tokens = (saved ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
            return;

        // The flag is held while restoring, so any check-changed handler this raises returns early
        // and does not re-save or revert the restored state.
        _suppressFormatCheck = true;
        FormatDpCsv.IsChecked = tokens.Contains("csv", StringComparer.OrdinalIgnoreCase);
        FormatDpXlsx.IsChecked = tokens.Contains("xlsx", StringComparer.OrdinalIgnoreCase);
        FormatDpSqlite.IsChecked = tokens.Contains("sqlite", StringComparer.OrdinalIgnoreCase);

        // If no known token was found, for example "foo", XLSX is checked so that at least one
        // format stays selected.
        if (FormatDpCsv.IsChecked != true && FormatDpXlsx.IsChecked != true && FormatDpSqlite.IsChecked != true)
            FormatDpXlsx.IsChecked = true;
        _suppressFormatCheck = false;
    }

    /// <summary>
    /// Takes the first entry in GetSelectedFormats' fixed order, so PDF wins over EPUB. With
    /// nothing checked, it returns Docx.
    /// </summary>
    private OutputFormat GetSelectedFormat() => GetSelectedFormats().First();

    /// <summary>
    /// The first checked radio button in the order Alongside, Replace, Mirror wins. If none is
    /// checked, Alongside is returned.
    /// </summary>
    private OutputMode GetSelectedOutputMode()
    {
        if (ModeAlongside.IsChecked == true) return OutputMode.Alongside;
        if (ModeReplace.IsChecked == true) return OutputMode.Replace;
        if (ModeMirror.IsChecked == true) return OutputMode.Mirror;
        return OutputMode.Alongside;
    }

    private ConflictResolution GetSelectedConflictResolution()
    {
        if (ConflictOverwrite.IsChecked == true) return ConflictResolution.Overwrite;
        if (ConflictSkip.IsChecked == true) return ConflictResolution.Skip;
        // Rename is returned whenever neither Overwrite nor Skip is checked.
        return ConflictResolution.Rename;
    }
}
