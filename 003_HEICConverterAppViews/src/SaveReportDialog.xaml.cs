/*
 * Lets the user pick a folder from a lazily filled tree, plus a file name, and on confirmation
 * exposes the combined .pdf path in SelectedFilePath. The constructor builds two fixed groups,
 * quick-access folders and ready drives. Each folder item keeps its path in Tag and starts with a
 * "Loading..." placeholder child, which LoadSubfolders swaps for real subfolders on first
 * expansion. Selecting a tagged item records it as the current folder and lists its PDF files;
 * clicking one copies its name into the file name box. Callers set InitialDirectory and
 * DefaultFileName before showing, and read SelectedFilePath after ShowDialog returns true.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace HEICConverter.App.Views
{
    /// <summary>
    /// Save Report dialog with tree view folder navigation and file name input.
    /// </summary>
    public partial class SaveReportDialog : Window
    {
        /// <summary>
        /// Gets the full path of the selected save location (folder + filename).
        /// Null if cancelled.
        /// </summary>
        public string? SelectedFilePath { get; private set; }

        /// <summary>
        /// Gets or sets the initial directory to pre-select in the tree.
        /// </summary>
        public string? InitialDirectory { get; set; }

        /// <summary>
        /// Gets or sets the default file name.
        /// </summary>
        public string DefaultFileName { get; set; } = "Report.pdf";

        /// <summary>
        /// Folder that New Folder and Save act on. It is set only when a tree item with a string
        /// Tag is selected, so clicking a group header leaves the previous value in place. Both
        /// buttons refuse to proceed while it is null or empty.
        /// </summary>
        private string? _selectedFolder;

        public SaveReportDialog()
        {
            // Must run before LoadTreeRoots, which adds to FolderTreeView and resolves
            // "ForegroundBrush" through FindResource; both depend on the XAML being loaded.
            InitializeComponent();
            LoadTreeRoots();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Applied here rather than in the constructor, so a value the caller assigns after
            // construction but before showing still takes effect.
            FileNameTextBox.Text = DefaultFileName;

            // Navigate to the initial directory after tree items are loaded
            if (!string.IsNullOrWhiteSpace(InitialDirectory) && Directory.Exists(InitialDirectory))
            {
                // Queued on the dispatcher rather than called inline, so the expansion runs after
                // the current Loaded handling finishes. The tree itself was already built in the
                // constructor.
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Loaded,
                    new Action(() => ExpandAndSelectPath(InitialDirectory)));
            }
        }

        // ID-61: Initialize the tree with quick access folders and drives
        private void LoadTreeRoots()
        {
            // Group headers get no Tag, so selecting one never changes _selectedFolder and they
            // never match a path in ExpandAndSelectPath.
            var quickAccessItem = new TreeViewItem
            {
                Header = CreateTreeItemHeader("⭐", "QUICK ACCESS"),
                IsExpanded = true,
                FontWeight = System.Windows.FontWeights.SemiBold
            };

            // Each entry is skipped silently when its path is empty or does not exist, so the
            // group can end up with fewer than the listed folders.
            AddQuickAccessFolder(quickAccessItem, "🖥️", "Desktop",
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            AddQuickAccessFolder(quickAccessItem, "📄", "Documents",
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            AddQuickAccessFolder(quickAccessItem, "🖼️", "Pictures",
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            AddQuickAccessFolder(quickAccessItem, "⬇️", "Downloads",
                GetDownloadsPath());

            // OneDrive is only offered when the environment variable names an existing directory.
            var oneDrive = Environment.GetEnvironmentVariable("OneDrive");
            if (!string.IsNullOrEmpty(oneDrive) && Directory.Exists(oneDrive))
            {
                AddQuickAccessFolder(quickAccessItem, "☁️", "OneDrive", oneDrive);
            }

            FolderTreeView.Items.Add(quickAccessItem);

            var drivesItem = new TreeViewItem
            {
                Header = CreateTreeItemHeader("💽", "DRIVES"),
                IsExpanded = true,
                FontWeight = System.Windows.FontWeights.SemiBold
            };

            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // Drives that report not ready are left out entirely; no placeholder or item is
                // created for them.
                if (!drive.IsReady)
                {
                    continue;
                }

                // For drive.Name "C:\" this gives "C:", or "C:  (System)" when the volume label is
                // "System".
                string displayName = !string.IsNullOrEmpty(drive.VolumeLabel)
                    ? $"{drive.Name.TrimEnd('\\')}  ({drive.VolumeLabel})"
                    : $"{drive.Name.TrimEnd('\\')}";

                // Tag holds the root with its trailing separator, e.g. "C:\"; ExpandAndSelectPath
                // trims it before comparing.
                var driveItem = new TreeViewItem
                {
                    Header = CreateTreeItemHeader("💾", displayName),
                    Tag = drive.RootDirectory.FullName,
                    Foreground = (System.Windows.Media.Brush)FindResource("ForegroundBrush")
                };

                // Placeholder so the drive shows an expander before its folders are read;
                // FolderItem_Expanded replaces it on first expansion.
                driveItem.Items.Add(new TreeViewItem { Header = "Loading..." });
                driveItem.Expanded += FolderItem_Expanded;

                drivesItem.Items.Add(driveItem);
            }

            FolderTreeView.Items.Add(drivesItem);
        }

        // ID-62: Add a quick access well-known folder entry
        private void AddQuickAccessFolder(TreeViewItem parent, string icon, string name, string path)
        {
            // Returns without adding anything, so an empty path from GetDownloadsPath simply hides
            // the Downloads entry.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return;
            }

            var item = new TreeViewItem
            {
                Header = CreateTreeItemHeader(icon, name),
                Tag = path,
                Foreground = (System.Windows.Media.Brush)FindResource("ForegroundBrush")
            };

            item.Items.Add(new TreeViewItem { Header = "Loading..." });
            item.Expanded += FolderItem_Expanded;
            parent.Items.Add(item);
        }

        private static string GetDownloadsPath()
        {
            try
            {
                // Builds the path as the profile folder plus "Downloads"; on any exception it
                // returns "", which the caller treats as absent.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Downloads");
            }
            catch
            {
                return "";
            }
        }

        private void FolderItem_Expanded(object sender, RoutedEventArgs e)
        {
            if (sender is not TreeViewItem item)
            {
                return;
            }

            // The reload only happens while the single child is the placeholder. Real headers are
            // StackPanels from CreateTreeItemHeader, so their ToString never equals "Loading...".
            // That keeps re-expansion, and Expanded events bubbling up from expanded descendants,
            // from reloading an already filled item.
            if (item.Items.Count == 1
                && item.Items[0] is TreeViewItem placeholder
                && placeholder.Header?.ToString() == "Loading...")
            {
                item.Items.Clear();
                LoadSubfolders(item);
            }
        }

        /// <summary>
        /// Adds one child per visible subfolder of the path in parentItem.Tag. Callers clear the
        /// item first; on a missing Tag or any read failure the item is left with whatever children
        /// it has.
        /// </summary>
        private void LoadSubfolders(TreeViewItem parentItem)
        {
            string? parentPath = parentItem.Tag as string;
            if (string.IsNullOrEmpty(parentPath))
            {
                return;
            }

            try
            {
                // Sorted by folder name using the default string comparer, not by full path.
                var subDirs = Directory.GetDirectories(parentPath)
                    .OrderBy(d => Path.GetFileName(d));

                foreach (var dir in subDirs)
                {
                    try
                    {
                        var dirInfo = new DirectoryInfo(dir);
                        // Hidden and System folders are omitted, so ExpandAndSelectPath cannot
                        // walk through them either.
                        if ((dirInfo.Attributes & FileAttributes.Hidden) != 0 ||
                            (dirInfo.Attributes & FileAttributes.System) != 0)
                        {
                            continue;
                        }

                        var dirItem = new TreeViewItem
                        {
                            Header = CreateTreeItemHeader("📁", dirInfo.Name),
                            Tag = dir,
                            Foreground = (System.Windows.Media.Brush)FindResource("ForegroundBrush")
                        };

                        try
                        {
                            // Only folders that have subfolders get a placeholder and the expand
                            // handler. Leaf folders, and folders whose contents cannot be listed,
                            // show no expander.
                            if (Directory.GetDirectories(dir).Any())
                            {
                                dirItem.Items.Add(new TreeViewItem { Header = "Loading..." });
                                dirItem.Expanded += FolderItem_Expanded;
                            }
                        }
                        catch
                        {
                            // Can't check subdirs - skip placeholder
                        }

                        // Inside the per-folder try, so one inaccessible folder is skipped without
                        // stopping its siblings; the outer catch covers failure to list the parent
                        // itself.
                        parentItem.Items.Add(dirItem);
                    }
                    catch
                    {
                        // Skip subdirectories we can't access
                    }
                }
            }
            catch
            {
                // Unable to read directory - skip
            }
        }

        private StackPanel CreateTreeItemHeader(string icon, string text)
        {
            // The 8-unit right margin separates the icon glyph from the label text.
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            panel.Children.Add(new TextBlock { Text = icon, Margin = new System.Windows.Thickness(0, 0, 8, 0) });
            panel.Children.Add(new TextBlock { Text = text });
            return panel;
        }

        private void FolderTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (FolderTreeView.SelectedItem is not TreeViewItem selected)
            {
                return;
            }

            // Header items carry no path, so selecting one keeps the previous folder and file list
            // unchanged.
            string? path = selected.Tag as string;
            if (path == null)
            {
                return;
            }

            _selectedFolder = path;
            LoadExistingFiles(path);
        }

        // ID-66: Show existing files in selected folder
        private void LoadExistingFiles(string folderPath)
        {
            // Cleared before reading, so an unreadable folder shows an empty list rather than the
            // previous folder's files.
            ExistingFilesList.Items.Clear();

            try
            {
                // Newest first, by last write time.
                var pdfFiles = Directory.GetFiles(folderPath, "*.pdf")
                    .OrderByDescending(f => File.GetLastWriteTime(f))
                    .ToList();

                foreach (var filePath in pdfFiles)
                {
                    var fileInfo = new FileInfo(filePath);
                    ExistingFilesList.Items.Add(new ExistingFileItem
                    {
                        FileName = fileInfo.Name,
                        DateModified = fileInfo.LastWriteTime.ToString("g"),
                        FullPath = fileInfo.FullName
                    });
                }

                // 1 file gives "1 file", 3 give "3 files", and 0 clears the text.
                FileCountText.Text = pdfFiles.Count > 0
                    ? $"{pdfFiles.Count} file{(pdfFiles.Count != 1 ? "s" : "")}"
                    : "";
            }
            catch
            {
                // Unable to read folder contents - that's okay
            }
        }

        // ID-66: Selecting an existing file populates the File Name text box
        private void ExistingFilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the name is copied; Save combines it with _selectedFolder, the folder whose
            // files are listed.
            if (ExistingFilesList.SelectedItem is ExistingFileItem selected)
            {
                FileNameTextBox.Text = selected.FileName;
            }
        }

        /// <summary>
        /// Expands the tree down to fullPath and selects its item if it can be reached. Quick
        /// Access is searched before Drives, and each level's children are loaded on demand. It
        /// stops quietly at the deepest reachable item when a segment is hidden, unreadable or
        /// missing, and swallows any exception.
        /// </summary>
        private void ExpandAndSelectPath(string fullPath)
        {
            try
            {
                // Normalizes to an absolute path without a trailing separator, e.g.
                // "C:\Data\Reports\" becomes "C:\Data\Reports", so it compares equal to the
                // trimmed item paths below.
                fullPath = Path.GetFullPath(fullPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!Directory.Exists(fullPath))
                {
                    return;
                }

                string? driveRoot = Path.GetPathRoot(fullPath);
                if (string.IsNullOrEmpty(driveRoot))
                {
                    return;
                }

                TreeViewItem? currentItem = null;

                // Group items have no Tag, so the match normally comes from their children by
                // prefix. The first child whose path starts fullPath wins, so a path under Desktop
                // resolves through the Quick Access Desktop entry before the drive is tried.
                foreach (var topItem in FolderTreeView.Items.OfType<TreeViewItem>())
                {
                    if (topItem.Tag is string topPath &&
                        string.Equals(topPath.TrimEnd('\\'), driveRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    {
                        currentItem = topItem;
                        break;
                    }

                    foreach (var driveItem in topItem.Items.OfType<TreeViewItem>())
                    {
                        if (driveItem.Tag is string drivePath &&
                            fullPath.StartsWith(drivePath, StringComparison.OrdinalIgnoreCase))
                        {
                            topItem.IsExpanded = true;
                            currentItem = driveItem;
                            break;
                        }
                    }

                    if (currentItem != null)
                    {
                        break;
                    }
                }

                if (currentItem == null)
                {
                    return;
                }

                // The drive Tag "C:\" becomes "C:", which is also the prefix length removed in the
                // loop below.
                string currentPath = (currentItem.Tag as string)?.TrimEnd('\\') ?? "";

                if (string.Equals(currentPath, fullPath, StringComparison.OrdinalIgnoreCase))
                {
                    currentItem.IsSelected = true;
                    return;
                }

                // Walks one segment per pass. For "C:\Data\Reports" starting at "C:", the
                // remainder "Data\Reports" gives segment "Data" and nextPath "C:\Data"; that child
                // becomes current. The next pass gives "C:\Data\Reports", which equals fullPath
                // and is selected.
                while (true)
                {
                    // Loaded directly rather than left to the Expanded handler, because the child
                    // search below needs the real children now. With the placeholder gone, the
                    // handler does nothing when IsExpanded is set.
                    if (currentItem.Items.Count == 1 &&
                        currentItem.Items[0] is TreeViewItem placeholder &&
                        placeholder.Header?.ToString() == "Loading...")
                    {
                        currentItem.Items.Clear();
                        LoadSubfolders(currentItem);
                    }

                    currentItem.IsExpanded = true;

                    // The remainder after the current item's path, with leading separators removed
                    // so the first split entry is the next folder name.
                    string remaining = fullPath.Substring(currentPath.Length)
                        .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    string? nextSegment = remaining.Split(
                            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                            StringSplitOptions.RemoveEmptyEntries)
                        .FirstOrDefault();

                    if (string.IsNullOrEmpty(nextSegment))
                    {
                        break;
                    }

                    // The separator is appended first because combining "C:" with "Data" would
                    // give the drive-relative "C:Data" instead of "C:\Data".
                    string nextPath = Path.Combine(currentPath + Path.DirectorySeparatorChar, nextSegment);

                    // For the last segment the matching child is selected but not expanded; its
                    // selection triggers the file listing.
                    if (string.Equals(nextPath, fullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var child in currentItem.Items.OfType<TreeViewItem>())
                        {
                            if (child.Tag is string childPath &&
                                string.Equals(childPath, fullPath, StringComparison.OrdinalIgnoreCase))
                            {
                                child.IsSelected = true;
                                return;
                            }
                        }
                        break;
                    }

                    TreeViewItem? nextItem = null;
                    foreach (var child in currentItem.Items.OfType<TreeViewItem>())
                    {
                        if (child.Tag is string childPath &&
                            string.Equals(childPath, nextPath, StringComparison.OrdinalIgnoreCase))
                        {
                            nextItem = child;
                            break;
                        }
                    }

                    // No child carries this path, e.g. a hidden or unreadable folder, so the walk
                    // ends with the current item expanded but nothing selected.
                    if (nextItem == null)
                    {
                        break;
                    }

                    currentItem = nextItem;
                    currentPath = nextPath;
                }
            }
            catch
            {
                // Unable to navigate to path
            }
        }

        // ID-64: Create New Folder dialog
        private void NewFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // The new folder is created under the current folder, so one must have been chosen
            // first.
            if (string.IsNullOrEmpty(_selectedFolder))
            {
                System.Windows.MessageBox.Show(
                    "Please select a parent folder first.",
                    "No Folder Selected",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            var dialog = new InputDialog("New Folder", "Enter the name for the new folder:", "")
            {
                Owner = this
            };

            // Nothing happens when the dialog is cancelled or returns blank text.
            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.InputText))
            {
                string folderName = dialog.InputText.Trim();

                // The invalid file-name characters include the directory separators, so the name
                // can only create a single folder directly under the selected one.
                var invalidChars = Path.GetInvalidFileNameChars();
                if (folderName.Any(c => invalidChars.Contains(c)))
                {
                    System.Windows.MessageBox.Show(
                        "Folder name contains invalid characters.",
                        "Invalid Name",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                    return;
                }

                string newFolderPath = Path.Combine(_selectedFolder, folderName);
                try
                {
                    // An existing folder is reported rather than silently reused.
                    if (Directory.Exists(newFolderPath))
                    {
                        System.Windows.MessageBox.Show(
                            "A folder with this name already exists.",
                            "Folder Exists",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Warning);
                        return;
                    }

                    Directory.CreateDirectory(newFolderPath);

                    // The selected item is re-read from disk so the new folder appears, which also
                    // rebuilds any expanded descendants in a collapsed state.
                    if (FolderTreeView.SelectedItem is TreeViewItem selectedItem && selectedItem.Tag is string)
                    {
                        selectedItem.Items.Clear();
                        LoadSubfolders(selectedItem);
                        selectedItem.IsExpanded = true;

                        foreach (var item in selectedItem.Items.OfType<TreeViewItem>())
                        {
                            // Exact, case-sensitive match between the child's path and the created
                            // path, so selecting it moves _selectedFolder into the new folder.
                            if (item.Tag as string == newFolderPath)
                            {
                                item.IsSelected = true;
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while checking, creating or reloading is shown to the user, and
                    // the dialog stays open.
                    System.Windows.MessageBox.Show(
                        $"Failed to create folder: {ex.Message}",
                        "Error",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                }
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_selectedFolder))
            {
                System.Windows.MessageBox.Show(
                    "Please select a folder.",
                    "No Folder Selected",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Surrounding whitespace is trimmed before the name is checked and used.
            string fileName = FileNameTextBox.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(fileName))
            {
                System.Windows.MessageBox.Show(
                    "Please enter a file name.",
                    "No File Name",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // "Report" becomes "Report.pdf", while "Report.PDF" is kept as typed because the check
            // ignores case.
            if (!fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                fileName += ".pdf";
            }

            string fullPath = Path.Combine(_selectedFolder, fileName);

            // Overwriting needs an explicit Yes; answering No leaves the dialog open with the
            // input unchanged.
            if (File.Exists(fullPath))
            {
                var result = System.Windows.MessageBox.Show(
                    $"'{fileName}' already exists. Do you want to replace it?",
                    "Confirm Save",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);

                if (result != System.Windows.MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // SelectedFilePath is set only on this path, so it stays null after Cancel or a closed
            // window. Setting DialogResult requires the window to have been opened with
            // ShowDialog.
            SelectedFilePath = fullPath;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Reports a cancelled dialog to the ShowDialog caller, leaving SelectedFilePath unset.
            DialogResult = false;
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click on the title bar toggles between maximized and normal instead of
            // starting a drag.
            if (e.ClickCount == 2)
            {
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                return;
            }

            // Starts a window drag while the left button is held, the state this
            // MouseLeftButtonDown handler runs in.
            DragMove();
        }
    }

    /// <summary>
    /// Represents an existing PDF file in the current folder.
    /// </summary>
    public class ExistingFileItem
    {
        public string FileName { get; set; } = "";
        /// <summary>
        /// Holds the last write time already formatted with the "g" pattern, a short date and time
        /// in the current culture, so the list can show it as text.
        /// </summary>
        public string DateModified { get; set; } = "";
        public string FullPath { get; set; } = "";
    }
}
