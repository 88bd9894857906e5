/*
 * Shows a multi-select open dialog filtered to HEIC and HEIF files. Each accepted path becomes a
 * file record relative to InitialPath.
 */
using System.Windows;
using HEICConverter.Core.Conversion;
using Microsoft.Win32;

namespace HEICConverter.App.Helpers;

/// <summary>Picks HEIC and HEIF files with the system file dialog.</summary>
public sealed class FileSelectorDialog
{
    public Window? Owner { get; set; }
    public string? InitialPath { get; set; }
    /// <summary>
    /// Filled only after a confirmed dialog. Each successful call appends, so earlier picks stay in
    /// the list.
    /// </summary>
    public List<HeicFileInfo> SelectedFiles { get; } = new();

    public bool? ShowDialog()
    {
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            InitialDirectory = InitialPath ?? "",
            Filter = "HEIC images (*.heic;*.heif)|*.heic;*.heif"
        };
        var result = Owner != null ? dialog.ShowDialog(Owner) : dialog.ShowDialog();
        if (result == true)
        {
            var scanner = new DirectoryScanner();
            // Paths are checked again with the scanner's HEIC test, and an empty base is used when
            // InitialPath is unset.
            SelectedFiles.AddRange(dialog.FileNames.Where(DirectoryScanner.IsHeicFile)
                .Select(f => scanner.GetFileInfo(f, InitialPath ?? "")));
        }
        return result;
    }
}
