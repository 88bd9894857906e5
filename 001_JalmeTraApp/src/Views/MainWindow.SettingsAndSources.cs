/*
 * Restores the window's conversion options from the application settings store and writes them
 * back, redraws the license banner and purchase buttons from the current license state, and loads
 * source files or folders into the file tree. LoadSavedSettings turns stored strings back into
 * checkbox and radio states and falls back to a default for any unknown value; SaveCurrentSettings
 * writes the same values in the form the loader parses, then calls Save. Every purchase and
 * chrome-toggle handler ends by calling UpdateTrialBanner to redraw the purchase area. Source
 * selection either merges into the existing _rootFolder, when "add to existing" is checked and a
 * root exists, or clears the tree and builds a new root from one file, several files or an async
 * folder scan behind a cancellable overlay, enabling Convert only when files were found.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using GalroVik.Purchasing;
using JalmeTra.App.Localization;
using JalmeTra.App.Purchasing;
using JalmeTra.Core.Conversion;
using JalmeTra.Core.Licensing;

namespace JalmeTra.App.Views;

/// <summary>
/// Main window for WPD Converter application
/// </summary>
public partial class MainWindow : Window
{
    // ===== SETTINGS =====
    
    private void LoadSavedSettings()
    {
        // A null or empty saved directory leaves the text box with whatever value it already
        // holds.
        if (!string.IsNullOrEmpty(Properties.Settings.Default.LastOutputDirectory))
        {
            OutputPathTextBox.Text = Properties.Settings.Default.LastOutputDirectory;
        }
        
        // Load format (comma-separated)
        var savedFormats = Properties.Settings.Default.LastOutputFormats;
        if (!string.IsNullOrEmpty(savedFormats))
        {
            // Entries are trimmed and empty ones dropped, so "Docx, ,Pdf" yields Docx and Pdf. The
            // checks below are exact, case-sensitive matches against the enum names that
            // SaveCurrentSettings writes through ToString.
            var formats = savedFormats.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            FormatDocx.IsChecked = formats.Contains("Docx");
            FormatPdf.IsChecked = formats.Contains("Pdf");
            FormatRtf.IsChecked = formats.Contains("Rtf");
            FormatTxt.IsChecked = formats.Contains("Txt");
            FormatOdt.IsChecked = formats.Contains("Odt");
            FormatHtml.IsChecked = formats.Contains("Html");
            FormatMarkdown.IsChecked = formats.Contains("Markdown");
            FormatEpub.IsChecked = formats.Contains("Epub");

            // Ensure at least one is selected
            if (!formats.Any())
            {
                // Reached only when splitting left nothing, for example a saved value of " , ".
                FormatDocx.IsChecked = true;
            }
        }
        else
        {
            // Default to Docx if nothing saved
            FormatDocx.IsChecked = true;
        }
        
        // Runs after every format box has been set, so the label describes the restored selection.
        UpdateFormatLabel();

        // Load output mode
        var savedMode = Properties.Settings.Default.LastOutputMode;
        // The case strings match GetSelectedOutputMode().ToString() as saved below. An empty or
        // unknown value falls back to the same choice as "InPlaceAlongside".
        switch (savedMode)
        {
            case "InPlaceAlongside":
                ModeAlongside.IsChecked = true;
                break;

            case "InPlaceReplace":
                ModeReplace.IsChecked = true;
                break;

            case "MirrorStructure":
                ModeMirror.IsChecked = true;
                break;

            default:
                ModeAlongside.IsChecked = true;
                break;
        }
        
        // Load conflict resolution
        var savedResolution = Properties.Settings.Default.LastConflictResolution;
        // As with the mode, an empty or unknown stored value selects AutoRename.
        switch (savedResolution)
        {
            case "Overwrite":
                ConflictOverwrite.IsChecked = true;
                break;

            case "Skip":
                ConflictSkip.IsChecked = true;
                break;

            case "AutoRename":
                ConflictAutoRename.IsChecked = true;
                break;

            default:
                ConflictAutoRename.IsChecked = true;
                break;
        }

        KeepFolderStructureCheckBox.IsChecked = Properties.Settings.Default.KeepFolderStructure;
        IncludeSubfoldersCheckBox.IsChecked = Properties.Settings.Default.IncludeSubfolders;
        DetectByContentCheckBox.IsChecked = Properties.Settings.Default.DetectWpdByContent;
        CheckUpdatesToggle.IsChecked = Properties.Settings.Default.CheckForUpdates;

        var savedPattern = Properties.Settings.Default.FilenamePattern;
        // SaveCurrentSettings stores "{name}" when the box is blank, so that value counts as no
        // custom pattern and the box keeps its current text.
        if (!string.IsNullOrEmpty(savedPattern) && savedPattern != "{name}")
        {
            FilenamePatternBox.Text = savedPattern;
        }

        PreserveMetadataCheckBox.IsChecked = Properties.Settings.Default.PreserveMetadata;
        ExtractMetadataCheckBox.IsChecked = Properties.Settings.Default.ExtractMetadata;
        MetadataOnlyCheckBox.IsChecked = Properties.Settings.Default.MetadataOnly;
        EmbedPdfFontsCheckBox.IsChecked = Properties.Settings.Default.EmbedPdfFonts;
        UseFontMappingsCheckBox.IsChecked = Properties.Settings.Default.UseFontMappings;

        // These two calls run only after all the checkbox and radio values above are in place.
        RefreshPresetDropdown();
        UpdateConflictResolutionVisibility();

        var savedLayout = Properties.Settings.Default.LayoutMode;
        // Any stored value other than "Columns" or "Split", including an empty one, gives the
        // stacked layout.
        _layoutMode = savedLayout switch
        {
            "Columns" => LayoutKind.Columns,
            "Split" => LayoutKind.Split,
            _ => LayoutKind.Stacked,
        };
        ApplyLayout(_layoutMode);

        ApplyStructuredOutputFormats(Properties.Settings.Default.LastStructuredOutputFormats);
        // The flag is raised only as the last step, after the structured formats have been
        // applied.
        _structuredFormatsReady = true;
    }
    
    private void SaveCurrentSettings()
    {
        // Two checked formats, Docx and Pdf, are stored as "Docx,Pdf", the comma-separated form
        // LoadSavedSettings splits.
        Properties.Settings.Default.LastOutputFormats = string.Join(",", GetSelectedFormats().Select(f => f.ToString()));
        Properties.Settings.Default.LastStructuredOutputFormats = StructuredFormatSettingValue();
        Properties.Settings.Default.LastOutputMode = GetSelectedOutputMode().ToString();
        Properties.Settings.Default.LastConflictResolution = GetSelectedConflictResolution().ToString();
        Properties.Settings.Default.KeepFolderStructure = KeepFolderStructureCheckBox.IsChecked == true;
        Properties.Settings.Default.IncludeSubfolders = IncludeSubfoldersCheckBox.IsChecked == true;
        Properties.Settings.Default.DetectWpdByContent = DetectByContentCheckBox.IsChecked == true;

        // An empty output path is not written, so the previously saved directory survives.
        if (!string.IsNullOrEmpty(OutputPathTextBox.Text))
        {
            Properties.Settings.Default.LastOutputDirectory = OutputPathTextBox.Text;
        }

        // A null or whitespace-only pattern trims to empty and is stored as "{name}", which the
        // loader treats as the default.
        var pattern = FilenamePatternBox.Text?.Trim();
        Properties.Settings.Default.FilenamePattern = string.IsNullOrEmpty(pattern) ? "{name}" : pattern;
        Properties.Settings.Default.PreserveMetadata = PreserveMetadataCheckBox.IsChecked == true;
        Properties.Settings.Default.ExtractMetadata = ExtractMetadataCheckBox.IsChecked == true;
        Properties.Settings.Default.MetadataOnly = MetadataOnlyCheckBox.IsChecked == true;
        Properties.Settings.Default.EmbedPdfFonts = EmbedPdfFontsCheckBox.IsChecked == true;
        Properties.Settings.Default.UseFontMappings = UseFontMappingsCheckBox.IsChecked == true;

        // The values above only change the in-memory settings object; Save is what persists them
        // for the next start.
        Properties.Settings.Default.Save();
    }

    /// <summary>
    /// Blocks the calling thread on the pricing refresh and swallows any failure, so the labels
    /// fall back to pricing already cached. It then picks the banner text and buttons by license
    /// state: Valid with Plus hides the marketing chrome, Valid without Plus offers only the Plus
    /// upgrade, and Trial and TrialExpired show both purchase buttons. ApplyLibraryChrome runs
    /// after every handled state.
    /// </summary>
    internal void UpdateTrialBanner()
    {
        try
        {
            PurchaseBootstrap.RefreshPricingAsync(default, true).GetAwaiter().GetResult();
        }
        catch
        {
            // Stale cache is fine.
        }

        var status = App.LicenseManager.GetStatus();
        var hasPlusEntitlement = App.HasPlusEntitlement;

        switch (status.State)
        {
            case LicenseState.Valid:
                if (hasPlusEntitlement)
                {
                    // Fully unlocked: hide the trial banner and marketing chrome.
                    HidePurchaseMarketingChrome();
                    // Leaving the switch here skips ApplyPurchaseChromeLayout but still reaches
                    // ApplyLibraryChrome below.
                    break;
                }

                // Each named element is null-checked before use, and a missing one is simply left
                // alone.
                if (TrialBannerText is not null)
                {
                    TrialBannerText.Text = Strings.Main_StandardLicensedBanner;
                    TrialBannerText.ToolTip = Strings.Msg_LibraryBlurb;
                }

                if (BuyLicenseButton is not null)
                {
                    // A standard license is already held, so only the Plus upgrade is offered,
                    // with text for an existing standard holder.
                    BuyLicenseButton.Visibility = Visibility.Collapsed;
                }

                if (BuyPlusLicenseButton is not null)
                {
                    BuyPlusLicenseButton.Visibility = Visibility.Visible;
                    BuyPlusLicenseButton.Content =
                        PurchaseFlow.PlusUpgradeButtonTextForEntitlement(alreadyStandardEntitled: true);
                }

                if (EnterLicenseKeyButton is not null)
                {
                    // In this state the Valid branch decides the key button's visibility itself
                    // from PurchaseFlow.ShowEnterLicenseKey. The unlicensed states leave that to
                    // PurchaseFlow.ApplyPurchaseUi.
                    EnterLicenseKeyButton.Visibility = PurchaseFlow.ShowEnterLicenseKey
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    EnterLicenseKeyButton.Content = Strings.Main_EnterPlusKey;
                }

                ApplyPurchaseChromeLayout(showMarketing: true);
                break;

            case LicenseState.Trial:
                if (TrialBannerText is not null)
                {
                    // The banner is filled with the files remaining and the trial limit, e.g. 3
                    // remaining of a limit of 10.
                    TrialBannerText.Text = string.Format(
                        Strings.Main_TrialBannerFormat,
                        status.TrialFilesRemaining,
                        App.LicenseManager.TrialFileLimit);
                }

                ApplyUnlicensedPurchaseButtons();
                ApplyPurchaseChromeLayout(showMarketing: true);
                break;

            case LicenseState.TrialExpired:
                if (TrialBannerText is not null)
                {
                    TrialBannerText.Text = Strings.Main_TrialExpiredBanner;
                }

                ApplyUnlicensedPurchaseButtons();
                ApplyPurchaseChromeLayout(showMarketing: true);
                break;

            default:
                // Any license state beyond the three handled above throws out of this method
                // before the library chrome is applied.
                throw new ArgumentOutOfRangeException(nameof(status.State), status.State, null);
        }

        ApplyLibraryChrome();
    }

    /// <summary>
    /// Shared by the Trial and TrialExpired states. It shows both purchase buttons with their
    /// unlicensed labels and hands only the enter-key button to PurchaseFlow.ApplyPurchaseUi,
    /// passing null for the buy button.
    /// </summary>
    private void ApplyUnlicensedPurchaseButtons()
    {
        if (BuyLicenseButton is not null)
        {
            BuyLicenseButton.Content = PurchaseFlow.UpgradeButtonTextWithPrice;
            BuyLicenseButton.Visibility = Visibility.Visible;
        }

        if (BuyPlusLicenseButton is not null)
        {
            BuyPlusLicenseButton.Visibility = Visibility.Visible;
            BuyPlusLicenseButton.Content = PurchaseFlow.PlusUpgradeButtonTextForEntitlement(alreadyStandardEntitled: false);
        }

        if (EnterLicenseKeyButton is not null)
        {
            EnterLicenseKeyButton.Content = Strings.Main_EnterKey;
            PurchaseFlow.ApplyPurchaseUi(buy: null, enterKey: EnterLicenseKeyButton);
        }
    }

    /// <summary>Hides the trial banner and the marketing chrome buttons.</summary>
    private void HidePurchaseMarketingChrome()
    {
        TrialBanner.Visibility = Visibility.Collapsed;
        ShowPurchaseChromeButton.Visibility = Visibility.Collapsed;
        HidePurchaseChromeButton.Visibility = Visibility.Collapsed;
        LearnAboutPlusButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Passing false hides everything. With true, the collapsed setting chooses between two
    /// layouts: collapsed shows only the button that re-expands the chrome, while expanded shows
    /// the banner and the learn-more button, plus the hide button only when collapsing is allowed.
    /// </summary>
    private void ApplyPurchaseChromeLayout(bool showMarketing)
    {
        if (!showMarketing)
        {
            HidePurchaseMarketingChrome();
            return;
        }

        var collapsed = PurchaseChromeSettings.ShouldHideUnentitledMarketing;
        ShowPurchaseChromeButton.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;
        LearnAboutPlusButton.Visibility = !collapsed ? Visibility.Visible : Visibility.Collapsed;

        if (collapsed)
        {
            TrialBanner.Visibility = Visibility.Collapsed;
            HidePurchaseChromeButton.Visibility = Visibility.Collapsed;
            return;
        }

        TrialBanner.Visibility = Visibility.Visible;
        HidePurchaseChromeButton.Visibility = PurchaseChromeSettings.CanCollapse
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Does nothing while a conversion is running. Otherwise it opens the marketing address through
    /// the shell's default handler, and any failure is reported in an information box that includes
    /// the address and the error text.
    /// </summary>
    private void LearnAboutPlus_Click(object sender, RoutedEventArgs e)
    {
        if (_isConversionRunning)
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = PlusUpsellWindow.MarketingUrl,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            StyledMessageBox.Show(
                string.Format(Strings.Msg_OpenBrowserFormat, PlusUpsellWindow.MarketingUrl, ex.Message),
                Strings.Msg_OpenBrowserTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                this);
        }
    }

    /// <summary>
    /// Does nothing when collapsing is not allowed. Otherwise it stores the new setting and redraws
    /// the banner so the change takes effect at once.
    /// </summary>
    private void HidePurchaseChrome_Click(object sender, RoutedEventArgs e)
    {
        if (!PurchaseChromeSettings.CanCollapse)
        {
            return;
        }

        PurchaseChromeSettings.IsCollapsed = true;
        UpdateTrialBanner();
    }

    /// <summary>
    /// Expanding has no CanCollapse guard, so it is always allowed.
    /// </summary>
    private void ShowPurchaseChrome_Click(object sender, RoutedEventArgs e)
    {
        PurchaseChromeSettings.IsCollapsed = false;
        UpdateTrialBanner();
    }

    /// <summary>
    /// Sets the enabled state of the purchase-related buttons that exist, leaving
    /// HidePurchaseChromeButton unchanged.
    /// </summary>
    private void SetPurchaseCtasEnabled(bool enabled)
    {
        if (BuyLicenseButton is not null)
        {
            BuyLicenseButton.IsEnabled = enabled;
        }

        if (BuyPlusLicenseButton is not null)
        {
            BuyPlusLicenseButton.IsEnabled = enabled;
        }

        if (LearnAboutPlusButton is not null)
        {
            LearnAboutPlusButton.IsEnabled = enabled;
        }

        if (EnterLicenseKeyButton is not null)
        {
            EnterLicenseKeyButton.IsEnabled = enabled;
        }

        if (ShowPurchaseChromeButton is not null)
        {
            ShowPurchaseChromeButton.IsEnabled = enabled;
        }
    }

    /// <summary>
    /// The handler is async void, so every failure has to be caught here; it is shown as an
    /// information box. ConfigureAwait(true) resumes on the UI thread, which UpdateTrialBanner
    /// needs because it touches controls.
    /// </summary>
    private async void BuyLicense_Click(object sender, RoutedEventArgs e)
    {
        if (_isConversionRunning)
        {
            return;
        }

        try
        {
            await PurchaseFlow
                .StartUpgradeAsync(
                    this,
                    AppPurchaseSetup.RunStorePurchaseAsync,
                    true)
                .ConfigureAwait(true);
            UpdateTrialBanner();
        }
        catch (Exception ex)
        {
            StyledMessageBox.Show(
                string.Format(Strings.Msg_CheckoutErrorFormat, ex.Message),
                GalroVik.Purchasing.Localization.Strings.Purchase_PurchaseTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                this);
        }
    }

    /// <summary>
    /// Ignored during a conversion. App.EnsurePreviewConfigured runs before checkout, and errors
    /// are handled as in BuyLicense_Click but with the Plus checkout message.
    /// </summary>
    private async void BuyPlusLicense_Click(object sender, RoutedEventArgs e)
    {
        if (_isConversionRunning)
        {
            return;
        }

        try
        {
            App.EnsurePreviewConfigured();
            await OpenPlusCheckoutAsync(this).ConfigureAwait(true);
            UpdateTrialBanner();
        }
        catch (Exception ex)
        {
            StyledMessageBox.Show(
                string.Format(Strings.Msg_PlusCheckoutErrorFormat, ex.Message),
                GalroVik.Purchasing.Localization.Strings.Purchase_PurchaseTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                this);
        }
    }

    /// <summary>
    /// The Plus product is picked from App.HasStandardEntitlement, not from the license state that
    /// UpdateTrialBanner reads. No unlock callback is passed, and the trial-key flag is set.
    /// </summary>
    internal static Task OpenPlusCheckoutAsync(Window owner)
    {
        var product = PurchaseFlow.PlusProductForEntitlement(App.HasStandardEntitlement);
        return PurchaseFlow.StartPlusPurchaseAsync(
            owner,
            product,
            onPlusUnlocked: null,
            ensureTrialKey: true);
    }

    /// <summary>
    /// Blocks the caller until the Plus checkout task finishes, and rethrows its exception
    /// directly.
    /// </summary>
    internal static void OpenPlusCheckout(Window owner) =>
        OpenPlusCheckoutAsync(owner).GetAwaiter().GetResult();

    // ===== SOURCE SELECTION =====

    private void BrowseSource_Click(object sender, RoutedEventArgs e)
    {
        // The dialog opens at the last source directory and receives the current
        // include-subfolders choice.
        var dlg = new FolderBrowserWindow(Properties.Settings.Default.LastSourceDirectory)
        {
            Owner = this,
            IncludeSubfolders = IncludeSubfoldersCheckBox.IsChecked == true
        };

        if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedPath))
        {
            // The chosen folder is saved before scanning starts, so it persists even if the scan
            // is later stopped.
            Properties.Settings.Default.LastSourceDirectory = dlg.SelectedPath;
            Properties.Settings.Default.Save();
            
            // Check if we should add to existing selection
            if (AddToExistingCheckBox.IsChecked == true && _rootFolder is not null)
            {
                // Merges into the existing selection only when a root is already loaded; otherwise
                // the folder replaces it through a fresh scan.
                AddFolderToExistingSelection(dlg.SelectedPath);
            }
            else
            {
                ScanDirectory(dlg.SelectedPath);
            }
        }
    }

    private void BrowseFile_Click(object sender, RoutedEventArgs e)
    {
        // Content detection is requested only for non-structured sources with the checkbox ticked.
        // The extension filter is ".str" for DataPerfect sources, ".nb" for notebook sources, and
        // none otherwise.
        var dlg = new FileBrowserWindow(
            Properties.Settings.Default.LastSourceDirectory,
            !IsStructuredSource && DetectByContentCheckBox.IsChecked == true,
            IsDataPerfectSource ? ".str"
                : IsNotebookSource ? ".nb" : null)
        {
            Owner = this
        };

        if (dlg.ShowDialog() == true && dlg.SelectedFiles.Count > 0)
        {
            var files = dlg.SelectedFiles;
            // The directory of the first selected file becomes the next starting directory, or ""
            // when it has no directory part.
            var lastDir = Path.GetDirectoryName(files[0]) ?? "";
            Properties.Settings.Default.LastSourceDirectory = lastDir;
            Properties.Settings.Default.Save();

            // Check if we should add to existing selection
            if (AddToExistingCheckBox.IsChecked == true && _rootFolder is not null)
            {
                AddFilesToExistingSelection(files);
            }
            else
            {
                // A single file gets its own root, while several files are grouped by directory.
                if (files.Count == 1)
                {
                    LoadSingleFile(files[0]);
                }
                else
                {
                    LoadMultipleFiles(files);
                }
            }
        }
    }

    private async void AddFolderToExistingSelection(string folderPath)
    {
        // Both wrappers feed the shared merge method, which takes files first and folders second.
        await AddToExistingSelectionAsync([], [folderPath]).ConfigureAwait(true);
    }

    private async void AddFilesToExistingSelection(List<string> filePaths)
    {
        await AddToExistingSelectionAsync(filePaths, []).ConfigureAwait(true);
    }

    private void LoadMultipleFiles(List<string> filePaths)
    {
        SetIdleStatus(Strings.Status_LoadingFiles);
        ConvertButton.IsEnabled = false;
        FileTreeView.Items.Clear();
        
        // Group files by directory
        var filesByDir = filePaths.GroupBy(f => Path.GetDirectoryName(f) ?? "").ToDictionary(
            g => g.Key,
            g => g.ToList());
        
        // Each parent directory becomes one flat folder holding its files, all selected, with no
        // subfolders.
        var folders = new List<WpdFolderInfo>();
        foreach (var (folderPath, files) in filesByDir)
        {
            var folder = new WpdFolderInfo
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
                SubFolders = []
            };
            folders.Add(folder);
        }

        // If only one folder, use it as root; otherwise create a virtual root
        if (folders.Count == 1)
        {
            // With one directory that folder is the root. With several, a virtual root named by
            // the selected-files string borrows the first group's path and holds the groups as
            // subfolders; for example a\x, a\y and b\z give two subfolders and 3 files.
            _rootFolder = folders[0];
        }
        else
        {
            _rootFolder = new WpdFolderInfo
            {
                FolderName = Strings.Status_SelectedFiles,
                FullPath = folders[0].FullPath,
                RelativePath = "",
                IsExpanded = true,
                Files = [],
                SubFolders = folders
            };
        }

        // The count is taken from the tree, so under a virtual root it adds up the files in every
        // subfolder.
        var totalFiles = CountFilesInFolder(_rootFolder);
        UpdateSourceFileCount(totalFiles);
        FileCountText.Text = string.Format(Strings.Main_FilesSelectedFormat, totalFiles);
        
        PopulateTreeView(_rootFolder);
        ConvertButton.IsEnabled = totalFiles > 0;
        SetIdleStatus(Strings.Main_Ready);
    }

    private void LoadSingleFile(string filePath)
    {
        SetIdleStatus(Strings.Status_LoadingFile);
        ConvertButton.IsEnabled = false;
        FileTreeView.Items.Clear();

        var fileInfo = new FileInfo(filePath);
        // When the file is missing, the count is reset to 0, Convert stays disabled and
        // _rootFolder keeps its previous value.
        if (!fileInfo.Exists)
        {
            UpdateSourceFileCount(0);
            FileCountText.Text = Strings.Status_FileNotFound;
            SetIdleStatus(Strings.Main_Ready);
            return;
        }

        // A null directory name becomes "", which then also becomes the root folder's name and
        // path.
        var dir = fileInfo.DirectoryName ?? "";
        var wpdFile = new WpdFileInfo
        {
            FileName = fileInfo.Name,
            FullPath = filePath,
            RelativePath = fileInfo.Name,
            Directory = dir,
            FileSize = fileInfo.Length,
            IsSelected = true
        };

        _rootFolder = new WpdFolderInfo
        {
            FolderName = Path.GetFileName(dir),
            FullPath = dir,
            RelativePath = "",
            IsExpanded = true,
            Files = [wpdFile],
            SubFolders = []
        };

        UpdateSourceFileCount(1);
        FileCountText.Text = Strings.Main_OneFileSelected;
        
        PopulateTreeView(_rootFolder);
        ConvertButton.IsEnabled = true;
        SetIdleStatus(Strings.Main_Ready);
    }

    /// <summary>
    /// Any earlier scan source is cancelled and disposed before a new one is created, so a scan
    /// that is still running observes the cancellation. The returned token belongs to the new
    /// source.
    /// </summary>
    private CancellationToken ShowScanningIndicator(string? message = null)
    {
        message ??= Strings.Status_ScanningForFiles;
        
        _scanCancellationTokenSource?.Cancel();
        _scanCancellationTokenSource?.Dispose();
        _scanCancellationTokenSource = new CancellationTokenSource();
        
        ScanningStatusText.Text = message;
        ScanningDetailText.Text = "";
        StopScanButton.IsEnabled = true;
        ScanningOverlay.Visibility = Visibility.Visible;
        
        return _scanCancellationTokenSource.Token;
    }

    /// <summary>
    /// Clearing the field makes a later Stop click a no-op through the null-conditional call.
    /// </summary>
    private void HideScanningIndicator()
    {
        ScanningOverlay.Visibility = Visibility.Collapsed;
        _scanCancellationTokenSource?.Dispose();
        _scanCancellationTokenSource = null;
    }

    /// <summary>
    /// This only requests cancellation. The overlay stays up until the scan returns and
    /// HideScanningIndicator runs.
    /// </summary>
    private void StopScan_Click(object sender, RoutedEventArgs e)
    {
        _scanCancellationTokenSource?.Cancel();
        StopScanButton.IsEnabled = false;
        ScanningStatusText.Text = Strings.Status_Stopping;
    }

    /// <summary>
    /// Clears the tree, shows the overlay, awaits the scan and then either loads the resulting root
    /// or explains why nothing was loaded.
    /// </summary>
    private async void ScanDirectory(string path)
    {
        SetIdleStatus(Strings.Status_Scanning);
        ConvertButton.IsEnabled = false;
        FileTreeView.Items.Clear();
        
        var includeSubfolders = IncludeSubfoldersCheckBox.IsChecked == true;
        
        // Show scanning overlay with appropriate message
        var ct = includeSubfolders
            ? ShowScanningIndicator(Strings.Main_ScanningSubfolders)
            : ShowScanningIndicator(Strings.Status_ScanningFolder);

        JalmeTra.Core.Conversion.ScanResult result;

        // Progress<T> posts its callback to the context where it was created, here the UI thread,
        // so the callback may update controls.
        var progress = new Progress<string>(msg =>
        {
            var localized = LocalizeScanProgress(msg);
            SetIdleStatus(localized);
            ScanningDetailText.Text = localized;
        });

        result = await ScanSourceAsync(path, includeSubfolders, progress, ct).ConfigureAwait(true);

        HideScanningIndicator();

        // A result counts only when it succeeded, has a root and contains at least one file.
        // Anything else clears _rootFolder.
        if (result.Success && result.RootFolder is not null && result.TotalFiles > 0)
        {
            _rootFolder = result.RootFolder;
            UpdateSourceFileCount(result.TotalFiles);
            FileCountText.Text = string.Format(Strings.Main_FilesFoundFormat, result.TotalFiles, result.TotalFolders);
            PopulateTreeView(result.RootFolder);
            ConvertButton.IsEnabled = true;
            SetIdleStatus(Strings.Main_Ready);
        }
        else
        {
            _rootFolder = null;
            UpdateSourceFileCount(0);
            // A success with no files gets the source-specific "none found" text. A failure that
            // was not cancelled shows the scan's error, or a generic message when it has none. A
            // failure after cancellation reports that the scan was stopped.
            FileCountText.Text = (result.Success || !ct.IsCancellationRequested)
                ? result.Success
                    ? IsDataPerfectSource
                        ? Strings.Status_NoStrInFolder
                        : IsNotebookSource
                            ? Strings.Status_NoNbInFolder
                            : Strings.Status_NoWpdInFolder
                    : result.Error ?? Strings.Main_NoFilesFound
                : Strings.Status_ScanStopped;
            SetIdleStatus(Strings.Main_Ready);
        }
    }

    /// <summary>
    /// Messages that begin with the core prefix are rewritten, so prefix plus "C:\Docs" becomes the
    /// localized scanning text for "C:\Docs". All other messages pass through unchanged. The prefix
    /// is matched ordinally.
    /// </summary>
    private static string LocalizeScanProgress(string message)
    {
        if (!message.StartsWith(CoreScanProgressPrefix, StringComparison.Ordinal))
        {
            return message;
        }

        var path = message[CoreScanProgressPrefix.Length..];
        return string.Format(Strings.Status_ScanningPathFormat, path);
    }

    // ===== TREE VIEW =====

    private void PopulateTreeView(WpdFolderInfo folder)
    {
        var item = CreateFolderTreeItem(folder);
        FileTreeView.Items.Add(item);
        // The item is expanded after it has been added to the tree view.
        item.IsExpanded = true;
    }
}
