using System.IO;
using System.Windows;
using JalmeTra.App.Localization;
using JalmeTra.Core.Conversion;
using Microsoft.Win32;

namespace JalmeTra.App.Views;

/// <summary>
/// Lists the source files of one folder to pick from: those with the given extension, else .wpd
/// files and, when detecting by content, files whose header is a WordPerfect one.
/// </summary>
public partial class FileBrowserWindow : Window
{
    private readonly bool _detectByContent;
    private readonly string _extension;

    public FileBrowserWindow(string? initialDir, bool detectByContent, string? extension)
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        _detectByContent = detectByContent && extension is null;
        _extension = extension ?? ".wpd";
        FolderBox.Text = initialDir ?? "";
        ListFiles();
    }

    public List<string> SelectedFiles { get; } = new();

    private void ListFiles()
    {
        var files = new List<FileInfo>();
        try
        {
            if (Directory.Exists(FolderBox.Text))
                files = new DirectoryInfo(FolderBox.Text).EnumerateFiles()
                    .Where(f => f.Extension.Equals(_extension, StringComparison.OrdinalIgnoreCase)
                        || (_detectByContent && DirectoryScanner.IsWpdFileBySignature(f.FullName)))
                    .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        FileList.ItemsSource = files;
        CountText.Text = string.Format(files.Count == 1 ? Strings.FileBrowser_FileCountOne : Strings.FileBrowser_FileCountMany, files.Count);
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog();
        if (Directory.Exists(FolderBox.Text))
            dialog.InitialDirectory = FolderBox.Text;
        if (dialog.ShowDialog(this) != true)
            return;
        FolderBox.Text = dialog.FolderName;
        ListFiles();
    }

    private void FolderBox_LostFocus(object sender, RoutedEventArgs e) => ListFiles();

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var chosen = FileList.SelectedItems.OfType<FileInfo>().Select(f => f.FullName).ToList();
        if (chosen.Count == 0)
            return;
        SelectedFiles.AddRange(chosen);
        DialogResult = true;
    }
}
