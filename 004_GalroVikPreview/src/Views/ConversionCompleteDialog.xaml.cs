/*
 * Fills in and drives the WPF window shown after a conversion batch. It shows counts, sizes and
 * elapsed time, lists up to twelve converted files, and offers ways to open the output folder,
 * open the library on that folder, or buy and enter licences. The constructor filters the
 * summary's output paths once into _outputPaths, and the later steps reuse that list.
 * ApplyPurchaseCtas, ConfigurePlusCard, ConfigureEntitledOpenOptions and
 * ApplyLibraryMarketingVisibility decide what is shown from host delegates and PreviewFeatureGate,
 * and RefreshPurchaseUi re-runs them after any purchase or key entry. On load it starts the promo
 * video, queues background indexing of the outputs, and may open the library once at idle
 * priority.
 */
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalroVik.Preview;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views;

/// <summary>
/// Modern branded dialog shown after a completed conversion batch.
/// Presents results with a professional Converted Files explorer panel.
/// </summary>
public partial class ConversionCompleteDialog : Window
{
    private readonly ConversionCompleteSummary _summary;
    private readonly ConversionCompleteHostActions _actions;
    /// <summary>
    /// Holds only non-blank paths from the summary that existed when the dialog was built,
    /// deduplicated case-insensitively. The list is filled once in the constructor and then read by
    /// the explorer panel, the subtitle count, folder resolution and background indexing.
    /// </summary>
    private readonly List<string> _outputPaths;
    /// <summary>
    /// Read once from the bootstrap options when the dialog is created. The same store is read for
    /// the auto-open preference and written by the checkbox handler.
    /// </summary>
    private readonly IPreviewSettingsStore _settings = PreviewBootstrap.Options.SettingsStore;
    /// <summary>
    /// Ensures the library opens automatically at most once per dialog, even if
    /// MaybeAutoOpenLibrary were queued again.
    /// </summary>
    private bool _autoOpenedLibrary;
    /// <summary>
    /// Set while code assigns the checkbox state, so the resulting Checked/Unchecked event does not
    /// write the value straight back to settings.
    /// </summary>
    private bool _suppressAlwaysOpenToggle;

    // Segoe MDL2 Assets / Fluent folder icon codepoint
    private const string FolderGlyph = "\uE8B7";

    public ConversionCompleteDialog(ConversionCompleteSummary summary, ConversionCompleteHostActions actions)
    {
        // Runs before InitializeComponent so that whatever language it applies is already in place
        // when the XAML elements are created.
        LibraryUiLanguage.ApplyFromHost();
        InitializeComponent();
        PreviewTheme.HookTitleBar?.Invoke(this);
        _summary = summary ?? throw new ArgumentNullException(nameof(summary));
        _actions = actions ?? throw new ArgumentNullException(nameof(actions));
        // Later code relies on this filtered list rather than the raw summary, so counts shown
        // here can be lower than SuccessCount. For example, two entries that differ only in letter
        // case, or a file deleted since conversion, are dropped.
        _outputPaths = summary.SuccessfulOutputPaths
            .Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The order matters. ConfigureActions calls ApplyPurchaseCtas, which may show
        // BuyPlusButton. ConfigurePlusCard runs afterwards and may collapse it again for entitled
        // users.
        PopulateStats();
        ConfigureActions();
        ConfigurePlusCard();
        PopulateExplorerPanel();
        ConfigureEntitledOpenOptions();
        Loaded += OnLoaded;
        // SearchTrialStore.Changed is a static event, so the dialog unsubscribes on close to stop
        // the store from keeping a closed window alive. Stopping the video is best-effort, and its
        // exceptions are ignored.
        Closed += (_, _) =>
        {
            SearchTrialStore.Changed -= OnSearchTrialStoreChanged;
            try
            {
                PlusVideo.Stop();
            }
            catch
            {
                // ignore
            }
        };
        SearchTrialStore.Changed += OnSearchTrialStoreChanged;
    }

