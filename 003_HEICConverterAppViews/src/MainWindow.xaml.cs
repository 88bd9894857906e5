/*
 * Collects HEIC files from drag and drop, the picker dialogs, onboarding answers or a command-line
 * folder, groups them by containing folder in _filesByFolder, and shows them as a tree of checked
 * files. UpdateFileTree rebuilds _fileCheckboxes from that grouping, and ConvertButton_Click reads
 * those checkboxes to choose what to convert. Conversion runs in the background, with one pass per
 * selected output format, behind a single progress dialog, and trial limits are applied to the
 * file list. The window also saves its options to Settings, shows license and purchase banners,
 * loads an inline preview, matches the title bar to the theme, shows an update banner and lays out
 * a strip of recent conversion libraries.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using HEICConverter.App.Helpers;
using HEICConverter.Core.Conversion;
using HEICConverter.Core.Preview;
using HEICConverter.Core.Updates;
using HEICConverter.Core.Licensing;
using MessageBox = System.Windows.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

// Fix ambiguity
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using Orientation = System.Windows.Controls.Orientation;

namespace HEICConverter.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs the conversions and must be initialized once (see InitializeAsync) before
    /// ConvertParallelAsync is used.
    /// </summary>
    private readonly ConversionService _conversionService = new();
    private readonly DirectoryScanner _scanner = new();
    /// <summary>
    /// Groups loaded files by containing directory path; the loaders add to it, ClearButton_Click
    /// empties it, and UpdateFileTree draws it. Duplicate full paths inside a folder are never
    /// added.
    /// </summary>
    private readonly Dictionary<string, List<HeicFileInfo>> _filesByFolder = new();
    /// <summary>
    /// Maps each shown file to its checkbox in the tree; UpdateFileTree rebuilds it on every
    /// redraw, and it is the only source of the file list that ConvertButton_Click converts.
    /// </summary>
    private readonly Dictionary<HeicFileInfo, CheckBox> _fileCheckboxes = new();
    /// <summary>
    /// Base folder passed to the conversion service and to library indexing; each loaded path
    /// overwrites it, so after a multi-path load it holds the base of the last path processed.
    /// </summary>
    private string? _rootPath;
    
    // Preview
    private CancellationTokenSource? _previewCts;
    /// <summary>
    /// Produces preview bytes and basic metadata for the inline preview pane; _previewCts cancels
    /// an earlier load when a newer one starts.
    /// </summary>
    private readonly PreviewService _previewService = new();

    // Scanning
    private CancellationTokenSource? _scanCts;
    
    // Initial folder from command line
    private string? _initialFolderPath;
    /// <summary>
    /// Stays empty until CheckForUpdateAsync finds an update; UpdateBanner_Click opens nothing
    /// while it is empty.
    /// </summary>
    private string _updateDownloadUrl = "";
    /// <summary>
    /// Sentinel entry added after the presets in the naming combo; selecting it shows the custom
    /// pattern textbox instead of applying a preset.
    /// </summary>
    private const string CustomPatternLabel = "Custom...";
    /// <summary>
    /// Every recent-library row read by RefreshLibraryRecents; ApplyLibraryRecentsLayout binds only
    /// the leading entries that fit in two rows.
    /// </summary>
    private List<RecentLibraryRow> _libraryRecentRows = [];
    /// <summary>
    /// The column count and visible count last applied to the recents panel; -1 means no layout
    /// applied yet, which forces the next ApplyLibraryRecentsLayout to rebuild.
    /// </summary>
    private int _libraryRecentColumns = -1;
    private int _libraryRecentVisible = -1;

    /// <summary>
    /// Binds the same native function under two names so the attribute value can be passed by
    /// reference as either an int (boolean flag) or a uint (COLORREF colour).
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttributeInt(IntPtr hwnd, int attr, ref int value, int size);

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttributeUint(IntPtr hwnd, int attr, ref uint value, int size);

    /// <summary>
    /// Used only to send WM_NCACTIVATE to force the non-client area, including the title bar, to
    /// repaint after a theme change.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// The order matters: InitializeComponent must run before any named control is touched, and the
    /// persisted folder, formats and naming pattern are restored before the banners and recents are
    /// drawn.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // The window handle does not exist yet, so title bar colouring waits for
        // SourceInitialized, and on-screen checks and the command-line scan wait for Loaded, when
        // size and position are known.
        SourceInitialized += OnSourceInitialized;
        Loaded += OnLoaded;
        
        // Load persisted folder paths
        RestorePersistedFolders();
        
        // Initialize async operations
        InitializeAsync();
        // Draws the license state first; the purchase button setup below then fills in the upgrade
        // buttons.
        UpdateTrialBanner();
        GalroVik.Purchasing.PurchaseFlow.ApplyPurchaseUi(
            BuyButton,
            EnterKeyButton,
            GalroVik.Purchasing.PurchaseFlow.UpgradeButtonTextWithPrice);
        SetupDragDrop();
        
        // Reflect the current theme
        UpdateThemeButton();
        
        // Setup conflict options visibility
        SetupModeChangeHandlers();

        InitializeNamingPattern();
        // Restores the format checkboxes before subscribing their change handlers, so restoring
        // them does not write the setting back.
        RestoreSelectedFormats();
        RefreshLibraryRecents();

        // Setup update checker — always wire toggle from persisted setting,
        // only fire the network check when enabled
        CheckUpdatesToggle.IsChecked = UpdateCheckSettings.CheckOnStartup;
        // The update check is started without awaiting, so the constructor does not block on the
        // network; CheckForUpdateAsync swallows its own errors.
        if (UpdateCheckSettings.CheckOnStartup)
        {
            _ = CheckForUpdateAsync();
        }
    }
    
    /// <summary>
    /// The chained this() runs the full setup first; the folder is only stored here and scanned
    /// later in OnLoaded, so it is read after construction is finished.
    /// </summary>
    public MainWindow(string? folderPath) : this()
    {
        _initialFolderPath = folderPath;
    }
    
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        ApplyTitleBarToMatchTheme();
    }
    
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Ensure the window is 100% on-screen.
        EnsureWindowInBounds();

        // If a folder was passed from command line, auto-scan it
        if (_initialFolderPath != null && Directory.Exists(_initialFolderPath))
        {
            // Passes the folder through the normal loader, so the Add to existing and Include
            // subfolders checkboxes apply to it as they do to a drop.
            LoadFiles([_initialFolderPath]);
        }
    }

    /// <summary>
    /// Ensure the window is on-screen by moving it inside the work area.
    /// Runs at Loaded, after the size and position are known.
    /// </summary>
    private void EnsureWindowInBounds()
    {
        // A maximized window already fills the work area, so its Top and Left are left alone.
        if (WindowState == WindowState.Maximized) return;

        var workArea = SystemParameters.WorkArea;

        // Use actual layout size (Width/Height) — ActualWidth is 0 before first
        // layout pass when the window is non-modal, which causes false out-of-bounds
        double actualWidth = ActualWidth > 0 ? ActualWidth : Width;
        double actualHeight = ActualHeight > 0 ? ActualHeight : Height;
        // Falls back to fixed defaults when neither ActualWidth nor Width gives a positive size,
        // such as when Width is NaN because it was never set.
        if (actualWidth <= 0) actualWidth = 1100;
        if (actualHeight <= 0) actualHeight = 850;

        // Move to top-left if off the screen
        if (Top < workArea.Top) Top = workArea.Top + 10;
        // A window above or left of the work area is pulled in with a 10-pixel margin, before the
        // right and bottom checks below run.
        if (Left < workArea.Left) Left = workArea.Left + 10;

        // Move to fit right edge
        if (Left + actualWidth > workArea.Right)
        {
            // Example: work area right 1920, Left 1000, width 1100 gives 2100 > 1920, so Left
            // becomes 1920 − 1100 − 10 = 810. A window wider than the work area ends up with a
            // Left value beyond the left edge.
            Left = workArea.Right - actualWidth - 10;
        }

        // Move to fit bottom edge
        if (Top + actualHeight > workArea.Bottom)
        {
            Top = workArea.Bottom - actualHeight - 10;
        }
    }

    /// <summary>
    /// Only the output folder is restored here, and only if it still exists on disk; the input
    /// folder is read later by the browse dialogs.
    /// </summary>
    private void RestorePersistedFolders()
    {
        // Restore output folder
        if (!string.IsNullOrWhiteSpace(Settings.Default.LastOutputDirectory) && 
            Directory.Exists(Settings.Default.LastOutputDirectory))
        {
            OutputFolderText.Text = Settings.Default.LastOutputDirectory;
        }
    }

    /// <summary>
    /// The panel's visibility depends on the mode radios and on KeepFolderStructure, so each radio
    /// change re-runs UpdateConflictOptionsVisibility; KeepFolderStructure reaches it through
    /// KeepFolderStructure_Changed.
    /// </summary>
    private void SetupModeChangeHandlers()
    {
        // Show/hide conflict options panel based on mode
        ModeMirror.Checked += (s, e) => UpdateConflictOptionsVisibility();
        // Mirror is the only mode that shows the panel, so both its Checked and Unchecked events
        // are handled; the other radios need only Checked.
        ModeMirror.Unchecked += (s, e) => UpdateConflictOptionsVisibility();
        ModeAlongside.Checked += (s, e) => UpdateConflictOptionsVisibility();
        ModeReplace.Checked += (s, e) => UpdateConflictOptionsVisibility();
    }

    private void KeepFolderStructure_Changed(object sender, RoutedEventArgs e)
    {
        UpdateConflictOptionsVisibility();
    }

    /// <summary>
    /// Show conflict options panel only in Mirror mode when "keep folder structure" is unchecked.
    /// </summary>
    private void UpdateConflictOptionsVisibility()
    {
        // The handlers can run while named elements are still null, for example while XAML is
        // loading, so the method returns until all three exist.
        if (ConflictOptionsPanel == null || ModeMirror == null || KeepFolderStructure == null)
            return;

        // Example: Mirror with KeepFolderStructure unchecked shows the panel; Mirror with it
        // checked, or Alongside or Replace, collapses it. An indeterminate checkbox (IsChecked
        // null) also collapses it, because only false counts.
        ConflictOptionsPanel.Visibility =
            (ModeMirror.IsChecked == true && KeepFolderStructure.IsChecked == false)
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    private void SetupDragDrop()
    {
        AllowDrop = true;
        // Dropped items can be files or folders; LoadFiles sorts them, scanning folders and
        // keeping only HEIC files.
        Drop += (s, e) =>
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var paths = (string[])e.Data.GetData(DataFormats.FileDrop)!;
                LoadFiles(paths);
            }
        };
        // Setting Handled stops the default drag handling; without Copy as the effect the cursor
        // would show that drops are refused.
        DragOver += (s, e) =>
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
    }
    
    /// <summary>
    /// async void because it is called from the constructor; a failed initialization only shows a
    /// warning, and conversion attempts are not blocked here.
    /// </summary>
    private async void InitializeAsync()
    {
        if (!await _conversionService.InitializeAsync())
        {
            MessageBox.Show("ImageMagick not found. The bundled version should be available.", 
                "ImageMagick Required", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Rewrites the banner text and every purchase button from the current license state and Plus
    /// entitlement; it is called again after every purchase, key entry, conversion or collapse
    /// toggle, so each branch must set every element it depends on.
    /// </summary>
    internal void UpdateTrialBanner()
    {
        var status = App.LicenseManager.GetStatus();
        var hasPlus = App.HasPlusEntitlement;
        switch (status.State)
        {
            // A licensed user with Plus sees no marketing and gets the library button; a licensed
            // user without Plus keeps the banner, offers only the Plus upgrade and hides the
            // library button.
            case LicenseState.Licensed:
                if (hasPlus)
                {
                    HidePurchaseMarketingChrome();
                    LibraryFooterButton.Visibility = Visibility.Visible;
                }
                else
                {
                    TrialText.Text = "📚 Standard licensed — add Plus for Conversion Library";
                    BuyButton.Visibility = Visibility.Collapsed;
                    BuyPlusButton.Visibility = Visibility.Visible;
                    BuyPlusButton.Content = GalroVik.Purchasing.PurchaseFlow.PlusUpgradeButtonTextForEntitlement(true);
                    EnterKeyButton.Content = "Enter Plus Key";
                    LibraryFooterButton.Visibility = Visibility.Collapsed;
                    ApplyPurchaseChromeLayout(showMarketing: true);
                }
                break;

            // Example: with 7 remaining of a 10-file limit the banner reads "Trial Mode: 7 of 10
            // files remaining".
            case LicenseState.Trial:
                TrialText.Text = $"Trial Mode: {status.TrialFilesRemaining} of {App.LicenseManager.TrialFileLimit} files remaining";
                ApplyUnlicensedPurchaseButtons();
                LibraryFooterButton.Visibility = Visibility.Collapsed;
                ApplyPurchaseChromeLayout(showMarketing: true);
                break;

            case LicenseState.Expired:
                // Only the expired state paints the banner background; the other branches do not
                // set a background.
                TrialBanner.Background = new SolidColorBrush(Color.FromRgb(248, 215, 218));
                TrialText.Text = "Trial expired. Please purchase a license.";
                ApplyUnlicensedPurchaseButtons();
                LibraryFooterButton.Visibility = Visibility.Collapsed;
                ApplyPurchaseChromeLayout(showMarketing: true);
                break;

            // An unknown license state throws instead of leaving the banner showing stale
            // information.
            default:
                throw new ArgumentOutOfRangeException(nameof(status.State), status.State, null);
        }
    }

    /// <summary>
    /// Shared by the Trial and Expired branches: both the standard and the Plus buy buttons are
    /// shown, with Plus priced for a user without the standard entitlement.
    /// </summary>
    private void ApplyUnlicensedPurchaseButtons()
    {
        BuyButton.Content = GalroVik.Purchasing.PurchaseFlow.UpgradeButtonTextWithPrice;
        BuyButton.Visibility = Visibility.Visible;
        BuyPlusButton.Visibility = Visibility.Visible;
        BuyPlusButton.Content = GalroVik.Purchasing.PurchaseFlow.PlusUpgradeButtonTextForEntitlement(false);
        EnterKeyButton.Content = "Enter License Key";
    }

    /// <summary>Hide unentitled promos and the whole state strip from the primary workflow.</summary>
    private void HidePurchaseMarketingChrome()
    {
        TrialBanner.Visibility = Visibility.Collapsed;
        ShowPurchaseChromeButton.Visibility = Visibility.Collapsed;
        HidePurchaseChromeButton.Visibility = Visibility.Collapsed;
        LearnAboutPlusButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// With showMarketing false everything is hidden; otherwise PurchaseChromeSettings decides
    /// between the full banner with an optional hide button and a collapsed state that only shows
    /// the Show button.
    /// </summary>
    private void ApplyPurchaseChromeLayout(bool showMarketing)
    {
        if (!showMarketing)
        {
            HidePurchaseMarketingChrome();
            return;
        }

        var hideMarketing = HEICConverter.App.Purchasing.PurchaseChromeSettings.ShouldHideUnentitledMarketing;
        ShowPurchaseChromeButton.Visibility = hideMarketing ? Visibility.Visible : Visibility.Collapsed;
        // Learn about Plus is shown only when collapsing is allowed and the marketing is currently
        // expanded.
        LearnAboutPlusButton.Visibility = HEICConverter.App.Purchasing.PurchaseChromeSettings.CanCollapse && !hideMarketing
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (hideMarketing)
        {
            TrialBanner.Visibility = Visibility.Collapsed;
            HidePurchaseChromeButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            TrialBanner.Visibility = Visibility.Visible;
            HidePurchaseChromeButton.Visibility =
                HEICConverter.App.Purchasing.PurchaseChromeSettings.CanCollapse
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The shell opens the page in the default browser; if starting it fails, the address is shown
    /// in a message so it can be copied by hand.
    /// </summary>
    private void LearnAboutPlus_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://vendor.example/conversion-library",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Could not open the Plus page in your browser.\n\nhttps://vendor.example/conversion-library\n\n" + ex.Message,
                "Open browser", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Does nothing when collapsing is not allowed; otherwise stores the collapsed state and
    /// re-runs UpdateTrialBanner so the visibility rules are applied again.
    /// </summary>
    private void HidePurchaseChrome_Click(object sender, RoutedEventArgs e)
    {
        if (!HEICConverter.App.Purchasing.PurchaseChromeSettings.CanCollapse)
            return;

        HEICConverter.App.Purchasing.PurchaseChromeSettings.IsCollapsed = true;
        UpdateTrialBanner();
    }

    private void ShowPurchaseChrome_Click(object sender, RoutedEventArgs e)
    {
        HEICConverter.App.Purchasing.PurchaseChromeSettings.IsCollapsed = false;
        UpdateTrialBanner();
    }

    /// <summary>
    /// Starts in the last input folder if it still exists; a confirmed, non-empty choice is saved
    /// as the new last input folder before scanning.
    /// </summary>
    private void BrowseFolderButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Helpers.FolderBrowserDialog
        {
            Owner = this
        };

        // Set initial directory if available
        if (!string.IsNullOrWhiteSpace(Settings.Default.LastInputDirectory) && 
            Directory.Exists(Settings.Default.LastInputDirectory))
        {
            dialog.InitialPath = Settings.Default.LastInputDirectory;
        }

        // A cancelled dialog or an empty path changes neither the settings nor the loaded files.
        if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedPath))
        {
            Settings.Default.LastInputDirectory = dialog.SelectedPath;
            Settings.Default.Save();
            // Trigger normal folder scan which adds folder node
            LoadFiles([dialog.SelectedPath]);
        }
    }
    
    /// <summary>
    /// Picked files are added as they are rather than by rescanning their folder, so only the
    /// chosen files appear in the tree.
    /// </summary>
    private void BrowseFileButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Helpers.FileSelectorDialog
        {
            Owner = this
        };

        // Set initial directory if available
        if (!string.IsNullOrWhiteSpace(Settings.Default.LastInputDirectory) && 
            Directory.Exists(Settings.Default.LastInputDirectory))
        {
            dialog.InitialPath = Settings.Default.LastInputDirectory;
        }

        // Only the folder of the first selected file is remembered, even if the selection spans
        // several folders.
        if (dialog.ShowDialog() == true && dialog.SelectedFiles.Count > 0)
        {
            // Save parent directory of the first selected file
            var firstFileDir = System.IO.Path.GetDirectoryName(dialog.SelectedFiles[0].FullPath);
            if (!string.IsNullOrEmpty(firstFileDir))
            {
                Settings.Default.LastInputDirectory = firstFileDir;
                Settings.Default.Save();
            }
            // Handle manually selected files correctly (avoid re-scanning entire directory)
            LoadFilesFromSelection(dialog.SelectedFiles);
        }
    }

    /// <summary>
    /// The starting folder comes from the textbox if that folder exists, else from the saved
    /// setting, and none is set when neither exists.
    /// </summary>
    private void BrowseOutputButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Helpers.FolderBrowserDialog(showNewFolderButton: true)
        {
            Owner = this
        };

        // Set initial directory if available (prefer textbox over persisted setting)
        var initialPath = !string.IsNullOrWhiteSpace(OutputFolderText.Text) && 
                         Directory.Exists(OutputFolderText.Text)
            ? OutputFolderText.Text
            : Settings.Default.LastOutputDirectory;
            
        if (!string.IsNullOrWhiteSpace(initialPath) && Directory.Exists(initialPath))
        {
            dialog.InitialPath = initialPath;
        }

        // Choosing a folder also checks Mirror, whose Checked handler updates the conflict options
        // panel.
        if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedPath))
        {
            OutputFolderText.Text = dialog.SelectedPath;
            // Persist the output folder selection
            Settings.Default.LastOutputDirectory = dialog.SelectedPath;
            Settings.Default.Save();
            // Auto-switch to Mirror mode when output folder is set
            ModeMirror.IsChecked = true;
        }
    }

    /// <summary>
    /// Load files from a list of paths (could be files or folders),
    /// grouped by the folder that contains them.
    /// </summary>
    private void LoadFiles(string[] paths)
    {
        // Unless Add to existing is checked, every new load replaces the earlier files instead of
        // adding to them.
        if (AddToExisting.IsChecked != true)
        {
            _filesByFolder.Clear();
            _fileCheckboxes.Clear();
        }

        foreach (var path in paths)
        {
            // Folders are scanned with the Include subfolders setting; files are kept only if they
            // exist and pass the HEIC check, and any other path is ignored without a message.
            if (Directory.Exists(path))
            {
                // Each folder path overwrites _rootPath, so with several dropped folders the last
                // one becomes the base for relative output paths.
                _rootPath = path;
                var includeSubfolders = IncludeSubfolders.IsChecked == true;
                var files = _scanner.ScanDirectory(path, includeSubfolders).ToList();
                foreach (var file in files)
                {
                    var dir = file.Directory;
                    if (!_filesByFolder.ContainsKey(dir))
                        _filesByFolder[dir] = new List<HeicFileInfo>();
                    // A file already listed under the same folder with the same FullPath is
                    // skipped, so loading a folder twice does not duplicate its entries.
                    if (!_filesByFolder[dir].Any(f => f.FullPath == file.FullPath))
                        _filesByFolder[dir].Add(file);
                }
            }
            else if (File.Exists(path) && DirectoryScanner.IsHeicFile(path))
            {
                // For a single file the base is its own folder; GetDirectoryName returns null for
                // a root path, in which case the path itself is used.
                _rootPath = Path.GetDirectoryName(path) ?? path;
                // GetFileInfo can return null, and such a file is skipped.
                var fi = _scanner.GetFileInfo(path, _rootPath);
                if (fi is not null)
                {
                    var dir = fi.Directory;
                    if (!_filesByFolder.ContainsKey(dir))
                        _filesByFolder[dir] = new List<HeicFileInfo>();
                    if (!_filesByFolder[dir].Any(f => f.FullPath == fi.FullPath))
                        _filesByFolder[dir].Add(fi);
                }
            }
        }

        UpdateFileTree();
    }

    /// <summary>
    /// Load files picked in the FileSelectorDialog, grouped by their parent folder.
    /// </summary>
    private void LoadFilesFromSelection(List<HeicFileInfo> files)
    {
        // Unlike LoadFiles, the replace branch also resets _rootPath so the first picked file's
        // folder becomes the base.
        if (AddToExisting.IsChecked != true)
        {
            _filesByFolder.Clear();
            _fileCheckboxes.Clear();
            _rootPath = null;
        }

        foreach (var file in files)
        {
            var dir = file.Directory;
            // When adding to an existing list, the earlier _rootPath is kept; it is set only when
            // nothing has set it yet.
            if (_rootPath == null) _rootPath = dir;
            if (!_filesByFolder.ContainsKey(dir))
                _filesByFolder[dir] = new List<HeicFileInfo>();
            if (!_filesByFolder[dir].Any(f => f.FullPath == file.FullPath))
                _filesByFolder[dir].Add(file);
        }

        UpdateFileTree();
    }

    /// <summary>
    /// Rebuilds the whole tree from _filesByFolder; every file gets a new checkbox that starts
    /// checked, so earlier unchecks are lost on any reload or clear.
    /// </summary>
    private void UpdateFileTree()
    {
        FileTreeView.Items.Clear();
        _fileCheckboxes.Clear();

        // Despite its name this is the sum of the list sizes, that is the total file count;
        // foldersWithFiles is the number of folder groups.
        var totalFolders = _filesByFolder.Values.Sum(f => f.Count);
        var foldersWithFiles = _filesByFolder.Count;

        // Update empty message visibility
        EmptyMessage.Visibility = totalFolders == 0 ? Visibility.Visible : Visibility.Collapsed;
        
        // Update file count
        FileCountText.Text = totalFolders > 0 
            ? $"{totalFolders} file{(totalFolders != 1 ? "s" : "")} found in {foldersWithFiles} folder{(foldersWithFiles != 1 ? "s" : "")}"
            : "";
        
        // Update drop zone summary
        UpdateDropZoneSummary(totalFolders);

        // Folders are sorted by full path and files by name, so the tree order does not depend on
        // the order files were loaded.
        foreach (var kvp in _filesByFolder.OrderBy(k => k.Key))
        {
            // Only the last path segment is shown; for a drive root GetFileName returns an empty
            // string, so the full path is shown instead.
            var relativePath = Path.GetFileName(kvp.Key) ?? kvp.Key;
            if (string.IsNullOrEmpty(relativePath)) relativePath = kvp.Key;

            var folderItem = new TreeViewItem
            {
                Header = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "📁",
                            Margin = new Thickness(0, 0, 8, 0),
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        new TextBlock
                        {
                            Text = relativePath,
                            FontWeight = FontWeights.SemiBold,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    }
                },
                IsExpanded = true
            };

            foreach (var file in kvp.Value.OrderBy(f => f.FileName))
            {
                var fileItem = new TreeViewItem();
                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                
                var checkbox = new CheckBox
                {
                    IsChecked = true,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                // Registers the checkbox under its file, which is how ConvertButton_Click, Select
                // all and Deselect all reach the files.
                _fileCheckboxes[file] = checkbox;
                
                panel.Children.Add(checkbox);
                panel.Children.Add(new TextBlock
                {
                    Text = file.FileName,
                    VerticalAlignment = VerticalAlignment.Center
                });
                panel.Children.Add(new TextBlock
                {
                    Text = $"  ({FormatFileSize(file.FileSize)})",
                    Opacity = 0.6,
                    VerticalAlignment = VerticalAlignment.Center
                });

                fileItem.Header = panel;
                // The file in Tag lets the selection handler and the preview toggle find which
                // file a tree row stands for.
                fileItem.Tag = file;
                folderItem.Items.Add(fileItem);
            }

            FileTreeView.Items.Add(folderItem);
        }

        // Example: 3 files gives "3 files ready to convert", 1 file gives "1 file ready to
        // convert", and none gives "Ready".
        StatusText.Text = totalFolders > 0 ? $"{totalFolders} file{(totalFolders != 1 ? "s" : "")} ready to convert" : "Ready";
    }

    /// <summary>
    /// With files loaded it shows the count, total size and the month range of the files'
    /// last-write times; with none it shows the empty drop zone.
    /// </summary>
    private void UpdateDropZoneSummary(int totalFiles)
    {
        if (totalFiles > 0)
        {
            DropZoneEmpty.Visibility = Visibility.Collapsed;
            DropZoneSummary.Visibility = Visibility.Visible;
            
            var allFiles = _filesByFolder.Values.SelectMany(f => f).ToList();
            SummaryFileCount.Text = totalFiles.ToString();
            SummaryTotalSize.Text = FormatFileSize(allFiles.Sum(f => f.FileSize));
            
            // Date range display
            var minDate = allFiles.Min(f => f.LastWriteTime);
            var maxDate = allFiles.Max(f => f.LastWriteTime);
            // Months are compared by their formatted text; example: March and June 2024 give "Mar
            // 2024 – Jun 2024", while two dates in March 2024 give only "Mar 2024".
            if (minDate.ToString("MMM yyyy") == maxDate.ToString("MMM yyyy"))
            {
                SummaryDateRange.Text = minDate.ToString("MMM yyyy");
            }
            else
            {
                SummaryDateRange.Text = $"{minDate:MMM yyyy} – {maxDate:MMM yyyy}";
            }
        }
        else
        {
            DropZoneEmpty.Visibility = Visibility.Visible;
            DropZoneSummary.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Picks the largest unit the size reaches and formats to one decimal place. Example: 1536
    /// bytes gives "1.5 KB", 5242880 gives "5.0 MB"; anything below 1 MB, even 0, is shown in KB.
    /// </summary>
    private string FormatFileSize(long bytes)
    {
        if (bytes >= 1024 * 1024 * 1024)
            return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
        if (bytes >= 1024 * 1024)
            return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / 1024.0:F1} KB";
    }

    /// <summary>
    /// The preview columns are sized explicitly because hiding the elements alone would leave their
    /// grid columns taking space.
    /// </summary>
    private void PreviewToggle_Changed(object sender, RoutedEventArgs e)
    {
        // Guard against UI update before window is fully loaded
        if (PreviewPane == null) return;

        if (PreviewToggle.IsChecked == true)
        {
            // Ensure splitter and preview have proper widths to be visible (5px and 300px)
            PreviewSplitterCol.Width = new GridLength(5);
            PreviewCol.Width = new GridLength(300);

            PreviewSplitter.Visibility = Visibility.Visible;
            PreviewPane.Visibility = Visibility.Visible;
            // Turning the preview on loads the currently selected file at once instead of waiting
            // for the next selection change.
            if (FileTreeView.SelectedItem is TreeViewItem { Tag: HeicFileInfo file })
            {
                _ = LoadInlinePreviewAsync(file);
            }
        }
        else
        {
            // Collapse columns to zero width so layout reclaims space
            PreviewSplitterCol.Width = new GridLength(0);
            PreviewCol.Width = new GridLength(0);

            PreviewSplitter.Visibility = Visibility.Collapsed;
            PreviewPane.Visibility = Visibility.Collapsed;
            InlinePreviewImage.Source = null;
            // Turning the preview off cancels any load still running, so a late result does not
            // fill the hidden pane.
            _previewCts?.Cancel();
        }
    }

    /// <summary>
    /// While the preview is off, selection changes do not start loading; folder rows have no
    /// HeicFileInfo tag and are ignored.
    /// </summary>
    private void FileTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (PreviewToggle.IsChecked != true) return;
        
        if (e.NewValue is TreeViewItem { Tag: HeicFileInfo file })
        {
            _ = LoadInlinePreviewAsync(file);
        }
    }

    /// <summary>
    /// Fire-and-forget from the UI handlers; every new call cancels the previous one, so rapid
    /// selection changes leave only the latest file's preview.
    /// </summary>
    private async Task LoadInlinePreviewAsync(HeicFileInfo file)
    {
        // Cancel any pending preview load
        _previewCts?.Cancel();
        // A new source is made per load, so cancelling it affects only this load and not the one
        // that replaces it.
        _previewCts = new CancellationTokenSource();
        var token = _previewCts.Token;

        PreviewPlaceholder.Visibility = Visibility.Collapsed;
        PreviewLoading.Visibility = Visibility.Visible;
        InlinePreviewImage.Source = null;

        // Update file info
        PreviewFileName.Text = file.FileName;
        PreviewDimensions.Text = "";
        PreviewSize.Text = FormatFileSize(file.FileSize);

        try
        {
            // Load preview and metadata in parallel.
            var previewTask = _previewService.GeneratePreviewAsync(file.FullPath, maxSize: 600, token);
            var metaTask = _previewService.GetBasicMetadataAsync(file.FullPath, token);
            await Task.WhenAll(previewTask, metaTask);
            // Without this check a load that finished after being replaced could overwrite the
            // newer file's image and text.
            if (token.IsCancellationRequested) return;

            var previewBytes = await previewTask;
            var metadata = await metaTask;

            if (previewBytes != null && previewBytes.Length > 0)
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                using (var ms = new System.IO.MemoryStream(previewBytes))
                {
                    bitmap.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                    // disposed when the using block ends without losing the image.
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = ms;
                    bitmap.EndInit();
                    // Freezing makes the bitmap read-only and shareable across threads.
                    bitmap.Freeze();
                }
                InlinePreviewImage.Source = bitmap;
            }

            // Dimensions are shown only when both are positive; otherwise the text stays blank as
            // set above.
            if (metadata.Width > 0 && metadata.Height > 0)
            {
                PreviewDimensions.Text = $"{metadata.Width} × {metadata.Height}";
            }

            PreviewLoading.Visibility = Visibility.Collapsed;
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Any other failure keeps the loading indicator visible but changes its text;
            // cancellations are ignored without a message.
            PreviewLoading.Text = "Could not load preview";
        }
    }

    /// <summary>
    /// Changes only the checkboxes that exist now; the next tree rebuild checks all files again.
    /// </summary>
    private void SelectAllButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var checkbox in _fileCheckboxes.Values)
            checkbox.IsChecked = true;
    }

    private void DeselectAllButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var checkbox in _fileCheckboxes.Values)
            checkbox.IsChecked = false;
    }

    /// <summary>
    /// Clears both collections and the base path before redrawing, so the tree, counts and drop
    /// zone all return to their empty state.
    /// </summary>
    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        _filesByFolder.Clear();
        _fileCheckboxes.Clear();
        _rootPath = null;
        UpdateFileTree();
    }

    /// <summary>
    /// The title bar is a native area, so after toggling the theme its colours are set through DWM
    /// and a repaint is forced.
    /// </summary>
    private void ThemeButton_Click(object sender, RoutedEventArgs e)
    {
        ThemeManager.ToggleTheme();
        UpdateThemeButton();
        ApplyTitleBarToMatchTheme();
        ForceTitleBarRedraw();
    }
    
    private void UpdateThemeButton()
    {
        ThemeButton.Content = ThemeManager.IsDarkMode ? "☀️ Light" : "🌙 Dark";
    }
    
    /// <summary>
    /// Does nothing until the window handle exists, which is why the constructor defers the first
    /// call to SourceInitialized. The return codes are ignored and any exception is swallowed, so a
    /// system without these attributes keeps its default title bar.
    /// </summary>
    private void ApplyTitleBarToMatchTheme()
    {
        try
        {
            var helper = new WindowInteropHelper(this);
            var hwnd = helper.Handle;
            if (hwnd == IntPtr.Zero) return;

            // Windows DWM attribute ids: 20 turns on the dark title bar, 35 sets the caption
            // colour.
            const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
            const int DWMWA_CAPTION_COLOR = 35;

            int boolSize = sizeof(int);
            int colorSize = sizeof(uint);

            if (ThemeManager.IsDarkMode)
            {
                int value = 1;
                DwmSetWindowAttributeInt(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, boolSize);
                // COLORREF stores bytes as 0x00BBGGRR, so the web colour #0D1117 is written with
                // its red and blue bytes reversed.
                uint captionColor = 0x0017110D; // #0D1117
                DwmSetWindowAttributeUint(hwnd, DWMWA_CAPTION_COLOR, ref captionColor, colorSize);
            }
            else
            {
                int value = 0;
                DwmSetWindowAttributeInt(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, boolSize);
                uint captionColor = 0x00FAF8F6; // #F6F8FA
                DwmSetWindowAttributeUint(hwnd, DWMWA_CAPTION_COLOR, ref captionColor, colorSize);
            }
        }
        catch { }
    }

    /// <summary>
    /// Sending WM_NCACTIVATE with 0 and then 1 draws the frame as inactive and then active, which
    /// makes it repaint with the new colours.
    /// </summary>
    private void ForceTitleBarRedraw()
    {
        try
        {
            var helper = new WindowInteropHelper(this);
            if (helper.Handle == IntPtr.Zero) return;
            const int WM_NCACTIVATE = 0x86;
            SendMessage(helper.Handle, WM_NCACTIVATE, 0, IntPtr.Zero);
            SendMessage(helper.Handle, WM_NCACTIVATE, 1, IntPtr.Zero);
        }
        catch { }
    }

    /// <summary>
    /// After About closes, onboarding can be rerun; a finished wizard applies its answers, and the
    /// banner is refreshed either way.
    /// </summary>
    private void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AboutDialog { Owner = this };
        dialog.ShowDialog();

        if (dialog.RestartOnboardingRequested)
        {
            var wizard = new OnboardingWizardWindow { Owner = this };
            var result = wizard.ShowDialog();
            // Onboarding counts as done if it was finished or if the user chose not to see it
            // again, even after cancelling.
            Settings.Default.OnboardingCompleted = wizard.DontShowAgain || result == true;
            Settings.Default.Save();
            if (result == true)
                ApplyOnboardingAnswers(wizard.Answers);
        }

        UpdateTrialBanner();
    }

    /// <summary>
    /// The button stays disabled while the purchase is awaited so it cannot be started twice;
    /// finally re-enables it even if the purchase throws.
    /// </summary>
    private async void BuyButton_Click(object sender, RoutedEventArgs e)
    {
        BuyButton.IsEnabled = false;
        try
        {
            await GalroVik.Purchasing.PurchaseFlow.StartUpgradeAsync(
                this,
                HEICConverter.App.Purchasing.AppPurchaseSetup.RunStorePurchaseAsync);
            UpdateTrialBanner();
        }
        finally
        {
            BuyButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// ConfigureAwait(true) resumes on the UI thread, which the banner and recents refresh need,
    /// because they touch controls.
    /// </summary>
    private async void BuyPlusButton_Click(object sender, RoutedEventArgs e)
    {
        App.EnsurePreviewConfigured();
        await OpenPlusCheckoutAsync(this).ConfigureAwait(true);
        UpdateTrialBanner();
        RefreshLibraryRecents();
    }

    /// <summary>
    /// Chooses the Plus product by whether the user already has the standard entitlement; internal
    /// so other windows can start the same checkout.
    /// </summary>
    internal static Task OpenPlusCheckoutAsync(Window owner)
    {
        var product = GalroVik.Purchasing.PurchaseFlow.PlusProductForEntitlement(App.HasStandardEntitlement);
        return GalroVik.Purchasing.PurchaseFlow.StartPlusPurchaseAsync(owner, product);
    }

    private void EnterKeyButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new LicenseWindow { Owner = this };
        dialog.ShowDialog();
        UpdateTrialBanner();
        RefreshLibraryRecents();
    }
    
    // Feedback dialog
    private void FeedbackButton_Click(object sender, RoutedEventArgs e)
    {
        var feedbackWindow = new FeedbackWindow { Owner = this };
        feedbackWindow.ShowDialog();
    }

    #region File Formats and Naming Patterns

    /// <summary>
    /// The fixed order JPG, PNG, WEBP, PDF decides the order of the conversion passes and of the
    /// combined "JPG+PNG" label.
    /// </summary>
    private List<OutputFormat> GetSelectedFormats()
    {
        var formats = new List<OutputFormat>();
        if (FormatJpgCheck.IsChecked == true) formats.Add(OutputFormat.Jpg);
        if (FormatPngCheck.IsChecked == true) formats.Add(OutputFormat.Png);
        if (FormatWebpCheck.IsChecked == true) formats.Add(OutputFormat.Webp);
        if (FormatPdfCheck.IsChecked == true) formats.Add(OutputFormat.Pdf);
        return formats;
    }

    /// <summary>
    /// The combo lists every preset followed by the Custom... sentinel, so the sentinel's index is
    /// always items.Length − 1.
    /// </summary>
    private void InitializeNamingPattern()
    {
        // Populate preset combo with sentinel "Custom..." at the end.
        var items = NamingPattern.Presets.Concat(new[] { CustomPatternLabel }).ToArray();
        NamingPatternCombo.ItemsSource = items;

        // Restore saved naming pattern. If the saved value isn't a known preset,
        // treat it as custom and pre-fill the textbox.
        var savedPattern = Settings.Default.NamingPattern;
        // The saved pattern is read before any selection is set, because selecting an item can run
        // NamingPatternCombo_SelectionChanged, which writes NamingPattern; the textbox assignment
        // below then puts the saved custom pattern back.
        var presetIndex = Array.IndexOf(NamingPattern.Presets, savedPattern);
        if (presetIndex >= 0)
        {
            NamingPatternCombo.SelectedIndex = presetIndex;
        }
        else if (!string.IsNullOrEmpty(savedPattern))
        {
            NamingPatternCombo.SelectedIndex = items.Length - 1; // Custom...
            CustomPatternBox.Text = savedPattern;
        }
        else
        {
            NamingPatternCombo.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Restores the format checkboxes from a comma-separated setting, matched without regard to
    /// case, and falls back to JPG when none match.
    /// </summary>
    private void RestoreSelectedFormats()
    {
        // Example: " jpg ,PNG,," splits into "jpg" and "PNG", which check JPG and PNG; a null
        // setting gives an empty array and leaves only the JPG fallback.
        var savedFormats = Settings.Default.SelectedFormats?
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            ?? Array.Empty<string>();
        FormatJpgCheck.IsChecked = savedFormats.Contains("Jpg", StringComparer.OrdinalIgnoreCase);
        FormatPngCheck.IsChecked = savedFormats.Contains("Png", StringComparer.OrdinalIgnoreCase);
        FormatWebpCheck.IsChecked = savedFormats.Contains("Webp", StringComparer.OrdinalIgnoreCase);
        FormatPdfCheck.IsChecked = savedFormats.Contains("Pdf", StringComparer.OrdinalIgnoreCase);

        // Ensure at least one format is selected (default to JPG)
        if (FormatJpgCheck.IsChecked != true && FormatPngCheck.IsChecked != true &&
            FormatWebpCheck.IsChecked != true && FormatPdfCheck.IsChecked != true)
            FormatJpgCheck.IsChecked = true;

        // Save on every change
        FormatJpgCheck.Checked += FormatCheckBox_Changed;
        FormatJpgCheck.Unchecked += FormatCheckBox_Changed;
        FormatPngCheck.Checked += FormatCheckBox_Changed;
        FormatPngCheck.Unchecked += FormatCheckBox_Changed;
        FormatWebpCheck.Checked += FormatCheckBox_Changed;
        FormatWebpCheck.Unchecked += FormatCheckBox_Changed;
        FormatPdfCheck.Checked += FormatCheckBox_Changed;
        FormatPdfCheck.Unchecked += FormatCheckBox_Changed;
    }

    /// <summary>
    /// Keeps at least one format checked and saves the selection as names joined by commas, such as
    /// "Jpg,Webp".
    /// </summary>
    private void FormatCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Ensure at least one format is always selected
        var selected = GetSelectedFormats();
        // Re-checking the box raises Checked, which re-enters this handler with one format
        // selected and saves then, so the early return skips a duplicate save.
        if (selected.Count == 0)
        {
            // Re-check the one the user just unchecked
            if (sender is ToggleButton tb)
            {
                tb.IsChecked = true;
                return;
            }
        }

        Settings.Default.SelectedFormats = string.Join(",", selected.Select(f => f.ToString()));
        Settings.Default.Save();
    }

    /// <summary>
    /// Runs for presets and for the Custom... sentinel; the early returns cover a cleared selection
    /// and the custom panel not existing yet.
    /// </summary>
    private void NamingPatternCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (NamingPatternCombo.SelectedItem is not string selected) return;

        // Hide custom textbox when a preset is selected, show it for "Custom..."
        if (CustomPatternPanel == null) return;
        if (selected == CustomPatternLabel)
        {
            CustomPatternPanel.Visibility = Visibility.Visible;
            // An empty custom pattern is seeded with {name} so a pattern is saved and previewed as
            // soon as Custom is picked.
            if (string.IsNullOrWhiteSpace(CustomPatternBox.Text))
                CustomPatternBox.Text = "{name}";  // sensible default; user replaces
            UpdateNamingPreview(CustomPatternBox.Text);
            Settings.Default.NamingPattern = CustomPatternBox.Text;
            Settings.Default.Save();
            return;
        }

        CustomPatternPanel.Visibility = Visibility.Collapsed;
        UpdateNamingPreview(selected);
        // Presets are saved here. Custom patterns are saved when Custom is picked and from
        // CustomPatternBox_TextChanged on every edit.
        Settings.Default.NamingPattern = selected;
        Settings.Default.Save();
    }

    /// <summary>
    /// Every edit is previewed and saved at once, with no check on the pattern; an empty pattern is
    /// saved as it is.
    /// </summary>
    private void CustomPatternBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var pattern = CustomPatternBox.Text;
        UpdateNamingPreview(pattern);
        Settings.Default.NamingPattern = pattern;
        Settings.Default.Save();
    }

    /// <summary>
    /// Fills the placeholders with sample values; example: "{name}_{counter}" shows "Example:
    /// IMG_4151_0001.jpg". The suffix is always .jpg, whatever formats are checked.
    /// </summary>
    private void UpdateNamingPreview(string pattern)
    {
        if (NamingPreview == null) return;
        var sampleName = pattern
            .Replace("{name}", "IMG_4151")
            .Replace("{date}", DateTime.Now.ToString("yyyy-MM-dd"))
            .Replace("{counter}", "0001");
        NamingPreview.Text = $"Example: {sampleName}.jpg";
    }

    #endregion

    private void HistoryButton_Click(object sender, RoutedEventArgs e)
    {
        var historyWindow = new ConversionHistoryWindow { Owner = this };
        historyWindow.ShowDialog();
    }

    /// <summary>
    /// The watched-folder settings are handled entirely by the dialog; this window only opens it.
    /// </summary>
    private void WatchedFolderButton_Click(object sender, RoutedEventArgs e)
    {
        var settingsWindow = new WatchedFolderSettingsDialog { Owner = this };
        settingsWindow.ShowDialog();
    }

    #region Update Checker

    /// <summary>
    /// The setting is tested before the network call and again after it, so turning updates off
    /// during the request keeps the banner hidden. Any failure leaves the banner hidden with no
    /// message.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        if (!UpdateCheckSettings.CheckOnStartup) return;
        try
        {
            var service = new UpdateService();
            var result = await service.CheckForUpdateAsync();
            // Re-check the setting after the awaited network call — the user
            // may have flipped the checkbox while we were waiting.
            if (result.IsUpdateAvailable && UpdateCheckSettings.CheckOnStartup)
            {
                _updateDownloadUrl = result.DownloadUrl;
                UpdateBannerText.Text = $"HEIC Converter v{result.LatestVersion} is available — click to download";
                UpdateBanner.Visibility = Visibility.Visible;
            }
        }
        catch { }
    }

    /// <summary>
    /// Saves the choice at once; turning it on does not start a check, which only runs at the next
    /// start.
    /// </summary>
    private void CheckUpdatesToggle_Changed(object? sender, RoutedEventArgs e)
    {
        if (CheckUpdatesToggle == null) return;
        var enabled = CheckUpdatesToggle.IsChecked == true;
        UpdateCheckSettings.CheckOnStartup = enabled;

        // If the user opted out, hide any banner we had already shown.
        if (!enabled && UpdateBanner != null)
        {
            UpdateBanner.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Opens the download address only if a check has found an update; Process.Start is not wrapped
    /// here.
    /// </summary>
    private void UpdateBanner_Click(object sender, MouseButtonEventArgs e)
    {
        if (!string.IsNullOrEmpty(_updateDownloadUrl))
        {
            Process.Start(new ProcessStartInfo(_updateDownloadUrl) { UseShellExecute = true });
        }
    }

    #endregion

    /// <summary>
    /// Validates the selection, license, formats and output folder, caps the list at the trial
    /// allowance, runs every format pass in the background behind a modal progress dialog, and then
    /// reports results, queues library indexing and refreshes the banners.
    /// </summary>
    private async void ConvertButton_Click(object sender, RoutedEventArgs e)
    {
        // Only checked files are converted, in the order of the _fileCheckboxes dictionary.
        var filesToConvert = _fileCheckboxes.Where(kvp => kvp.Value.IsChecked == true).Select(kvp => kvp.Key).ToList();
        
        if (filesToConvert.Count == 0)
        {
            MessageBox.Show("Please select files to convert.");
            return;
        }
        // The license gate runs before the format check, so an expired trial sees the license
        // message first.
        if (!App.LicenseManager.CanConvert())
        {
            MessageBox.Show("Trial expired. Please purchase a license.");
            return;
        }

        var formats = GetSelectedFormats();
        if (formats.Count == 0)
        {
            MessageBox.Show("Please select at least one format.");
            return;
        }

        // Replace wins over Mirror, and Alongside is used when neither is checked.
        var mode = ModeReplace.IsChecked == true ? OutputMode.Replace 
            : ModeMirror.IsChecked == true ? OutputMode.Mirror 
            : OutputMode.Alongside;

        // Only Mirror uses an output folder; the other modes pass null, and an empty Mirror folder
        // stops below.
        var outputDir = mode == OutputMode.Mirror ? OutputFolderText.Text : null;
        var keepStructure = KeepFolderStructure.IsChecked == true;
        var preserveMetadata = PreserveMetadata.IsChecked == true;
        var namingPattern = Settings.Default.NamingPattern;

        // Resolve conflict resolution setting (read BEFORE the Task.Run so we can use it inside)
        var conflictResolution = ConflictAutoRename.IsChecked == true
            ? ConflictResolution.AutoRename
            : ConflictSkip.IsChecked == true
                ? ConflictResolution.Skip
                : ConflictResolution.Overwrite;

        // Every option is read on the UI thread here, before any work starts, because the
        // background task must not read controls.
        if (mode == OutputMode.Mirror && string.IsNullOrEmpty(outputDir))
        {
            MessageBox.Show("Please select an output folder.");
            return;
        }

        var status = App.LicenseManager.GetStatus();
        var hitTrialLimit = status.State == LicenseState.Trial && filesToConvert.Count > status.TrialFilesRemaining;
        // Example: a trial with 4 files remaining and 10 checked converts the first 4; the other 6
        // are later reported as skipped with "Trial limit reached".
        var filesToConvert_final = hitTrialLimit
            ? filesToConvert.Take(status.TrialFilesRemaining).ToList()
            : filesToConvert;

        // One progress dialog reused across formats — avoids a flash of blank screen between sequential passes.
        var formatLabel = string.Join("+", formats.Select(f => f.ToString().ToUpper()));
        // Each file is converted once per format, so 4 files and 2 formats give 8 operations for
        // the shared progress bar.
        var totalOps = filesToConvert_final.Count * formats.Count;
        var progressDialog = new ConversionProgressDialog(formatLabel, totalOps) { Owner = this };

        // Progress is created on the UI thread, so its reports are posted back there and can
        // update the dialog directly.
        var progress = new Progress<ParallelConversionProgress>(p => progressDialog.UpdateProgress(p));

        var startTime = DateTime.Now;
        // Assigned by the dialog's Loaded handler once the task ends; it stays null on
        // cancellation or error, which the code after ShowDialog tests.
        ConversionResult? combinedResult = null;

        // Run the conversion in the background, updating the dialog's progress.
        var conversionTask = Task.Run(async () =>
        {
            // Collects successes, failures and skips from every format pass into one result for
            // the completion dialog.
            var aggregated = new ConversionResult();
            // Number of operations finished by earlier passes; example: 4 files give offsets 0, 4
            // and 8 for the first three passes, so the bar counts up across formats.
            var completedOffset = 0;
            var isTrial = App.LicenseManager.GetStatus().State == LicenseState.Trial;

            for (int fi = 0; fi < formats.Count; fi++)
            {
                var format = formats[fi];
                var isFirstPass = fi == 0;

                // Notify the dialog we're moving to a new format so the label and offset update
                progressDialog.Dispatcher.Invoke(() =>
                {
                    // Dialog calls go through its Dispatcher because this code runs on a
                    // thread-pool thread.
                    progressDialog.SetCompletedOffset(completedOffset);
                    progressDialog.SetFormatPass(fi, formats.Count, format.ToString().ToUpper());
                });

                // All passes share the dialog's cancellation token, so cancelling stops the
                // current pass and the following ones.
                var result = await _conversionService.ConvertParallelAsync(
                    filesToConvert_final,
                    // Both write beside the sources, so every pass but the last runs as Alongside and
                    // Replace deletes the originals once, after the last format.
                    format, mode == OutputMode.Replace && fi < formats.Count - 1 ? OutputMode.Alongside : mode,
                    outputDir, _rootPath ?? "", keepStructure, conflictResolution,
                    progress,
                    progressDialog.CancellationToken,
                    preserveMetadata,
                    namingPattern);

                foreach (var f in result.SuccessfulFiles)
                {
                    aggregated.SuccessfulFiles.Add(f);
                    // Each success is queued for the conversion library under a root chosen from
                    // the output folder and _rootPath.
                    App.TryEnqueueLibraryIndex(f.OutputPath, App.ResolveLibraryIndexRoot(outputDir, _rootPath));
                }

                foreach (var f in result.FailedFiles)
                    aggregated.FailedFiles.Add(f);
                foreach (var f in result.SkippedFiles)
                    aggregated.SkippedFiles.Add(f);

                // Trial use is recorded after each pass from the trial flag, whether this is the
                // first pass, and the pass's success count, as TrialPassAccounting decides.
                var passCountForTrial = TrialPassAccounting.FilesToRecord(isTrial, isFirstPass, result.SuccessCount);
                if (passCountForTrial > 0)
                    App.LicenseManager.RecordConversions(passCountForTrial);
                completedOffset += filesToConvert_final.Count;
            }
            return aggregated;
        });

        // Once the dialog is shown, wait for the conversion, mark it complete and close the dialog.
        progressDialog.Loaded += async (_, _) =>
        {
            // Awaiting the task here, after the dialog is shown, means the conversion can start
            // before ShowDialog is called without the dialog missing its completion.
            try
            {
                combinedResult = await conversionTask;
                // Completion is marked and shown briefly before closing, so the bar reaches its
                // full state.
                progressDialog.MarkComplete();

                // Let the user see the final 100% state briefly before closing.
                await Task.Delay(300);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error: {ex.Message}", "Conversion Error");
            }
            finally
            {
                // Closing in finally ends ShowDialog on every outcome, including errors and
                // cancellation.
                progressDialog.Dispatcher.Invoke(progressDialog.Close);
            }
        };

        // ShowDialog blocks here, while still handling window events, until the Loaded handler
        // closes the dialog.
        progressDialog.ShowDialog();

        // The duration includes the short pause before the dialog closes.
        var duration = DateTime.Now - startTime;

        // Results are reported only for a completed, uncancelled run; otherwise only the status
        // text changes.
        if (combinedResult != null && !progressDialog.WasCancelled)
        {
            // Add skipped files for trial that went beyond limit
            var skippedTrialCount = filesToConvert.Count - filesToConvert_final.Count;
            // Files left out by the trial cap are added as skips only after the run, so they
            // appear in the completion report but never reach the service.
            if (skippedTrialCount > 0)
            {
                foreach (var skippedFile in filesToConvert.Skip(filesToConvert_final.Count))
                {
                    combinedResult.SkippedFiles.Add((skippedFile, "Trial limit reached"));
                }
            }
            // The written files' paths are indexed in the background, under the same root used
            // when they were queued.
            App.TryFlushLibraryIndexInBackground(
                combinedResult.SuccessfulFiles.Select(f => f.OutputPath),
                App.ResolveLibraryIndexRoot(outputDir, _rootPath));

            UpdateTrialBanner();
            StatusText.Text = $"Complete: {combinedResult.SuccessCount} converted, {combinedResult.FailureCount} failed";
            // The completion dialog gets only the first format, even when several passes ran.
            CompletionDialog.Show(
                this,
                combinedResult,
                duration,
                outputDir,
                formats[0],
                mode,
                skippedTrialCount);
            UpdateTrialBanner();
            RefreshLibraryRecents();
        }
        else
        {
            // A run that failed with an exception has no result and is not cancelled, so its
            // status returns to "Ready".
            StatusText.Text = progressDialog.WasCancelled ? "Conversion cancelled" : "Ready";
        }
    }

    private void OpenConversionLibrary_Click(object sender, RoutedEventArgs e)
    {
        App.OpenConversionLibrary(this);
    }

    /// <summary>
    /// The clicked element's Tag holds the library's folder path; anything else, or a blank path,
    /// is ignored.
    /// </summary>
    private void OpenRecentLibrary_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string path } || string.IsNullOrWhiteSpace(path))
            return;

        App.OpenConversionLibrary(this, path);
    }

    /// <summary>
    /// Shows the recents card and library button only with Plus; without it the list is left
    /// unchanged.
    /// </summary>
    internal void RefreshLibraryRecents()
    {
        var hasLibrary = App.HasPlusEntitlement;
        LibraryRecentsCard.Visibility = hasLibrary ? Visibility.Visible : Visibility.Collapsed;
        LibraryFooterButton.Visibility = hasLibrary ? Visibility.Visible : Visibility.Collapsed;

        if (!hasLibrary)
        {
            return;
        }

        App.EnsurePreviewConfigured();
        // Missing display names fall back to the folder's last segment with trailing slashes
        // trimmed first; example: "D:\Photos\" is shown as "Photos".
        _libraryRecentRows = GalroVik.Preview.ConversionLibraryHost.GetRecentLibraries(32)
            .Select(entry => new RecentLibraryRow
            {
                DisplayName = string.IsNullOrWhiteSpace(entry.DisplayName)
                    ? System.IO.Path.GetFileName(entry.FolderPath.TrimEnd('\\', '/'))
                    : entry.DisplayName,
                FolderPath = entry.FolderPath,
                MetaLine = BuildRecentMeta(entry.FileCount, entry.LastOpenedUtc)
            })
            .ToList();

        // The cached layout is reset so ApplyLibraryRecentsLayout rebuilds the panel even if the
        // counts match the old list.
        _libraryRecentColumns = -1; // Force layout recalculation
        _libraryRecentVisible = -1;

        var hasRecents = _libraryRecentRows.Count > 0;
        LibraryRecentsEmpty.Visibility = hasRecents ? Visibility.Collapsed : Visibility.Visible;
        LibraryRecentsList.Visibility = hasRecents ? Visibility.Visible : Visibility.Collapsed;
        // Binding the full list here is temporary; ApplyLibraryRecentsLayout rebinds only the
        // entries that fit.
        LibraryRecentsList.ItemsSource = hasRecents ? _libraryRecentRows : null;

        if (hasRecents)
            ApplyLibraryRecentsLayout();
    }

    /// <summary>
    /// Only width changes alter how many entries fit, so height changes are ignored.
    /// </summary>
    private void LibraryRecentsList_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged)
            ApplyLibraryRecentsLayout();
    }

    /// <summary>
    /// Lays out recent libraries as a strip: one row while they fit, otherwise
    /// two rows; entries beyond two rows are not shown.
    /// </summary>
    private void ApplyLibraryRecentsLayout()
    {
        // Returns while there is nothing to show or before layout has given the list a width.
        if (_libraryRecentRows.Count == 0 || LibraryRecentsList.ActualWidth < 1)
            return;

        // Works out columns from the width, then one row when all entries fit and two otherwise.
        // Example: width 600 gives 608 / 208 → 2 columns; 5 recents give capacity 4, so 4 shown in
        // 2 rows of 2. Width 1000 gives 4 columns; 3 recents fit in 1 row of 3.
        var gridWidth = LibraryRecentsList.ActualWidth + 8;
        var maxColumns = Math.Max(1, (int)Math.Floor(gridWidth / 208.0));
        var twoRowCapacity = maxColumns * 2;
        var visibleCount = Math.Min(_libraryRecentRows.Count, twoRowCapacity);
        var rows = visibleCount <= maxColumns ? 1 : 2;
        var columns = visibleCount <= maxColumns
            ? Math.Max(1, visibleCount)
            : Math.Min(maxColumns, (int)Math.Ceiling(visibleCount / 2.0));
        // Skips rebuilding the panel when the resize did not change the column or visible counts,
        // which avoids creating a new template on every pixel of a resize.
        if (columns == _libraryRecentColumns && visibleCount == _libraryRecentVisible)
            return;

        _libraryRecentColumns = columns;
        _libraryRecentVisible = visibleCount;
        LibraryRecentsList.Height = rows == 2 ? 108 : 52;
        LibraryRecentsList.ItemsSource = _libraryRecentRows.Take(visibleCount).ToList();

        // A new UniformGrid template is built each time because the row and column counts are
        // fixed in the template.
        var factory = new FrameworkElementFactory(typeof(UniformGrid));
        factory.SetValue(UniformGrid.RowsProperty, rows);
        factory.SetValue(UniformGrid.ColumnsProperty, columns);
        LibraryRecentsList.ItemsPanel = new ItemsPanelTemplate(factory);
    }

    /// <summary>
    /// Formats the last-opened time in local time with the "g" pattern; a file count is added only
    /// when it is known and positive. Example: 1234 files gives "1,234 file(s) · " plus the stamp,
    /// with grouping from the current culture.
    /// </summary>
    private static string BuildRecentMeta(int? fileCount, DateTimeOffset lastOpenedUtc)
    {
        var localStamp = lastOpenedUtc.ToLocalTime().ToString("g");
        return fileCount is { } n and > 0
            ? $"{n:N0} file(s) · {localStamp}"
            : localStamp;
    }

    /// <summary>
    /// Item bound into the recents list; all three properties are required and set once when the
    /// row is built.
    /// </summary>
    private sealed class RecentLibraryRow
    {
        public required string DisplayName { get; init; }
        public required string FolderPath { get; init; }
        public required string MetaLine { get; init; }
    }

    /// <summary>
    /// Copies onboarding choices into the controls, saves the output folder, loads the chosen paths
    /// and can start a conversion straight away.
    /// </summary>
    internal void ApplyOnboardingAnswers(OnboardingAnswers answers)
    {
        IncludeSubfolders.IsChecked = answers.IncludeSubfolders;
        // Chosen formats are checked first, so unchecking the others never leaves the selection empty.
        if (answers.Formats.Contains(OutputFormat.Jpg)) FormatJpgCheck.IsChecked = true;
        if (answers.Formats.Contains(OutputFormat.Png)) FormatPngCheck.IsChecked = true;
        if (answers.Formats.Contains(OutputFormat.Webp)) FormatWebpCheck.IsChecked = true;
        if (answers.Formats.Contains(OutputFormat.Pdf)) FormatPdfCheck.IsChecked = true;
        // The second set of assignments unchecks formats that were not chosen; if none were
        // chosen, JPG is checked again below.
        FormatJpgCheck.IsChecked = answers.Formats.Contains(OutputFormat.Jpg);
        FormatPngCheck.IsChecked = answers.Formats.Contains(OutputFormat.Png);
        FormatWebpCheck.IsChecked = answers.Formats.Contains(OutputFormat.Webp);
        FormatPdfCheck.IsChecked = answers.Formats.Contains(OutputFormat.Pdf);
        if (GetSelectedFormats().Count == 0)
            FormatJpgCheck.IsChecked = true;

        switch (answers.OutputMode)
        {
            case OutputMode.Alongside: ModeAlongside.IsChecked = true; break;
            case OutputMode.Replace: ModeReplace.IsChecked = true; break;
            case OutputMode.Mirror: ModeMirror.IsChecked = true; break;
            // An unknown mode throws instead of leaving the previous mode selected.
            default: throw new ArgumentOutOfRangeException(nameof(answers.OutputMode), answers.OutputMode, null);
        }

        // A blank output folder leaves the textbox and the saved setting as they were.
        if (!string.IsNullOrWhiteSpace(answers.OutputDirectory))
        {
            OutputFolderText.Text = answers.OutputDirectory;
            Settings.Default.LastOutputDirectory = answers.OutputDirectory;
            Settings.Default.Save();
        }

        // Folders and files go through LoadFiles, so Add to existing and the HEIC filter apply to
        // them as to a drop.
        var paths = answers.Folders.Concat(answers.Files).ToArray();
        if (paths.Length > 0)
            LoadFiles(paths);

        // Calls the Convert handler directly; it is async void, so this method returns once the
        // handler first yields, while the progress dialog is shown.
        if (answers.StartConversion)
            ConvertButton_Click(this, new RoutedEventArgs());
    }
}
