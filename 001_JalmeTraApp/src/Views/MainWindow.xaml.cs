/*
 * Hosts the converter's main window: it arranges the source, summary, files and output sections in
 * one of three layouts, persists window placement and layout choice, and runs startup. On load it
 * sets up the purchase and trial UI, initializes the conversion engine, restores saved settings
 * and starts a background update check. It then either opens a startup path or offers the
 * onboarding tour. Layout switching reparents the same section elements into per-layout slots
 * rather than building separate copies, and the stacked layout can fold the source card into a
 * slim bar once files are loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using JalmeTra.Core.Conversion;
using JalmeTra.Core.Services;
using JalmeTra.App.Services;
using JalmeTra.App.Store;
using JalmeTra.App.Localization;
using GalroVik.Purchasing;
using GalroVik.Preview;

namespace JalmeTra.App.Views;

public partial class MainWindow : Window
{
    private readonly DirectoryScanner _scanner;
    private readonly ConversionService _conversionService;
    /// <summary>
    /// Root of the scanned tree; the stacked-collapse logic and the stacked layout button count its
    /// files to decide whether there is anything to collapse.
    /// </summary>
    private WpdFolderInfo? _rootFolder;
    private CancellationTokenSource? _cancellationTokenSource;
    private CancellationTokenSource? _scanCancellationTokenSource;
    private string? _updateDownloadUrl;
    private bool _suppressFormatCheck;
    private bool _structuredFormatsReady;
    private ConverterUiTour? _uiTour;
    /// <summary>
    /// Starts as Stacked so ApplyLayout has a defined current mode before any saved layout is
    /// applied.
    /// </summary>
    private LayoutKind _layoutMode = LayoutKind.Stacked;
    /// <summary>
    /// Set only by the slim bar and collapse link; while false and files are loaded, the stacked
    /// layout shows the slim bar instead of the full source card.
    /// </summary>
    private bool _sourceExpanded;
    private ConversionChartSnapshot? _latestChartSnapshot;
    private bool _isConversionRunning;
    private long _lifetimeTotalAtConversionStart;
    private bool _libraryRecentsWasVisible;
    private const string CoreScanProgressPrefix = "Scanning: ";

    /// <summary>Optional path to open on startup: a directory is scanned, a file is loaded.</summary>
    public string? StartupPath { get; set; }

    private List<RecentLibraryRow> _libraryRecentRows = new();
    private int _libraryRecentColumns = -1;
    private int _libraryRecentVisible = -1;
    private bool _outputPlanExpanded;
    private bool _updatingOutputPlanCheckboxes;
    private bool _suppressTreeCheckEvents;
    private List<OutputPlanTypeRow> _outputPlanTypeRows = new();
    private const int OutputPlanTypeCap = 6;
    private const double OutputPlanTwoColumnMinWidth = 340;
    private bool _suppressPresetChange;

    public MainWindow()
    {
        InitializeComponent();
        AttachWindowPlacement();
        App.HookTitleBarTheme(this);
        _scanner = new DirectoryScanner();
        // The PDF renderer comes from the application object, so the service shares that instance
        // with the rest of the app.
        _conversionService = new ConversionService { PdfRenderer = App.PdfRenderer };

        Loaded += MainWindow_Loaded;
        // Both mirror mode and the keep-folder-structure box affect the conflict panel, so every
        // check and uncheck of either re-evaluates it.
        ModeMirror.Checked += (s, e) => UpdateConflictResolutionVisibility();
        ModeMirror.Unchecked += (s, e) => UpdateConflictResolutionVisibility();
        KeepFolderStructureCheckBox.Checked += (s, e) => UpdateConflictResolutionVisibility();
        KeepFolderStructureCheckBox.Unchecked += (s, e) => UpdateConflictResolutionVisibility();
    }

    private void AttachWindowPlacement()
    {
        // The loader rebuilds the last placement from five saved settings; the saver writes all of
        // them back and saves immediately each time it is invoked.
        WindowPlacement.Attach(
            this,
            () => WindowPlacement.TryLoad(
                Settings.Default.WindowLeft,
                Settings.Default.WindowTop,
                Settings.Default.WindowWidth,
                Settings.Default.WindowHeight,
                Settings.Default.WindowState),
            placement =>
            {
                Settings.Default.WindowLeft = placement.Left;
                Settings.Default.WindowTop = placement.Top;
                Settings.Default.WindowWidth = placement.Width;
                Settings.Default.WindowHeight = placement.Height;
                // Only two states are stored, so a minimized window is saved as "Normal".
                Settings.Default.WindowState = placement.Maximized ? "Maximized" : "Normal";
                Settings.Default.Save();
            });
    }

    private void UpdateConflictResolutionVisibility()
    {
        // IsChecked is a nullable bool, so an indeterminate keep-structure box counts as not false
        // and keeps the panel hidden; it shows only for mirror mode with structure explicitly off.
        var show = ModeMirror.IsChecked == true && KeepFolderStructureCheckBox.IsChecked == false;
        ConflictResolutionPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Moves an existing element into a slot. WPF lets an element have only one parent, so it is
    /// first detached from its current container; if it already sits in the target, nothing
    /// happens.
    /// </summary>
    private static void MoveSection(FrameworkElement section, ContentControl target)
    {
        if (section == null || target == null || ReferenceEquals(target.Content, section))
            return;

        switch (section.Parent)
        {
            case ContentControl contentControl:
                contentControl.Content = null;
                break;
            case Panel panel:
                panel.Children.Remove(section);
                break;
            // Border is a Decorator, so this case must stay before the general Decorator case to
            // be reached with its own branch.
            case Border border:
                border.Child = null;
                break;
            case Decorator decorator:
                decorator.Child = null;
                break;
        }

        target.Content = section;
    }

    /// <summary>
    /// Uses the source section as the marker for the whole layout: if it is already in this
    /// layout's source slot, the layout is treated as mounted.
    /// </summary>
    private bool IsLayoutMounted(LayoutKind mode) => mode switch
    {
        LayoutKind.Stacked => ReferenceEquals(SlotStkSource?.Content, SecSource),
        LayoutKind.Columns => ReferenceEquals(SlotColSource?.Content, SecSource),
        LayoutKind.Split => ReferenceEquals(SlotSplSource?.Content, SecSource),
        _ => false
    };

    private void ApplyLayout(LayoutKind mode)
    {
        // Until SectionStash exists the slots are not available, so layout changes are ignored.
        if (SectionStash == null)
            return;

        // Re-applying the current, already mounted layout only refreshes button styling and the
        // stacked collapse state, skipping the moves and the settings save.
        if (_layoutMode == mode && IsLayoutMounted(mode))
        {
            UpdateLayoutButtons();
            UpdateStackedCollapse();
            return;
        }

        _layoutMode = mode;
        LayoutStacked.Visibility = mode == LayoutKind.Stacked ? Visibility.Visible : Visibility.Collapsed;
        LayoutColumns.Visibility = mode == LayoutKind.Columns ? Visibility.Visible : Visibility.Collapsed;
        LayoutSplit.Visibility = mode == LayoutKind.Split ? Visibility.Visible : Visibility.Collapsed;

        // The file tree is kept collapsed while sections change parents, and its previous
        // visibility is restored in the finally block even if a move throws.
        var prevTree = FileTreeView.Visibility;
        FileTreeView.Visibility = Visibility.Collapsed;
        try
        {
            switch (mode)
            {
                case LayoutKind.Stacked:
                    MoveSection(SecSource, SlotStkSource);
                    MoveSection(DropZone, SlotStkSummary);
                    MoveSection(SecFiles, SlotStkFiles);
                    MoveSection(SecOutput, SlotStkOutput);
                    break;
                case LayoutKind.Columns:
                    MoveSection(SecSource, SlotColSource);
                    MoveSection(SecOutput, SlotColOutput);
                    MoveSection(DropZone, SlotColSummary);
                    MoveSection(SecFiles, SlotColFiles);
                    break;
                case LayoutKind.Split:
                    MoveSection(SecSource, SlotSplSource);
                    MoveSection(DropZone, SlotSplSummary);
                    MoveSection(SecFiles, SlotSplFiles);
                    MoveSection(SecOutput, SlotSplOutput);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }
        finally
        {
            FileTreeView.Visibility = prevTree;
        }

        UpdateLayoutButtons();
        UpdateStackedCollapse();
        // The enum name is stored as text, for example "Split", and saved at once.
        Settings.Default.LayoutMode = mode.ToString();
        Settings.Default.Save();
    }

    private void UpdateLayoutButtons()
    {
        // Either resource may be missing; borders are restyled only when both brushes resolve,
        // while font weight is always updated.
        Brush? accent = TryFindResource("AccentBrush") as Brush;
        Brush? muted = TryFindResource("TextSecondaryBrush") as Brush;

        void Style(Button button, bool active)
        {
            if (accent != null && muted != null)
                button.BorderBrush = active ? accent : muted;

            button.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
        }

        Style(BtnLayoutStacked, _layoutMode == LayoutKind.Stacked);
        Style(BtnLayoutColumns, _layoutMode == LayoutKind.Columns);
        Style(BtnLayoutSplit, _layoutMode == LayoutKind.Split);
    }

    private void UpdateStackedCollapse()
    {
        // The stacked source card folds away only when there is a loaded tree with at least one
        // file. Example: stacked layout, 12 files, not expanded, so the slim bar shows and its
        // text is formatted with 12.
        var hasTree = _rootFolder != null && CountFilesInFolder(_rootFolder) > 0;
        var collapsed = _layoutMode == LayoutKind.Stacked && hasTree && !_sourceExpanded;

        StackedSlimBar.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;
        StackedSourceCard.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        // The collapse link is shown only in the expanded stacked state, so the user can fold the
        // card back into the slim bar.
        StackedCollapseLink.Visibility = _layoutMode == LayoutKind.Stacked && hasTree && _sourceExpanded
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (collapsed && _rootFolder != null)
        {
            var n = CountFilesInFolder(_rootFolder);
            StackedSlimText.Text = string.Format(Strings.Main_FilesSelectedFormat, n);
        }
    }

    private void StackedSlimBar_Click(object sender, MouseButtonEventArgs e)
    {
        _sourceExpanded = true;
        UpdateStackedCollapse();
    }

    private void StackedCollapseLink_Click(object sender, MouseButtonEventArgs e)
    {
        _sourceExpanded = false;
        UpdateStackedCollapse();
    }

    private void LayoutStacked_Click(object sender, RoutedEventArgs e)
    {
        // With no files loaded, expansion is reset so a later load starts in the collapsed stacked
        // form.
        if (_rootFolder == null || CountFilesInFolder(_rootFolder) == 0)
            _sourceExpanded = false;
        ApplyLayout(LayoutKind.Stacked);
    }

    private void LayoutColumns_Click(object sender, RoutedEventArgs e)
    {
        ApplyLayout(LayoutKind.Columns);
    }

    private void LayoutSplit_Click(object sender, RoutedEventArgs e)
    {
        ApplyLayout(LayoutKind.Split);
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // ConfigureAwait(true) keeps the rest of the handler on the UI thread, which every
        // following control update needs.
        await PurchaseFlow.ApplyPurchaseUiAsync(BuyLicenseButton, EnterLicenseKeyButton).ConfigureAwait(true);

        if (BuyPlusLicenseButton != null)
        {
            // The upgrade button text depends on whether the user already holds the standard
            // entitlement.
            BuyPlusLicenseButton.Content = PurchaseFlow.PlusUpgradeButtonTextForEntitlement(App.HasStandardEntitlement);
            BuyPlusLicenseButton.Visibility = Visibility.Visible;
        }

        UpdateTrialBanner();
        RefreshLibraryRecents();
        RefreshLifetimeTotalDisplay();
        UpdateThemeButton();

        // Initialize conversion engine
        var initialized = await _conversionService.InitializeAsync();
        // When the engine fails to initialize, the window still opens, showing the missing-engine
        // message instead of the ready status.
        if (!initialized)
        {
            SetIdleStatus(Strings.Msg_EngineMissing);
        }
        else
        {
            SetIdleStatus(Strings.Main_Ready);
        }

        // Restore persisted settings
        LoadSavedSettings();

        // Check for updates in background
        if (StoreBootstrap.ShouldCheckForExternalUpdates && Settings.Default.CheckForUpdates)
        {
            // Fire-and-forget: loading continues without waiting, and the update check handles its
            // own errors.
            _ = CheckForUpdatesAsync();
        }

        // A startup path is opened only when the engine initialized; otherwise, even with a path
        // given, control falls through to the onboarding check.
        if (!string.IsNullOrEmpty(StartupPath) && initialized)
        {
            if (Directory.Exists(StartupPath))
                ScanDirectory(StartupPath);
            else if (File.Exists(StartupPath))
                LoadSingleFile(StartupPath);
        }
        else
        {
            await TryShowOnboardingAsync();
        }
    }

    private static bool ShouldShowOnboarding()
    {
        if (Settings.Default.OnboardingCompleted)
            return false;

        // Any remembered directory, preset or watch folder means the app has been used before, so
        // onboarding is marked complete and persisted, and this check short-circuits on later
        // starts.
        if (!string.IsNullOrWhiteSpace(Settings.Default.LastSourceDirectory)
            || !string.IsNullOrWhiteSpace(Settings.Default.LastOutputDirectory)
            || !string.IsNullOrWhiteSpace(Settings.Default.LastQuickOutputDir)
            || !string.IsNullOrWhiteSpace(Settings.Default.LastPresetName)
            || !string.IsNullOrWhiteSpace(Settings.Default.WatchFolderPath))
        {
            Settings.Default.OnboardingCompleted = true;
            Settings.Default.Save();
            return false;
        }

        return true;
    }

    private async Task TryShowOnboardingAsync()
    {
        if (!ShouldShowOnboarding())
            return;

        await ShowOnboardingAsync();
    }

    private Task ShowOnboardingAsync()
    {
        ShowOnboardingTour();
        return Task.CompletedTask;
    }

    private void ShowOnboardingTour()
    {
        // Any running tour is disposed before a new one is created, so only one tour owns the
        // window at a time.
        _uiTour?.Dispose();
        _uiTour = new ConverterUiTour(
            this,
            new ConverterUiTour.ChromeText(
                Strings.Onboarding_StepFormat,
                Strings.Skip,
                Strings.Back,
                Strings.Next,
                Strings.Done,
                Strings.Tour_GraphicKeepBoth,
                Strings.Tour_GraphicReplace,
                Strings.Tour_GraphicKeepFolders),
            new[]
            {
                new ConverterUiTour.Step(
                    Strings.Tour_WelcomeTitle,
                    Strings.Tour_WelcomeBody),
                new ConverterUiTour.Step(
                    Strings.Tour_DropTitle,
                    Strings.Tour_DropBody,
                    BrowseSourceButtons,
                    DropZone),
                new ConverterUiTour.Step(
                    Strings.Tour_FilesTitle,
                    Strings.Tour_FilesBody,
                    SecFiles)
                {
                    PlaceAbove = true
                },
                new ConverterUiTour.Step(
                    Strings.Tour_FormatsTitle,
                    Strings.Tour_FormatsBody,
                    FormatPanel),
                new ConverterUiTour.Step(
                    Strings.Tour_DestinationTitle,
                    Strings.Tour_DestinationBody,
                    ModeAlongside, ModeReplace, ModeMirror)
                {
                    ShowDestinationGraphic = true,
                    PlaceAbove = true
                },
                new ConverterUiTour.Step(
                    Strings.Tour_ConvertTitle,
                    Strings.Tour_ConvertBody,
                    ConvertButtonRing)
                {
                    PlaceAbove = true
                }
            },
            onFinished: () =>
            {
                // Completion is persisted when the tour reports it finished, which stops
                // ShouldShowOnboarding from returning true again.
                Settings.Default.OnboardingCompleted = true;
                Settings.Default.Save();
            });
        _uiTour.Start();
    }

    private async Task CheckForUpdatesAsync()
    {
        try
        {
            // The await resumes on the captured UI context, so the banner controls below can be
            // updated directly.
            var result = await UpdateChecker.CheckForUpdateAsync(
                "https://updates.example/api/version",
                "JalmeTra-UpdateCheck");
            if (result.IsUpdateAvailable)
            {
                // Kept for the download button, which acts only when this holds a non-empty URL.
                _updateDownloadUrl = result.DownloadUrl;
                UpdateBannerText.Text = string.Format(
                    Strings.Main_UpdateBannerFormat,
                    result.LatestVersion,
                    result.CurrentVersion);
                UpdateBanner.Visibility = Visibility.Visible;
            }
        }
        catch
        {
            // Silently ignore update check failures
        }
    }

    private void UpdateDownload_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_updateDownloadUrl))
        {
            try
            {
                // UseShellExecute makes the shell open the URL with its default handler; a failed
                // launch is swallowed and the banner stays as it is.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = _updateDownloadUrl,
                    UseShellExecute = true
                });
            }
            catch
            {
                // Ignore
            }
        }
    }

    private void DismissUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Only hides the banner for this session; the stored download URL is left as it was.
        UpdateBanner.Visibility = Visibility.Collapsed;
    }

}
