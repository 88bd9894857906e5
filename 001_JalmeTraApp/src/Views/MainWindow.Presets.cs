/*
 * Backs the main window's preset, output-plan and shortcut features. The output-plan helpers build
 * per-type rows that leave out files already in the target format, count files and folders
 * recursively, and format byte sizes. Presets flow in two directions: PresetCombo_Changed copies a
 * stored preset onto the window's controls, and SavePreset_Click reads those same controls back
 * into a new preset. Both directions, and deleting a preset, store the name in
 * Settings.Default.LastPresetName, which RefreshPresetDropdown uses to restore the selection. The
 * _suppressPresetChange flag stops that restore from applying the preset a second time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using JalmeTra.App.Localization;
using JalmeTra.Core.Conversion;
using JalmeTra.Core.Services;

namespace JalmeTra.App.Views;

public partial class MainWindow : Window
{
    // ─────────────────────────────────────────────────────────────────
    // Output-plan breakdown helpers
    // ─────────────────────────────────────────────────────────────────
    private static void TryAddTypeRow(
        List<OutputPlanTypeRow> typeRows,
        List<WpdFileInfo> groupFiles,
        string sourceLabel,
        OutputFormat target)
    {
        // A group with no files adds no row.
        if (groupFiles.Count == 0) return;
        // Only files whose path does not already match the target are counted. For example, three
        // source files with one already in the target format give a row listing two files.
        var willConvert = groupFiles
            .Where(f => !OutputFormatExtensions.InputAlreadyMatchesTarget(f.FullPath, target))
            .ToList();
        // If every file already matches the target, no row is added, so the breakdown never shows
        // a zero count.
        if (willConvert.Count == 0) return;
        typeRows.Add(new OutputPlanTypeRow
        {
            Files = willConvert,
            LineText = string.Format(Strings.Main_OutputPlanTypedFormat, willConvert.Count, sourceLabel, OutputFormatLabel(target)),
        });
    }

    /// <summary>Converts a file extension (e.g. ".wpd") to a display label (e.g. "WPD"),
    /// or returns the localized "(no extension)" placeholder for empty/null extensions.</summary>
    private static string ExtLabel(string ext) =>
        string.IsNullOrEmpty(ext) ? Strings.Main_NoExtension : ext.TrimStart('.').ToUpperInvariant();

    /// <summary>
    /// Removes the leading dot and upper-cases the extension returned for the format, so an
    /// extension such as ".pdf" shows as "PDF".
    /// </summary>
    private static string OutputFormatLabel(OutputFormat format) =>
        OutputFormatExtensions.GetExtension(format).TrimStart('.').ToUpperInvariant();

    /// <summary>
    /// Adds to the caller's list without clearing it, depth-first, with each folder's own files
    /// before those of its subfolders.
    /// </summary>
    private static void CollectAllFiles(WpdFolderInfo folder, List<WpdFileInfo> files)
    {
        files.AddRange(folder.Files);
        foreach (var sub in folder.SubFolders)
            CollectAllFiles(sub, files);
    }

    private static string FormatPreviewSize(long bytes)
    {
        // Uses binary thresholds. For example, 1,572,864 bytes is 1.5 × 1,048,576 and shows as
        // "1.5 MB", while 1023 bytes stays "1023 B".
        if (bytes >= 1_048_576)
            return $"{bytes / 1_048_576.0:F1} MB";
        if (bytes >= 1024)
            return $"{bytes / 1024.0:F1} KB";
        return $"{bytes} B";
    }

    private int CountFilesInFolder(WpdFolderInfo folder)
    {
        int count = folder.Files.Count;
        foreach (var sub in folder.SubFolders)
            count += CountFilesInFolder(sub);
        return count;
    }

    private int CountFoldersInFolder(WpdFolderInfo folder)
    {
        // The count includes the starting folder itself, so a folder with two empty subfolders
        // gives 3.
        int count = 1; // this folder
        foreach (var sub in folder.SubFolders)
            count += CountFoldersInFolder(sub);
        return count;
    }

    // ─────────────────────────────────────────────────────────────────
    // Preset handlers
    // ─────────────────────────────────────────────────────────────────
    private void RefreshPresetDropdown()
    {
        // Clearing and refilling the items fires selection changes. The flag makes
        // PresetCombo_Changed ignore them, so rebuilding the list never re-applies a preset to the
        // controls.
        _suppressPresetChange = true;
        PresetCombo.Items.Clear();
        // Index 0 is always the localized "none" placeholder, which is why the search below starts
        // at 1.
        PresetCombo.Items.Add(Strings.Main_PresetNone);

        foreach (var preset in PresetManager.GetAll())
            PresetCombo.Items.Add(preset.Name);

        var last = Settings.Default.LastPresetName;
        // A stored name equal to "(None)" or "None" is treated like an empty one, so the dropdown
        // falls back to the placeholder.
        if (!string.IsNullOrEmpty(last) && !string.Equals(last, "(None)", StringComparison.Ordinal)
            && !string.Equals(last, "None", StringComparison.Ordinal)) // backward compat
        {
            for (int i = 1; i < PresetCombo.Items.Count; i++)
            {
                if (PresetCombo.Items[i]?.ToString() == last)
                {
                    PresetCombo.SelectedIndex = i;
                    break;
                }
            }
        }
        // If nothing matched, for example because the stored preset was deleted, the placeholder
        // is selected.
        if (PresetCombo.SelectedIndex < 0)
            PresetCombo.SelectedIndex = 0;

        _suppressPresetChange = false;
    }

    private void PresetCombo_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Choosing the placeholder leaves all current settings untouched rather than resetting
        // them.
        if (_suppressPresetChange || PresetCombo.SelectedIndex <= 0) return;

        var name = PresetCombo.SelectedItem?.ToString();
        if (string.IsNullOrEmpty(name)) return;

        var preset = PresetManager.GetByName(name);
        if (preset == null) return;

        // Set while the format checkboxes are changed as a batch, then cleared before
        // UpdateFormatLabel is called once for the final state.
        _suppressFormatCheck = true;
        // Formats are matched by their exact names, as SavePreset_Click writes them using the
        // enum's ToString.
        FormatDocx.IsChecked = preset.Formats.Contains("Docx");
        FormatPdf.IsChecked = preset.Formats.Contains("Pdf");
        FormatRtf.IsChecked = preset.Formats.Contains("Rtf");
        FormatTxt.IsChecked = preset.Formats.Contains("Txt");
        FormatOdt.IsChecked = preset.Formats.Contains("Odt");
        FormatHtml.IsChecked = preset.Formats.Contains("Html");
        FormatMarkdown.IsChecked = preset.Formats.Contains("Markdown");
        FormatEpub.IsChecked = preset.Formats.Contains("Epub");
        // A preset with an empty format list falls back to DOCX, so at least one format stays
        // ticked.
        if (!preset.Formats.Any()) FormatDocx.IsChecked = true;
        _suppressFormatCheck = false;
        UpdateFormatLabel();

        // An unrecognized mode leaves the current mode radio as it is. The conflict switch below
        // instead falls back to auto-rename.
        switch (preset.OutputMode)
        {
            case "InPlaceAlongside": ModeAlongside.IsChecked = true; break;
            case "InPlaceReplace": ModeReplace.IsChecked = true; break;
            case "MirrorStructure": ModeMirror.IsChecked = true; break;
        }

        // An empty stored directory keeps whatever path is already in the box.
        if (!string.IsNullOrEmpty(preset.OutputDirectory))
            OutputPathTextBox.Text = preset.OutputDirectory;

        KeepFolderStructureCheckBox.IsChecked = preset.KeepFolderStructure;

        switch (preset.ConflictResolution)
        {
            case "Overwrite": ConflictOverwrite.IsChecked = true; break;
            case "Skip": ConflictSkip.IsChecked = true; break;
            default: ConflictAutoRename.IsChecked = true; break;
        }

        // The default pattern "{name}" is shown as an empty box. SavePreset_Click turns an empty
        // box back into "{name}", so the value survives a save and reload unchanged.
        FilenamePatternBox.Text = preset.FilenamePattern == "{name}" ? "" : preset.FilenamePattern;

        PreserveMetadataCheckBox.IsChecked = preset.PreserveMetadata;
        ExtractMetadataCheckBox.IsChecked = preset.ExtractMetadata;
        MetadataOnlyCheckBox.IsChecked = preset.MetadataOnly;
        EmbedPdfFontsCheckBox.IsChecked = preset.EmbedPdfFonts;
        UseFontMappingsCheckBox.IsChecked = preset.UseFontMappings;

        // Only reached when a real preset was applied, so the placeholder is never stored.
        Settings.Default.LastPresetName = name;
        Settings.Default.Save();
    }

    private void SavePreset_Click(object sender, RoutedEventArgs e)
    {
        // When a preset is selected, its name pre-fills the dialog. Otherwise the dialog starts
        // empty.
        var existingName = PresetCombo.SelectedIndex > 0 ? PresetCombo.SelectedItem?.ToString() : null;
        var dlg = new InputDialog(Strings.Msg_SavePresetTitle, Strings.Msg_SavePresetPrompt, existingName ?? "")
        {
            Owner = this,
        };
        // Cancelling the dialog, or entering only whitespace, saves nothing.
        if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.InputText)) return;

        var preset = new Core.Models.ConversionPreset
        {
            Name = dlg.InputText.Trim(),
            Formats = GetSelectedFormats().Select(f => f.ToString()).ToList(),
            OutputMode = GetSelectedOutputMode().ToString(),
            OutputDirectory = OutputPathTextBox.Text,
            KeepFolderStructure = KeepFolderStructureCheckBox.IsChecked == true,
            ConflictResolution = GetSelectedConflictResolution().ToString(),
            FilenamePattern = string.IsNullOrWhiteSpace(FilenamePatternBox.Text) ? "{name}" : FilenamePatternBox.Text.Trim(),
            PreserveMetadata = PreserveMetadataCheckBox.IsChecked == true,
            ExtractMetadata = ExtractMetadataCheckBox.IsChecked == true,
            MetadataOnly = MetadataOnlyCheckBox.IsChecked == true,
            EmbedPdfFonts = EmbedPdfFontsCheckBox.IsChecked == true,
            UseFontMappings = UseFontMappingsCheckBox.IsChecked == true,
        };

        PresetManager.Save(preset);
        // Stored before the refresh, so RefreshPresetDropdown selects the newly saved preset.
        Settings.Default.LastPresetName = preset.Name;
        Settings.Default.Save();
        RefreshPresetDropdown();
    }

    private void DeletePreset_Click(object sender, RoutedEventArgs e)
    {
        if (PresetCombo.SelectedIndex <= 0) return;
        var name = PresetCombo.SelectedItem?.ToString();
        if (string.IsNullOrEmpty(name)) return;

        var result = StyledMessageBox.Show(
            string.Format(Strings.Msg_DeletePresetFormat, name),
            Strings.Msg_DeletePresetTitle,
            MessageBoxButton.YesNo, MessageBoxImage.Question, this);

        if (result != MessageBoxResult.Yes) return;

        // Clearing the stored name makes the refresh fall back to the placeholder.
        PresetManager.Delete(name);
        Settings.Default.LastPresetName = "";
        Settings.Default.Save();
        RefreshPresetDropdown();
    }

    private ConversionOptions BuildConversionOptions()
    {
        // Mappings are loaded fresh on each call, and only when the checkbox is ticked. Otherwise
        // the options carry an empty list.
        IReadOnlyList<FontMappingEntry> fontMappings = Array.Empty<FontMappingEntry>();
        if (UseFontMappingsCheckBox.IsChecked == true)
            fontMappings = FontMappingService.Load(ProductConfigurations.WordPerfect);

        return new ConversionOptions
        {
            EmbedPdfFonts = EmbedPdfFontsCheckBox.IsChecked == true,
            FontMappings = fontMappings,
        };
    }

    private void EditFontMappings_Click(object sender, RoutedEventArgs e)
    {
        var win = new FontMappingWindow { Owner = this };
        win.ShowDialog();
    }

    private void FilenamePattern_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The handler can run before the preview element exists, for example while the window is
        // still loading.
        if (PatternPreview == null) return;
        var pattern = FilenamePatternBox.Text?.Trim();
        if (string.IsNullOrEmpty(pattern))
        {
            PatternPreview.Text = "";
            return;
        }
        // The preview uses the first selected format. If none is selected, FirstOrDefault passes
        // the enum's default value.
        var fmt = GetSelectedFormats().FirstOrDefault();
        PatternPreview.Text = Strings.Status_PreviewPrefix + FilenamePattern.Preview(pattern, fmt);
    }

    private void InsertPatternToken_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem menuItem)
            return;

        // Each menu item carries its token text in Tag. An item without a tag inserts nothing.
        var token = menuItem.Tag?.ToString();
        if (string.IsNullOrEmpty(token))
            return;

        // The token is inserted at the caret, and the caret is then moved past it so several
        // tokens can be inserted in a row.
        var insertPos = FilenamePatternBox.CaretIndex;
        FilenamePatternBox.Text = FilenamePatternBox.Text.Insert(insertPos, token);
        FilenamePatternBox.CaretIndex = insertPos + token.Length;
        FilenamePatternBox.Focus();
    }

    private void ShowPatternTokenMenu_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The context menu is attached to the TextBox; open it there.
        if (FilenamePatternBox.ContextMenu != null)
        {
            FilenamePatternBox.ContextMenu.PlacementTarget = FilenamePatternBox;
            FilenamePatternBox.ContextMenu.IsOpen = true;
        }
    }

    private void MetadataOnly_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        // Same guard as for the preview: the handler can fire before the format panel exists.
        if (FormatPanel == null) return;

        bool metaOnly = MetadataOnlyCheckBox.IsChecked == true;
        FormatPanel.IsEnabled = !metaOnly;
        FormatPanel.Opacity = metaOnly ? 0.4 : 1.0;
        PreserveMetadataCheckBox.IsEnabled = !metaOnly;
        // Metadata-only is meaningless without extraction, so auto-tick
        // the checkbox and lock it for the duration.
        ExtractMetadataCheckBox.IsChecked = metaOnly ? true : ExtractMetadataCheckBox.IsChecked;
        ExtractMetadataCheckBox.IsEnabled = !metaOnly;
        if (ConvertButton != null)
            ConvertButton.Content = metaOnly ? Strings.Main_ExtractMetadataButton : Strings.Main_ConvertAll;
    }

    private void OpenWatchFolder_Click(object sender, RoutedEventArgs e)
    {
        var win = new WatchFolderWindow { Owner = this };
        win.Show();
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Ctrl+Shift+F — quick browse for a file
        if (e.Key == Key.F && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            BrowseFile_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        // Extra modifiers are not excluded here either, so Ctrl+Shift+O also triggers the browse
        // action.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            switch (e.Key)
            {
                case Key.O:
                    BrowseSource_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.Enter:
                    Convert_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.H:
                    OpenHistory_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.T:
                    // Ctrl+T — Toggle dark / light theme
                    ToggleTheme_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.A:
                    // The select-all handler expects mouse-button arguments, so a left-button
                    // event with a zero timestamp is built for the keyboard shortcut.
                    SelectAllFormats_Click(this, new System.Windows.Input.MouseButtonEventArgs(System.Windows.Input.Mouse.PrimaryDevice, 0, System.Windows.Input.MouseButton.Left));
                    e.Handled = true;
                    break;
            }
        }
    }
}
