/*
 * Wraps the system folder picker and exposes the chosen folder after a confirmed dialog.
 */
using System.Windows;
using Microsoft.Win32;

namespace HEICConverter.App.Helpers;

/// <summary>Picks a folder with the system folder dialog, which always offers a new-folder button.</summary>
public sealed class FolderBrowserDialog
{
    public FolderBrowserDialog()
    {
    }

    public FolderBrowserDialog(bool showNewFolderButton)
    {
    }

    public Window? Owner { get; set; }
    public string? InitialPath { get; set; }
    /// <summary>
    /// Stays empty when the dialog is cancelled or closed, since ShowDialog then returns false or
    /// null.
    /// </summary>
    public string SelectedPath { get; private set; } = "";

    public bool? ShowDialog()
    {
        var dialog = new OpenFolderDialog { InitialDirectory = InitialPath ?? "" };
        var result = Owner != null ? dialog.ShowDialog(Owner) : dialog.ShowDialog();
        if (result == true)
            SelectedPath = dialog.FolderName;
        return result;
    }
}
