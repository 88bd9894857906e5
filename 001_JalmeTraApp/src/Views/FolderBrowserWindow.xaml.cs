using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace JalmeTra.App.Views;

/// <summary>
/// Picks an existing folder, typed or chosen with the system folder dialog. OK is taken only for a
/// folder that exists.
/// </summary>
public partial class FolderBrowserWindow : Window
{
    public FolderBrowserWindow(string? initialPath)
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        PathBox.Text = initialPath ?? "";
    }

    public string SelectedPath { get; private set; } = "";

    public bool IncludeSubfolders
    {
        get => IncludeSubfoldersBox.IsChecked == true;
        set => IncludeSubfoldersBox.IsChecked = value;
    }

    public void ConfigureForOutputFolder() => Configure("Choose an output folder");

    public void ConfigureForWatchFolder() => Configure("Choose a folder to watch");

    /// <summary>Output and watch folders are taken whole, so the subfolder choice is not offered.</summary>
    private void Configure(string title)
    {
        Title = title;
        IncludeSubfoldersBox.Visibility = Visibility.Collapsed;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = Title };
        if (Directory.Exists(PathBox.Text))
            dialog.InitialDirectory = PathBox.Text;
        if (dialog.ShowDialog(this) == true)
            PathBox.Text = dialog.FolderName;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var path = PathBox.Text.Trim();
        if (!Directory.Exists(path))
        {
            StyledMessageBox.Show("Choose a folder that exists.", Title, MessageBoxButton.OK, MessageBoxImage.Warning, this);
            return;
        }
        SelectedPath = path;
        DialogResult = true;
    }
}