    /// <summary>
    /// The trial store may raise Changed from a non-UI thread. The handler re-enters itself through
    /// a synchronous Dispatcher.Invoke, so ConfigurePlusCard always touches controls on the
    /// dispatcher thread.
    /// </summary>
    private void OnSearchTrialStoreChanged()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(OnSearchTrialStoreChanged);
            return;
        }

        ConfigurePlusCard();
    }

    /// <summary>
    /// Refreshes the plus card each time the window regains focus after loading. This picks up
    /// trial counts or entitlement that changed while another window was active. Before Loaded, the
    /// constructor has already configured the card.
    /// </summary>
    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        if (!IsLoaded)
        {
            return;
        }

        ConfigurePlusCard();
    }

    /// <summary>
    /// The auto-open is queued at ApplicationIdle so that it runs only after the dialog has
    /// rendered and pending input has been handled, rather than during load.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        TryStartPlusVideo();
        StartBackgroundFtsIndexing();
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.ApplicationIdle,
            () => MaybeAutoOpenLibrary());
    }

    /// <summary>
    /// Opens the library only when all three gates pass: it has not already auto-opened, the viewer
    /// is available, and the user opted in through the saved setting.
    /// </summary>
    private void MaybeAutoOpenLibrary()
    {
        if (_autoOpenedLibrary)
        {
            return;
        }

        if (!PreviewFeatureGate.IsViewerAvailable)
        {
            return;
        }

        if (!_settings.AlwaysOpenLibraryAfterConvert)
        {
            return;
        }

        _autoOpenedLibrary = true;
        OpenLibraryForOutputFolder();
    }

    /// <summary>
    /// For users without the viewer, the whole options panel is hidden and the dismiss button reads
    /// Done. For entitled users it reads Close and the panel shows the auto-open checkbox and
    /// recent libraries.
    /// </summary>
    private void ConfigureEntitledOpenOptions()
    {
        if (!PreviewFeatureGate.IsViewerAvailable)
        {
            EntitledOpenOptionsPanel.Visibility = Visibility.Collapsed;
            DismissButton.Content = LibraryStrings.Common_Done;
            return;
        }

        EntitledOpenOptionsPanel.Visibility = Visibility.Visible;
        DismissButton.Content = LibraryStrings.Common_Close;
        // The checkbox is set inside try/finally so the suppress flag is cleared even if the
        // assignment throws. Otherwise later user toggles would be ignored silently.
        _suppressAlwaysOpenToggle = true;
        try
        {
            AlwaysOpenLibraryCheck.IsChecked = _settings.AlwaysOpenLibraryAfterConvert;
        }
        finally
        {
            _suppressAlwaysOpenToggle = false;
        }

        // Keeps at most six saved libraries whose folder still exists, in the order LoadSorted
        // returns them. The label is hidden when none survive.
        var recents = LibrarySavedLibraryStore.LoadSorted()
            .Where(e => !string.IsNullOrWhiteSpace(e.FolderPath)
                        && Directory.Exists(e.FolderPath))
            .Take(6)
            .ToList();
        RecentLibrariesList.ItemsSource = recents;
        RecentLibrariesLabel.Visibility = recents.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AlwaysOpenLibraryCheck_Changed(object sender, RoutedEventArgs e)
    {
        // The IsLoaded check also blocks writes during construction. The suppress flag covers
        // later programmatic updates made through RefreshPurchaseUi after load.
        if (_suppressAlwaysOpenToggle || !IsLoaded)
        {
            return;
        }

        _settings.AlwaysOpenLibraryAfterConvert = AlwaysOpenLibraryCheck.IsChecked == true;
        _settings.Save();
    }

    private void RecentLibrary_Click(object sender, RoutedEventArgs e)
    {
        // Each recent-library button carries its folder path in Tag. A missing or blank Tag is
        // ignored.
        if (sender is not Button { Tag: string folderPath } || string.IsNullOrWhiteSpace(folderPath))
        {
            return;
        }

        ConversionLibraryHost.TryOpenLibrary(Owner ?? this, folderPath);
    }

    /// <summary>
    /// Pre-warms the full-text index for converted outputs even if the user stays on the dialog.
    /// </summary>
    private void StartBackgroundFtsIndexing()
    {
        if (!PreviewFeatureGate.IsViewerAvailable)
        {
            return;
        }

        if (_outputPaths.Count == 0)
        {
            return;
        }

        var preferredRoot = ResolveOutputFolderRoot();
        // The background task gets its own copy of the paths and the root, resolved on the UI
        // thread before the task starts. Any exception from enqueueing or warming is swallowed
        // because the dialog does not wait on the task.
        var snapshot = _outputPaths.ToList();
        _ = Task.Run(async () =>
        {
            try
            {
                LibraryRagHost.EnqueueConvertedOutputsBackfill(snapshot, preferredRoot);
                await LibraryRagHost.FlushAndWarmTagsAsync().ConfigureAwait(false);
            }
            catch
            {
                // non-fatal — background
            }
        });
    }

    private void PopulateStats()
    {
        TotalCount.Text = _summary.TotalCount.ToString();
        SuccessCount.Text = _summary.SuccessCount.ToString();
        FailedCount.Text = _summary.FailureCount.ToString();
        SkippedCount.Text = _summary.SkippedCount.ToString();
        TimeText.Text = FormatTime(_summary.Elapsed);

        // Size figures and success rate are shown only when at least one file succeeded. With F0,
        // a rate of 66.7 displays as "67%".
        if (_summary.SuccessCount > 0)
        {
            SizeSummaryPanel.Visibility = Visibility.Visible;
            InputSizeText.Text = FormatFileSize(_summary.InputBytes);
            OutputSizeText.Text = FormatFileSize(_summary.OutputBytes);
            SuccessRateText.Text = $"{_summary.SuccessRatePercent:F0}%";
        }
    }

    /// <summary>
    /// Each secondary button or menu item appears only if the host supplied its delegate, and More
    /// appears if either CSV or log is available. The subtitle picks none, one or a formatted
    /// "many" string from the filtered output count, so five existing outputs format the
    /// many-string with 5.
    /// </summary>
    private void ConfigureActions()
    {
        // Secondary actions
        ReviewButton.Visibility = _actions.LeaveReview != null ? Visibility.Visible : Visibility.Collapsed;
        SaveReportButton.Visibility = _actions.SavePdfReport != null ? Visibility.Visible : Visibility.Collapsed;

        // More menu — save CSV / view log only
        var hasMoreItems = _actions.SaveCsv != null || _actions.ViewLog != null;
        // Collapsing More entirely avoids an empty popup when neither menu item would be visible.
        MoreButton.Visibility = hasMoreItems ? Visibility.Visible : Visibility.Collapsed;
        SaveCsvMenuItem.Visibility = _actions.SaveCsv != null ? Visibility.Visible : Visibility.Collapsed;
        ViewLogMenuItem.Visibility = _actions.ViewLog != null ? Visibility.Visible : Visibility.Collapsed;

        // Purchase banner / bottom strip
        if (!string.IsNullOrWhiteSpace(_actions.TrialBannerText) || _actions.GetPurchaseCtas != null)
        {
            TrialBannerPanel.Visibility = Visibility.Visible;
            ApplyPurchaseCtas();
        }

        // Explorer section subtitle
        SeeFilesSubtitle.Text = _outputPaths.Count switch
        {
            0 => LibraryStrings.Complete_SeeFilesSubtitleNone,
            1 => LibraryStrings.Complete_SeeFilesSubtitleOne,
            _ => LibraryStrings.Format(LibraryStrings.Complete_SeeFilesSubtitleMany, _outputPaths.Count)
        };

        ApplyLibraryMarketingVisibility();
    }

    /// <summary>
    /// Each value prefers the host's GetPurchaseCtas result and falls back to the older individual
    /// fields on the actions object. For example, with no CTA object and only BuyStandardLicense
    /// set, the standard button shows with StandardBuyButtonText or the default label, and Plus is
    /// hidden unless BuyPlusAsync exists.
    /// </summary>
    private void ApplyPurchaseCtas()
    {
        var ctas = _actions.GetPurchaseCtas?.Invoke();
        var showStandard = ctas?.ShowStandard ?? (_actions.BuyStandardLicense != null || _actions.BuyStandardLicenseAsync != null);
        var showPlus = ctas?.ShowPlus ?? _actions.BuyPlusAsync != null;
        var trialText = ctas?.TrialBannerText ?? _actions.TrialBannerText;
        // The Plus label resolves in three steps: explicit CTA button text, then a price-formatted
        // label when a price is known, then the plain purchase label.
        var plusPrice = !string.IsNullOrWhiteSpace(ctas?.PlusPriceDisplay)
            ? ctas!.PlusPriceDisplay
            : _actions.PlusPriceDisplay;
        var plusLabel = !string.IsNullOrWhiteSpace(ctas?.PlusButtonText)
            ? ctas!.PlusButtonText!
            : string.IsNullOrWhiteSpace(plusPrice)
                ? LibraryStrings.Complete_PurchasePlus
                : LibraryStrings.Format(LibraryStrings.Complete_PurchasePlusPrice, plusPrice);
        var standardLabel = !string.IsNullOrWhiteSpace(ctas?.StandardButtonText)
            ? ctas!.StandardButtonText!
            : _actions.StandardBuyButtonText ?? LibraryStrings.Complete_PurchaseStandard;

        // With no banner text and no purchase buttons, the whole strip and the hide-offers button
        // are collapsed and the remaining configuration is skipped.
        if (string.IsNullOrWhiteSpace(trialText) && !showStandard && !showPlus)
        {
            TrialBannerPanel.Visibility = Visibility.Collapsed;
            HideOffersButton.Visibility = Visibility.Collapsed;
            return;
        }

        TrialBannerPanel.Visibility = Visibility.Visible;
        if (!string.IsNullOrWhiteSpace(trialText))
        {
            TrialBannerText.Text = trialText;
        }

        BuyStandardButton.Visibility = showStandard ? Visibility.Visible : Visibility.Collapsed;
        BuyPlusButton.Visibility = showPlus ? Visibility.Visible : Visibility.Collapsed;
        BuyStandardButton.Content = standardLabel;
        BuyPlusButton.Content = plusLabel;
        // Visibility depends only on EnterStandardLicenseKey, while the click handler prefers
        // EnterPlusKey when present.
        EnterStandardKeyButton.Visibility = _actions.EnterStandardLicenseKey != null
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The caption falls back to the standard-key text unless only Plus is offered, in which
        // case the Plus-key wording is used.
        EnterStandardKeyButton.Content = !string.IsNullOrWhiteSpace(ctas?.EnterKeyButtonText)
            ? ctas.EnterKeyButtonText
            : showStandard
                ? LibraryStrings.Complete_EnterKey
                : showPlus
                    ? LibraryStrings.Complete_EnterPlusKey
                    : LibraryStrings.Complete_EnterKey;

        // The hide-offers button needs both the HideOffers delegate and ShowHideOffersButton
        // returning true. A null callback counts as false.
        HideOffersButton.Visibility = _actions.HideOffers != null
                                      && _actions.ShowHideOffersButton?.Invoke() == true
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Applied last so that the host's request to hide marketing overrides every visibility set
        // above.
        if (ShouldHideUnentitledLibraryMarketing)
        {
            TrialBannerPanel.Visibility = Visibility.Collapsed;
            HideOffersButton.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Re-runnable. It is called from the constructor, on activation, on trial store changes and
    /// after purchases, and it rewrites every text, visibility and style it touches each time.
    /// </summary>
    private void ConfigurePlusCard()
    {
        var isEntitled = PreviewFeatureGate.IsViewerAvailable;
        var ctas = _actions.GetPurchaseCtas?.Invoke();
        var plusPrice = !string.IsNullOrWhiteSpace(ctas?.PlusPriceDisplay)
            ? ctas!.PlusPriceDisplay
            : _actions.PlusPriceDisplay;
        var plusLabel = !string.IsNullOrWhiteSpace(ctas?.PlusButtonText)
            ? ctas!.PlusButtonText!
            : string.IsNullOrWhiteSpace(plusPrice)
                ? LibraryStrings.Complete_PurchasePlus
                : LibraryStrings.Format(LibraryStrings.Complete_PurchasePlusPrice, plusPrice);
        // A trial is offered only when bootstrap is configured, the viewer reports NotEntitled
        // rather than some other state, and SearchTrialRules allows it for the configured limit
        // and entitlement.
        var isTrialOffered = PreviewBootstrap.IsConfigured
                               && PreviewFeatureGate.GetViewerAvailability() == ViewerAvailability.NotEntitled
                               && SearchTrialRules.IsOffered(
                                   PreviewBootstrap.Options.SearchTrialLimit,
                                   PreviewBootstrap.Options.Entitlement.IsEntitled);

        // Entitled users get an Open in Library action and lose every purchase and trial control
        // on the card.
        if (isEntitled)
        {
            PlusCardTitle.Text = LibraryStrings.Common_ConversionLibrary;
            PlusSubtitle.Text = LibraryStrings.Complete_PlusSubtitleEntitled;
            PlusPrimaryButton.Content = LibraryStrings.Complete_OpenInLibrary;
            PlusLearnMoreButton.Visibility = Visibility.Collapsed;
            BuyPlusButton.Visibility = Visibility.Collapsed;
            TrySearchTrialButton.Visibility = Visibility.Collapsed;
            HideSearchTrialProgress();
            SetPlusPrimaryStyle(primary: true);
            SeeFilesPrimaryButton.Content = LibraryStrings.Complete_ViewOutputFolder;
        }
        else
        {
            PlusCardTitle.Text = LibraryStrings.Common_ConversionLibrary;
            PlusSubtitle.Text = string.IsNullOrWhiteSpace(plusPrice)
                ? LibraryStrings.Complete_UnlockPlus
                : LibraryStrings.Format(LibraryStrings.Complete_UnlockPlusPrice, plusPrice);
            PlusPrimaryButton.Content = plusLabel;
            PlusLearnMoreButton.Content = LibraryStrings.Complete_LearnMorePlus;
            PlusLearnMoreButton.Visibility = Visibility.Visible;
            // Parsed as (ctas?.ShowPlus ?? BuyPlusAsync != null) ? Visible : Collapsed, so the CTA
            // flag wins when present.
            BuyPlusButton.Visibility = ctas?.ShowPlus ?? _actions.BuyPlusAsync != null
                ? Visibility.Visible
                : Visibility.Collapsed;

            // While trial searches remain, the try button is the prominent action and the purchase
            // button is restyled as secondary by ApplySearchTrialProgress.
            if (isTrialOffered)
            {
                ApplySearchTrialProgress();
                TrySearchTrialButton.Content = LibraryStrings.SearchTrial_TryLibraryAction;
            }
            else
            {
                HideSearchTrialProgress();
                TrySearchTrialButton.Visibility = Visibility.Collapsed;
                // This overwrites the title set just above, so non-trial users see the Plus
                // Experience title instead.
                PlusCardTitle.Text = LibraryStrings.Complete_PlusExperience;
                SetPlusPrimaryStyle(primary: true);
            }

            SeeFilesPrimaryButton.Content = LibraryStrings.Complete_BrowseConvertedFiles;
        }

        ApplyLibraryMarketingVisibility();
    }

    private void ApplySearchTrialProgress()
    {
        var status = ConversionLibraryHost.GetSearchTrialStatus();
        // The limit is clamped to zero or more for display, but remaining is not. With limit 10
        // and remaining 3 the label shows 3 of 10, the try button stays visible and purchase is
        // styled secondary. At remaining 0 or below, the try button hides and purchase becomes
        // primary.
        var limit = Math.Max(0, status.Limit);
        var remaining = status.Remaining;
        SearchTrialProgressLabel.Text = LibraryStrings.Format(
            LibraryStrings.SearchTrial_Remaining,
            remaining,
            limit);
        SearchTrialProgressPanel.Visibility = Visibility.Visible;

        var exhausted = remaining <= 0;
        TrySearchTrialButton.Visibility = exhausted ? Visibility.Collapsed : Visibility.Visible;
        SetPlusPrimaryStyle(primary: exhausted);
    }

    private void HideSearchTrialProgress()
    {
        // The null check lets this run even if the named panel has not been assigned.
        if (SearchTrialProgressPanel != null)
        {
            SearchTrialProgressPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void SetPlusPrimaryStyle(bool primary)
    {
        var styleKey = primary ? "PrimaryButton" : "SecondaryButton";
        // If neither style key resolves from the window's resources, the button keeps whatever
        // style it had.
        if (TryFindResource(styleKey) is Style style)
        {
            PlusPrimaryButton.Style = style;
        }
    }

    /// <summary>
    /// Entitled users never have the card hidden, whatever the host callback returns. A null
    /// callback also means show.
    /// </summary>
    private bool ShouldHideUnentitledLibraryMarketing =>
        _actions.HideUnentitledLibraryMarketing?.Invoke() == true
        && !PreviewFeatureGate.IsViewerAvailable;

    /// <summary>
    /// Also called after ConfigurePlusCard and HideOffers so the layout follows the latest host
    /// answers. When hiding, the promo video is stopped, since its card is about to collapse.
    /// </summary>
    private void ApplyLibraryMarketingVisibility()
    {
        var hideMarketing = ShouldHideUnentitledLibraryMarketing;
        if (hideMarketing)
        {
            TrialBannerPanel.Visibility = Visibility.Collapsed;
            HideOffersButton.Visibility = Visibility.Collapsed;
            try
            {
                PlusVideo.Stop();
            }
            catch
            {
                // ignore
            }
        }

        // The entitled layout always restores the 12-unit spacer, a star-width plus column and a
        // 220 minimum grid height.
        if (PreviewFeatureGate.IsViewerAvailable)
        {
            PlusExperienceCard.Visibility = Visibility.Visible;
            ChoiceCardsSpacer.Width = new GridLength(12);
            PlusCardColumn.Width = new GridLength(1, GridUnitType.Star);
            ChoiceCardsGrid.MinHeight = 220;
            return;
        }

        // When marketing is hidden, the spacer, the plus column width and the minimum height drop
        // to zero, so the collapsed card takes no space in the choice grid.
        PlusExperienceCard.Visibility = hideMarketing ? Visibility.Collapsed : Visibility.Visible;
        ChoiceCardsSpacer.Width = hideMarketing ? new GridLength(0) : new GridLength(12);
        PlusCardColumn.Width = hideMarketing
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);
        ChoiceCardsGrid.MinHeight = hideMarketing ? 0 : 220;
    }

    private void HideOffers_Click(object sender, RoutedEventArgs e)
    {
        if (_actions.HideOffers == null)
        {
            return;
        }

        // After the host acts, the marketing visibility is re-evaluated so that any change
        // HideOffers causes in the host callbacks takes effect immediately.
        _actions.HideOffers();
        ApplyLibraryMarketingVisibility();
    }

    #region File Explorer Panel

    /// <summary>
    /// Converted outputs live in <see cref="ConversionCompleteSummary.OutputFolder"/> (e.g.
    /// <c>…\result 1</c>) or adjacent when batch output mirrors source. Never use <c>dirname</c>
    /// only — it can point at the wrong parent and lists 0 files.
    /// </summary>
    private void PopulateExplorerPanel()
    {
        // Despite its name, this holds the resolved folder path or null, and null switches the
        // panel to the empty state.
        var hasFolder = ResolveOutputFolderRoot();
        if (string.IsNullOrEmpty(hasFolder))
        {
            ExplorerEmptyState.Visibility = Visibility.Visible;
            ExplorerContent.Visibility = Visibility.Collapsed;
            return;
        }

        ExplorerEmptyState.Visibility = Visibility.Collapsed;
        ExplorerContent.Visibility = Visibility.Visible;

        // Set folder icon and path
        ExplorerPathGlyph.Text = FolderGlyph;
        ExplorerPathGlyph.FontFamily = IconFontFamily;
        ExplorerPathText.Text = hasFolder;

        var files = _outputPaths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .ToList();

        // Only when no filtered outputs remain does it list the folder's top-level files directly,
        // again capped at twelve. Enumeration errors, such as access denied, leave the list empty
        // instead of failing the dialog.
        if (files.Count == 0 && Directory.Exists(hasFolder))
        {
            try
            {
                files = Directory.EnumerateFiles(hasFolder)
                    .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                    .Take(12)
                    .ToList();
            }
            catch
            {
                files = new List<string>();
            }
        }

        var displayFiles = files.Select(p => ExplorerFileRow.ForFile(p)).ToList();
        // With 20 outputs, twelve rows are shown plus a "+8 more" row. In the folder-fallback case
        // _outputPaths is empty, so no summary row is added.
        if (_outputPaths.Count > displayFiles.Count && displayFiles.Count > 0)
        {
            displayFiles.Add(ExplorerFileRow.More(_outputPaths.Count - displayFiles.Count));
        }

        ExplorerFileList.ItemsSource = displayFiles;
    }

    /// <summary>
    /// Maps a file extension to a Segoe MDL2 Assets / Fluent codepoint,
    /// one codepoint per extension family.
    /// </summary>

    private static string GlyphForExtension(string extension)
    {
        // Normalises null, whitespace and case first, so ".PDF " matches the ".pdf" case. Any
        // unlisted or empty extension gets the generic document glyph.
        var e = (extension ?? "").Trim().ToLowerInvariant();
        return e switch
        {
            // Images
            ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".tif" or ".tiff"
                or ".webp" or ".heic" or ".heif" or ".ico" or ".jfif" or ".avif" => "\uE91B", // Photo2

            // PDF
            ".pdf" => "\uEA90", // PDF

            // Word / Office docs
            ".docx" or ".doc" or ".rtf" or ".odt" => "\uE7C3", // Document

            // ePub
            ".epub" => "\uE82D", // Library

            // Spreadsheets
            ".xlsx" or ".xls" or ".ods" or ".csv" or ".sqlite" or ".db" => "\uE9F9", // TableGrid

            // Presentations
            ".pptx" or ".ppt" or ".odp" => "\uE8B0", // Slideshow

            // Web
            ".html" or ".htm" or ".mhtml" => "\uE774", // Globe

            // Plain text
            ".txt" or ".md" or ".markdown" or ".log" => "\uE8E9", // TextDocument

            // Video
            ".mp4" or ".mov" or ".mkv" or ".avi" or ".wmv" or ".webm" => "\uE714", // Video

            // Audio
            ".mp3" or ".wav" or ".flac" or ".m4a" or ".ogg" => "\uE8D6", // Audio

            // Archive
            ".zip" or ".rar" or ".7z" or ".gz" => "\uE7B8", // ZipFolder

            _ => "\uE7C3", // Document (fallback generic)
        };
    }

    private void ExplorerFileRow_Click(object sender, MouseButtonEventArgs e)
    {
        // Rows without a path, or whose file has since been deleted, are ignored. This includes
        // the "+N more" row.
        if (sender is not FrameworkElement { DataContext: ExplorerFileRow row } || !row.CanOpen)
        {
            return;
        }

        // Marking the event handled stops it from bubbling to the card click handler, which would
        // otherwise also open the folder.
        e.Handled = true;
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = row.FullPath!,
                UseShellExecute = true,
            });
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Uses the preview (tunnelling) right-button event and marks it handled, so this menu replaces
    /// any default menu or parent handling for the row.
    /// </summary>
    private void ExplorerFileRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ExplorerFileRow row } || !row.CanOpen)
        {
            return;
        }

        e.Handled = true;
        // A new menu is built for each right-click and bound to the clicked row through the
        // closures, so items always act on that row's path.
        var menu = new ContextMenu
        {
            Style = TryFindResource("ModernContextMenu") as Style
        };

        var openItem = new MenuItem { Header = LibraryStrings.Common_Open, Style = TryFindResource("ModernMenuItem") as Style };
        openItem.Click += (_, _) =>
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = row.FullPath!,
                    UseShellExecute = true,
                });
            }
            catch
            {
                // ignore
            }
        };

        var showInExplorerItem = new MenuItem
        {
            Header = LibraryStrings.Common_ShowInFileExplorer,
            Style = TryFindResource("ModernMenuItem") as Style
        };
        showInExplorerItem.Click += (_, _) =>
        {
            try
            {
                // The /select argument makes Explorer open the parent folder with the file
                // highlighted. The path is quoted so that spaces survive.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{row.FullPath}\"",
                    UseShellExecute = true,
                });
            }
            catch
            {
                // ignore
            }
        };

        menu.Items.Add(openItem);
        menu.Items.Add(showInExplorerItem);
        // The menu is attached to the element before opening so WPF positions it against that row.
        if (sender is FrameworkElement fe)
        {
            fe.ContextMenu = menu;
            menu.IsOpen = true;
        }
    }

    /// <summary>
    /// Prefer <see cref="ConversionCompleteSummary.OutputFolder"/>, else the parent of the
    /// first successful output path (list order can be non-deterministic).
    /// </summary>
    private string? ResolveOutputFolderRoot()
    {
        // A configured output folder that exists wins, normalised with GetFullPath. Otherwise the
        // parent of the first filtered output is used. If neither exists, null is returned, and
        // callers treat that as no folder.
        if (!string.IsNullOrWhiteSpace(_summary.OutputFolder) && Directory.Exists(_summary.OutputFolder))
        {
            return Path.GetFullPath(_summary.OutputFolder);
        }

        if (_outputPaths.Count > 0)
        {
            var fromFile = Path.GetDirectoryName(_outputPaths[0]);
            if (!string.IsNullOrWhiteSpace(fromFile) && Directory.Exists(fromFile))
            {
                return Path.GetFullPath(fromFile);
            }
        }

        return null;
    }

    #endregion

    #region Plus Video

    /// <summary>
    /// Embedded marketing clips ship with the desktop app and do not require network access.
    /// </summary>
    private void TryStartPlusVideo()
    {
        // Skips playback when the card was collapsed during construction, for example when
        // marketing is hidden.
        if (PlusExperienceCard.Visibility != Visibility.Visible)
        {
            return;
        }

        var videoPath = _actions.PlusPromoVideoPath;
        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
        {
            return;
        }

        try
        {
            // The path must be absolute. A relative path throws here, and the catch switches to
            // the static fallback.
            PlusVideo.Source = new Uri(videoPath, UriKind.Absolute);
            PlusVideo.Visibility = Visibility.Visible;
            PlusPromoFallback.Visibility = Visibility.Collapsed;
            PlusVideo.Play();
        }
        catch
        {
            PlusVideo.Visibility = Visibility.Collapsed;
            PlusPromoFallback.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Loops the clip by rewinding and replaying it after each end. Failures end the loop without
    /// surfacing an error.
    /// </summary>
    private void PlusVideo_MediaEnded(object sender, RoutedEventArgs e)
    {
        try
        {
            PlusVideo.Position = TimeSpan.Zero;
            PlusVideo.Play();
        }
        catch { /* loop best-effort */ }
    }

    #endregion

    #region Explorer Card Actions

    /// <summary>
    /// Only a click whose original source is itself a Button is skipped here. Buttons keep their
    /// own handlers this way.
    /// </summary>
    private void SeeFilesCard_Click(object sender, MouseButtonEventArgs e)
    {
        // Ignore clicks on buttons or inside the file list so per-row actions keep priority.
        if (e.OriginalSource is Button)
        {
            return;
        }

        // Clicks that land inside the ItemsControl named ExplorerFileList, as WpfTree.FindAncestor
        // resolves it, are left to the row handlers.
        if (e.OriginalSource is DependencyObject source
            && WpfTree.FindAncestor<ItemsControl>(source) is { Name: "ExplorerFileList" })
        {
            return;
        }

        OpenOutputFolderInExplorer();
    }

    private void SeeFilesButton_Click(object sender, RoutedEventArgs e)
    {
        OpenOutputFolderInExplorer();
    }

    /// <summary>
    /// Does nothing when no folder resolves. Launch errors are ignored.
    /// </summary>
    private void OpenOutputFolderInExplorer()
    {
        var folder = ResolveOutputFolderRoot();
        if (string.IsNullOrEmpty(folder))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = folder,
                UseShellExecute = true,
            });
        }
        catch
        {
            // ignore — Explorer may be blocked
        }
    }

    private void PlusCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is Button)
        {
            return;
        }

        // The promo area and the entitled options panel have their own click behaviour, so clicks
        // inside them do not trigger the card's primary action.
        if (e.OriginalSource is DependencyObject source
            && (FindNamedAncestor(source, "PlusPromoHitTarget") != null
                || FindNamedAncestor(source, "EntitledOpenOptionsPanel") != null))
        {
            return;
        }

        OpenPlusPrimaryAction();
    }

    private static FrameworkElement? FindNamedAncestor(DependencyObject current, string name)
    {
        // The check includes the starting element itself, then walks up through WpfTree.GetParent
        // until a FrameworkElement with the given name is found or the chain ends in null.
        for (; current != null; current = WpfTree.GetParent(current))
        {
            if (current is FrameworkElement fe && fe.Name == name)
            {
                return fe;
            }
        }

        return null;
    }

    private void PlusPrimary_Click(object sender, RoutedEventArgs e)
    {
        OpenPlusPrimaryAction();
    }

    private void TrySearchTrial_Click(object sender, RoutedEventArgs e)
    {
        OpenLibraryForOutputFolder();
    }

    private void PlusPromo_Click(object sender, MouseButtonEventArgs e)
    {
        // Handled is set first so the click does not also bubble to PlusCard_Click.
        e.Handled = true;
        if (CanOpenLibraryFromDialog())
        {
            OpenLibraryForOutputFolder();
            return;
        }

        OpenPlusPrimaryAction();
    }

    /// <summary>
    /// This uses the same trial conditions as the trial check in ConfigurePlusCard but does not
    /// look at how many trial searches remain.
    /// </summary>
    private static bool CanOpenLibraryFromDialog()
    {
        if (PreviewFeatureGate.IsViewerAvailable)
        {
            return true;
        }

        if (!PreviewBootstrap.IsConfigured)
        {
            return false;
        }

        var options = PreviewBootstrap.Options;
        // Returns true only when the viewer reports NotEntitled and the trial rules allow an
        // offer.
        return PreviewFeatureGate.GetViewerAvailability() == ViewerAvailability.NotEntitled
               && SearchTrialRules.IsOffered(options.SearchTrialLimit, options.Entitlement.IsEntitled);
    }

    private void PlusLearnMore_Click(object sender, RoutedEventArgs e)
    {
        OpenPlusMarketingPage();
    }

    private void OpenPlusPrimaryAction()
    {
        if (PreviewFeatureGate.IsViewerAvailable)
        {
            OpenLibraryForOutputFolder();
            return;
        }

        // Fire-and-forget. OpenPlusPurchaseAsync handles its own exceptions, so nothing is lost by
        // discarding the task.
        _ = OpenPlusPurchaseAsync();
    }

    private void OpenLibraryForOutputFolder()
    {
        var root = ResolveOutputFolderRoot();
        // Passes the unfiltered SuccessfulOutputPaths, and falls back to the summary's raw
        // OutputFolder when no root resolves.
        var converted = _summary.SuccessfulOutputPaths;
        ConversionLibraryHost.TryOpenLibrary(
            Owner ?? this,
            root ?? _summary.OutputFolder,
            null,
            converted);
    }

    /// <summary>
    /// Without a purchase delegate, this falls back to the marketing page. After a purchase attempt
    /// the UI refreshes whether or not it completed. Only a completed purchase starts indexing and
    /// opens the library. A thrown exception skips the refresh and opens the marketing page
    /// instead.
    /// </summary>
    private async Task OpenPlusPurchaseAsync()
    {
        if (_actions.BuyPlusAsync == null)
        {
            OpenPlusMarketingPage();
            return;
        }

        try
        {
            var completed = await _actions.BuyPlusAsync(this);
            RefreshPurchaseUi();
            if (completed)
            {
                StartBackgroundFtsIndexing();
                OpenLibraryForOutputFolder();
            }
        }
        catch
        {
            OpenPlusMarketingPage();
        }
    }

    private void OpenPlusMarketingPage()
    {
        var url = _actions.PlusMarketingUrl?.Trim();
        // A blank or whitespace-only host URL is replaced by the built-in default address.
        if (string.IsNullOrWhiteSpace(url))
        {
            url = "https://vendor.example/conversion-library";
        }

        // Shell execute hands the URL to the system's default handler. If that fails, an info
        // dialog shows the URL and the error text.
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            LibraryMessageDialog.ShowInfo(
                this,
                LibraryStrings.Complete_LearnMorePlus,
                LibraryStrings.Format(LibraryStrings.Complete_OpenPlusPageFailed, url, ex.Message));
        }
    }

    /// <summary>
    /// Like OpenPlusPurchaseAsync, but a completed purchase only starts indexing and does not open
    /// the library. With no delegate it does nothing.
    /// </summary>
    private async void BuyPlus_Click(object sender, RoutedEventArgs e)
    {
        if (_actions.BuyPlusAsync == null)
        {
            return;
        }

        try
        {
            var completed = await _actions.BuyPlusAsync(this);
            RefreshPurchaseUi();
            if (completed)
            {
                StartBackgroundFtsIndexing();
            }
        }
        catch
        {
            OpenPlusMarketingPage();
        }
    }

    #endregion

    #region Secondary Right-Column Actions

    private void Review_Click(object sender, RoutedEventArgs e)
    {
        _actions.LeaveReview?.Invoke();
    }

    private void SaveReport_Click(object sender, RoutedEventArgs e)
    {
        _actions.SavePdfReport?.Invoke();
    }

    /// <summary>
    /// Toggles the popup, so a second click on More closes it.
    /// </summary>
    private void More_Click(object sender, RoutedEventArgs e)
    {
        MorePopup.IsOpen = !MorePopup.IsOpen;
    }

    /// <summary>
    /// The popup is closed before invoking the host action, so it is not left open behind any
    /// window the action shows.
    /// </summary>
    private void SaveCsv_Click(object sender, RoutedEventArgs e)
    {
        MorePopup.IsOpen = false;
        _actions.SaveCsv?.Invoke();
    }

    private void ViewLog_Click(object sender, RoutedEventArgs e)
    {
        MorePopup.IsOpen = false;
        _actions.ViewLog?.Invoke();
    }

    #endregion

    /// <summary>
    /// The async delegate is preferred over the synchronous one when both exist. Either path
    /// refreshes the purchase UI, and any exception is shown as a checkout failure instead of
    /// propagating.
    /// </summary>
    private async void BuyStandard_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_actions.BuyStandardLicenseAsync != null)
            {
                await _actions.BuyStandardLicenseAsync(this);
                RefreshPurchaseUi();
            }
            else
            {
                _actions.BuyStandardLicense?.Invoke(this);
                RefreshPurchaseUi();
            }
        }
        catch (Exception ex)
        {
            LibraryMessageDialog.ShowInfo(this, LibraryStrings.Complete_PurchaseTitle, LibraryStrings.Format(LibraryStrings.Complete_CheckoutFailed, ex.Message));
        }
    }

    /// <summary>
    /// Re-runs every visibility rule in dependency order. Entitled users then have all purchase
    /// controls forced hidden, because ApplyPurchaseCtas may have shown them from host CTA values.
    /// </summary>
    private void RefreshPurchaseUi()
    {
        ApplyPurchaseCtas();
        ConfigurePlusCard();
        ConfigureEntitledOpenOptions();
        if (PreviewFeatureGate.IsViewerAvailable)
        {
            BuyPlusButton.Visibility = Visibility.Collapsed;
            BuyStandardButton.Visibility = Visibility.Collapsed;
            EnterStandardKeyButton.Visibility = Visibility.Collapsed;
            TrialBannerPanel.Visibility = Visibility.Collapsed;
        }

        ApplyLibraryMarketingVisibility();
    }

    /// <summary>
    /// Prefers the Plus key entry when the host provides it. Afterwards the UI is refreshed, and
    /// background indexing starts if the key unlocked the viewer.
    /// </summary>
    private void EnterStandardKey_Click(object sender, RoutedEventArgs e)
    {
        if (_actions.EnterPlusKey != null)
        {
            _actions.EnterPlusKey(this);
        }
        else
        {
            _actions.EnterStandardLicenseKey?.Invoke(this);
        }

        RefreshPurchaseUi();
        if (PreviewFeatureGate.IsViewerAvailable)
        {
            StartBackgroundFtsIndexing();
        }
    }

    /// <summary>
    /// Reports a positive result to a ShowDialog caller before closing.
    /// </summary>
    private void Done_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Drops the hours field below one hour. For example, 95 seconds gives "1:35", 3907 seconds
    /// gives "1:05:07", and zero gives "0:00".
    /// </summary>
    private static string FormatTime(TimeSpan elapsed)
    {
        if (elapsed.TotalHours >= 1)
        {
            return $"{(int)elapsed.TotalHours}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
        }

        return $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:D2}";
    }

    /// <summary>
    /// Uses binary thresholds and one decimal in the current culture, with unit labels from
    /// LibraryStrings. For example, 1023 gives "1023 B", 1536 gives "1.5 KB", and 5242880 gives
    /// "5.0 MB".
    /// </summary>
    internal static string FormatFileSize(long bytes)
    {
        if (bytes >= 1048576)
        {
            return $"{bytes / 1048576.0:F1} {LibraryStrings.Common_UnitMB}";
        }
        if (bytes >= 1024)
        {
            return $"{bytes / 1024.0:F1} {LibraryStrings.Common_UnitKB}";
        }
        return $"{bytes} {LibraryStrings.Common_UnitB}";
    }

    /// <summary>
    /// Icon font family for consistent Segoe MDL2 + Fallback across the dialog.
    /// </summary>
    private static readonly FontFamily IconFontFamily = new("Segoe MDL2 Assets, Segoe Fluent Icons");

    /// <summary>
    /// Row model bound to ExplorerFileList. A row is either a real file or a "+N more" summary row.
    /// </summary>
    private sealed class ExplorerFileRow
    {
        public required string Name { get; init; }

        public required string Glyph { get; init; }

        /// <summary>Absolute path used to open or reveal the file; null for summary rows (e.g. “+N more”).</summary>
        public string? FullPath { get; init; }

        /// <summary>
        /// File existence is checked again on each read, so a file deleted after the dialog opened
        /// stops being openable. The cursor and tooltip then follow that change.
        /// </summary>
        public bool CanOpen => !string.IsNullOrWhiteSpace(FullPath) && File.Exists(FullPath);

        public Cursor RowCursor => CanOpen ? Cursors.Hand : Cursors.Arrow;

        public string? ToolTip => CanOpen ? LibraryStrings.Complete_FileRowTooltip : null;

        public static ExplorerFileRow ForFile(string path)
        {
            return new ExplorerFileRow
            {
                Name = Path.GetFileName(path) ?? path,
                Glyph = GlyphForExtension(Path.GetExtension(path)),
                FullPath = path,
            };
        }

        /// <summary>
        /// The summary row has no FullPath, so CanOpen is false and click and right-click handlers
        /// ignore it.
        /// </summary>
        public static ExplorerFileRow More(int remaining)
        {
            return new ExplorerFileRow
            {
                Name = LibraryStrings.Format(LibraryStrings.Complete_MoreFiles, remaining),
                Glyph = FolderGlyph,
            };
        }
    }
}
