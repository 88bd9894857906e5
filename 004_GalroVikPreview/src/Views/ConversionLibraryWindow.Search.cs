/*
 * Runs the library window's search sidebar. It builds a LibrarySearchQuery from the search box and
 * the refine combos, searches the library index, and lists up to 50 hits, while also metering a
 * limited search trial. RunSearch asks SearchTrialRules for a decision before searching and debits
 * SearchTrialStore only after the search succeeds. RefreshSearchTrialChrome then rebuilds the
 * badge, banner, lock card, tooltips and purchase buttons from the stored used count. The refine
 * combos share _suppressSearchRefineChange, which is held true while code fills or selects items
 * so that SearchRefine_Changed does not rerun the search partway through an update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views;

public partial class ConversionLibraryWindow
{
    /// <summary>
    /// Sets the labels and visibility of both pairs of purchase buttons, in the sidebar and in the
    /// banner, from the configured purchase options. When bootstrap is not configured the buttons
    /// are left unchanged.
    /// </summary>
    private void ApplySearchTrialPurchaseButtons()
    {
        if (!PreviewBootstrap.IsConfigured)
            return;

        var purchase = PreviewBootstrap.Options.SearchTrialPurchase;
        // If the label delegate is null or returns blank text, the localized default label is
        // used. The Standard label below follows the same rule.
        var buyPlusLabel = purchase.BuyPlusLabel?.Invoke();
        if (string.IsNullOrWhiteSpace(buyPlusLabel))
            buyPlusLabel = LibraryStrings.SearchTrial_BuyPlus;

        var buyStandardLabel = purchase.BuyStandardLabel?.Invoke();
        if (string.IsNullOrWhiteSpace(buyStandardLabel))
            buyStandardLabel = LibraryStrings.SearchTrial_BuyStandard;

        var standardOwned = purchase.IsStandardOwned?.Invoke() ?? false;
        var hasStandardChannel = purchase.BuyStandard != null;
        // The Standard buttons appear only when a BuyStandard handler exists and Standard is not
        // already owned. A null IsStandardOwned delegate counts as not owned. For example, with
        // BuyStandard set and IsStandardOwned returning true, both Standard buttons collapse.
        var showStandard = hasStandardChannel && !standardOwned;
        var standardVisibility = showStandard ? Visibility.Visible : Visibility.Collapsed;

        if (SearchTrialBuyPlusButton != null)
            SearchTrialBuyPlusButton.Content = buyPlusLabel;
        if (SearchTrialBannerBuyPlusButton != null)
            SearchTrialBannerBuyPlusButton.Content = buyPlusLabel;

        if (SearchTrialBuyStandardButton != null)
        {
            SearchTrialBuyStandardButton.Content = buyStandardLabel;
            SearchTrialBuyStandardButton.Visibility = standardVisibility;
        }

        if (SearchTrialBannerBuyStandardButton != null)
        {
            SearchTrialBannerBuyStandardButton.Content = buyStandardLabel;
            SearchTrialBannerBuyStandardButton.Visibility = standardVisibility;
        }
    }

    /// <summary>
    /// Copies _leftSidebarMode into the five rail toggle buttons, so exactly one is checked. It
    /// does nothing unless all five buttons exist.
    /// </summary>
    private void SyncLeftModeChecks()
    {
        if (ModeFolderButton == null || ModeSearchButton == null || ModeNavButton == null || ModeBookmarksButton == null || ModeLibrariesButton == null)
            return;

        // The flag stays raised while IsChecked is written and is cleared in finally even if a
        // setter throws. Handlers that read the flag therefore see these writes as programmatic.
        _suppressModeToggle = true;
        try
        {
            ModeFolderButton.IsChecked = _leftSidebarMode == LeftSidebarMode.Folder;
            ModeSearchButton.IsChecked = _leftSidebarMode == LeftSidebarMode.Search;
            ModeNavButton.IsChecked = _leftSidebarMode == LeftSidebarMode.Nav;
            ModeBookmarksButton.IsChecked = _leftSidebarMode == LeftSidebarMode.Bookmarks;
            ModeLibrariesButton.IsChecked = _leftSidebarMode == LeftSidebarMode.Libraries;
        }
        finally
        {
            _suppressModeToggle = false;
        }
    }

    /// <summary>
    /// Rebuilds all trial-related UI from IsSearchTrialActive and the stored used count. The lock
    /// card is hidden when the trial is inactive or has uses left; when the trial is active with
    /// zero remaining, the card keeps whatever visibility it already had.
    /// </summary>
    private void RefreshSearchTrialChrome()
    {
        var trialActive = IsSearchTrialActive();

        if (!trialActive && SearchTrialLockCard != null)
            SearchTrialLockCard.Visibility = Visibility.Collapsed;

        if (SearchTrialRemainingBadge != null)
        {
            if (!trialActive)
            {
                SearchTrialRemainingBadge.Visibility = Visibility.Collapsed;
            }
            else
            {
                var options = PreviewBootstrap.Options;
                var used = SearchTrialStore.LoadUsed(options.StorageBaseName);
                // Math.Max keeps the value at zero or above, so a stored count past the limit
                // shows 0 remaining. For example, limit 10 and used 12 gives 0, not -2.
                var remaining = Math.Max(0, options.SearchTrialLimit - used);
                if (SearchTrialRemainingText != null)
                {
                    SearchTrialRemainingText.Text = LibraryStrings.Format(
                        LibraryStrings.SearchTrial_RemainingShort,
                        remaining,
                        options.SearchTrialLimit);
                }

                SearchTrialRemainingBadge.Visibility = Visibility.Visible;
                if (remaining > 0 && SearchTrialLockCard != null)
                    SearchTrialLockCard.Visibility = Visibility.Collapsed;
            }
        }

        // These three run on every refresh, whether or not the trial is active, so the OKF
        // availability, banner and tooltips always match the current trial state.
        ApplyOkfAvailability();
        UpdateSearchTrialBanner();
        ApplySearchTrialLockedTooltips();

        if (!trialActive)
            RemoveSearchTrialOnboardingStep();
    }

    /// <summary>
    /// Once the trial is exhausted, the save and export buttons show the trial feature title as
    /// their tooltip instead of their usual hint.
    /// </summary>
    private void ApplySearchTrialLockedTooltips()
    {
        var exhausted = IsSearchTrialExhausted();
        if (SaveSearchButton != null)
            SaveSearchButton.ToolTip = exhausted ? LibraryStrings.SearchTrial_FeatureTitle : LibraryStrings.Search_SaveTooltip;
        if (ExportSearchButton != null)
            ExportSearchButton.ToolTip = exhausted ? LibraryStrings.SearchTrial_FeatureTitle : LibraryStrings.Search_ExportTooltip;
    }

    /// <summary>
    /// Hides the banner when the trial is inactive. Otherwise it shows the exhausted text (limit
    /// only) or the remaining text (remaining and limit). For example, limit 20 and used 5 gives
    /// remaining 15.
    /// </summary>
    private void UpdateSearchTrialBanner()
    {
        if (SearchTrialBanner == null || SearchTrialBannerText == null)
            return;

        if (!IsSearchTrialActive())
        {
            SearchTrialBanner.Visibility = Visibility.Collapsed;
            return;
        }

        var options = PreviewBootstrap.Options;
        var used = SearchTrialStore.LoadUsed(options.StorageBaseName);
        var remaining = Math.Max(0, options.SearchTrialLimit - used);
        SearchTrialBannerText.Text = remaining == 0
            ? LibraryStrings.Format(
                LibraryStrings.SearchTrial_BannerExhausted,
                options.SearchTrialLimit)
            : LibraryStrings.Format(
                LibraryStrings.SearchTrial_BannerRemaining,
                remaining,
                options.SearchTrialLimit);

        // The purchase button labels and visibility are reapplied every time the banner is shown,
        // so an ownership change is picked up here.
        ApplySearchTrialPurchaseButtons();
        SearchTrialBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// When the trial is exhausted, the rail mode buttons are dimmed to 0.45 opacity. Nav,
    /// Bookmarks and Map go back to full opacity otherwise.
    /// </summary>
    private void ApplySearchTrialRailOpacity()
    {
        var exhausted = IsSearchTrialExhausted();
        if (ModeNavButton != null)
            ModeNavButton.Opacity = exhausted ? 0.45 : 1;
        if (ModeBookmarksButton != null)
            ModeBookmarksButton.Opacity = exhausted ? 0.45 : 1;
        if (ModeMapButton != null)
            ModeMapButton.Opacity = exhausted ? 0.45 : 1;
        if (ModeGraphButton != null && exhausted)
            ModeGraphButton.Opacity = 0.45;
    }

    /// <summary>
    /// This is an async void event handler. ConfigureAwait(true) resumes on the UI thread, which
    /// RefreshSearchTrialChrome needs because it touches controls. A failing purchase delegate is
    /// shown as an info dialog titled with the button label. The chrome is refreshed after both
    /// success and failure.
    /// </summary>
    private async void SearchTrialBuyPlus_Click(object sender, RoutedEventArgs e)
    {
        var buy = PreviewBootstrap.Options.SearchTrialPurchase.BuyPlus;
        if (buy is null)
            return;

        try
        {
            await buy(this).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LibraryMessageDialog.ShowInfo(this, LibraryStrings.SearchTrial_BuyPlus, ex.Message);
        }

        RefreshSearchTrialChrome();
    }

    /// <summary>
    /// Follows the same flow as the Plus handler, for the Standard purchase channel.
    /// </summary>
    private async void SearchTrialBuyStandard_Click(object sender, RoutedEventArgs e)
    {
        var buy = PreviewBootstrap.Options.SearchTrialPurchase.BuyStandard;
        if (buy is null)
            return;

        try
        {
            await buy(this).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LibraryMessageDialog.ShowInfo(this, LibraryStrings.SearchTrial_BuyStandard, ex.Message);
        }

        RefreshSearchTrialChrome();
    }

    /// <summary>
    /// EnterPlusKey runs synchronously. When the delegate is null nothing is invoked, but the
    /// chrome is still refreshed.
    /// </summary>
    private void SearchTrialEnterKey_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            PreviewBootstrap.Options.SearchTrialPurchase.EnterPlusKey?.Invoke(this);
        }
        catch (Exception ex)
        {
            LibraryMessageDialog.ShowInfo(this, LibraryStrings.SearchTrial_EnterKey, ex.Message);
        }

        RefreshSearchTrialChrome();
    }

    /// <summary>
    /// Opens the marketing URL through the shell, which passes it to the system's default handler.
    /// A blank or missing URL does nothing, and a launch failure is reported in a dialog.
    /// </summary>
    private void SearchTrialLearnMore_Click(object sender, RoutedEventArgs e)
    {
        var url = PreviewBootstrap.Options.SearchTrialPurchase.MarketingUrl?.Invoke();
        if (string.IsNullOrWhiteSpace(url))
            return;

        try
        {
            Process.Start(new ProcessStartInfo(url!) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LibraryMessageDialog.ShowInfo(this, LibraryStrings.SearchTrial_LearnMore, ex.Message);
        }
    }

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        RunSearch();
    }

    /// <summary>
    /// Only Enter starts a search. Marking the event handled stops the key from being processed
    /// further.
    /// </summary>
    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        e.Handled = true;
        RunSearch();
    }

    /// <summary>
    /// Runs one search end to end: validate the query, apply the trial gate, search, charge the
    /// trial, then update the lock card and chrome. A charge happens only after the index search
    /// returns without throwing.
    /// </summary>
    private void RunSearch()
    {
        var searchText = SearchBox.Text?.Trim() ?? "";
        var refine = CollectSearchRefine(searchText);
        // Blank text with no structured filters clears the results and shows a prompt. No trial
        // decision is made and nothing is charged.
        if (string.IsNullOrEmpty(searchText) && !refine.HasStructuredFilters)
        {
            SearchResultsList.ItemsSource = null;
            ExportSearchButton.Visibility = Visibility.Collapsed;
            SearchStatusText.Text = LibraryStrings.Search_EnterQuery;
            return;
        }

        string? debitKey = null;
        if (IsSearchTrialActive())
        {
            // Decide receives the stored used count, the limit, the key of the last charged
            // search, and this query's normalized key. The three outcomes are handled below, and
            // any other value throws.
            var queryKey = SearchTrialRules.NormalizeQueryKey(refine);
            var options = PreviewBootstrap.Options;
            var decision = SearchTrialRules.Decide(
                SearchTrialStore.LoadUsed(options.StorageBaseName),
                options.SearchTrialLimit,
                _lastDebitedSearchKey,
                queryKey);

            switch (decision)
            {
                case SearchTrialDecision.RunWithoutDebit:
                    break;
                case SearchTrialDecision.Block:
                    ShowSearchTrialLock(SearchTrialLockKind.Exhausted);
                    return;
                case SearchTrialDecision.RunAndDebit:
                    // At this point the charge is only recorded as a key; it is applied after the
                    // search succeeds.
                    debitKey = queryKey;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(decision), decision, null);
            }
        }

        try
        {
            var hits = _libraryIndex.Search(refine, limit: 50);
            // Hits are highlighted with the typed text if there is any, otherwise the extension
            // filter, then the path prefix, else nothing. For example, empty text with extension
            // ".md" highlights ".md".
            var highlightSource = !string.IsNullOrEmpty(searchText)
                ? searchText
                : (refine.Extension ?? refine.RelativePathPrefix ?? "");
            // Looks up the snippet brush by resource key, falling back to LightGray when the key
            // cannot be resolved.
            var snippetFg = ResolveSearchSnippetBrush("TextSecondaryBrush", Brushes.LightGray);
            SearchResultsList.ItemsSource = hits
                .Select(h => new SearchHitRow(h, highlightSource, snippetFg))
                .ToList();
            ExportSearchButton.Visibility = hits.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            SearchStatusText.Text = hits.Count == 0
                ? LibraryStrings.Search_NoMatches
                : LibraryStrings.Format(LibraryStrings.Search_HitCount, hits.Count);
            CollapseSearchRefinePanel();
        }
        catch (Exception ex)
        {
            ExportSearchButton.Visibility = Visibility.Collapsed;
            SearchStatusText.Text = LibraryStrings.Format(LibraryStrings.Search_Failed, ex.Message);
            return;
        }

        // Increment returns the new count, which is reused below instead of reading the store
        // again.
        int? newUsed = null;
        if (debitKey != null)
        {
            newUsed = SearchTrialStore.Increment(PreviewBootstrap.Options.StorageBaseName);
            // The last charged key changes only when a charge actually happens.
            _lastDebitedSearchKey = debitKey;
        }

        // The lock card appears right after the search that uses up the allowance. For example,
        // limit 10 and used 9 becomes 10 after the increment, so the lock shows while this
        // search's hits stay listed. If uses remain, the card is hidden.
        if (IsSearchTrialActive())
        {
            var options = PreviewBootstrap.Options;
            var used = newUsed ?? SearchTrialStore.LoadUsed(options.StorageBaseName);
            if (debitKey != null && used >= options.SearchTrialLimit)
            {
                ShowSearchTrialLock(SearchTrialLockKind.Exhausted);
            }
            else if (used < options.SearchTrialLimit && SearchTrialLockCard != null)
            {
                SearchTrialLockCard.Visibility = Visibility.Collapsed;
            }
        }
        else if (SearchTrialLockCard != null)
        {
            SearchTrialLockCard.Visibility = Visibility.Collapsed;
        }

        RefreshSearchTrialChrome();
    }

    /// <summary>
    /// Clears the box, the refine filters, the results, the export button and the lock card, then
    /// shows the idle status. Trial counts are not touched.
    /// </summary>
    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        if (SearchBox != null)
            SearchBox.Text = "";
        ResetSearchRefineToDefaults();
        if (SearchResultsList != null)
            SearchResultsList.ItemsSource = null;
        if (ExportSearchButton != null)
            ExportSearchButton.Visibility = Visibility.Collapsed;
        if (SearchTrialLockCard != null)
            SearchTrialLockCard.Visibility = Visibility.Collapsed;
        SetSearchStatusIdle();
    }

    /// <summary>
    /// Puts the refine combos back to their defaults: the blank-tag item for extension and path,
    /// the "And" match mode, and the "TitleContent" scope. If any combo is missing, it only
    /// collapses the panel.
    /// </summary>
    private void ResetSearchRefineToDefaults()
    {
        if (SearchRefineExtensionCombo == null || SearchRefinePathCombo == null ||
            SearchRefineMatchCombo == null || SearchRefineScopeCombo == null)
        {
            CollapseSearchRefinePanel();
            return;
        }

        // Suppression stops each programmatic selection below from firing SearchRefine_Changed and
        // rerunning the search.
        _suppressSearchRefineChange = true;
        try
        {
            SelectRefineComboByTag(SearchRefineExtensionCombo, null);
            SelectRefineComboByTag(SearchRefinePathCombo, null);
            // GetSearchRefinePathPrefix reads Text rather than the selection, so Text is copied
            // from the selected item's content, or set empty when there is none.
            SearchRefinePathCombo.Text = (SearchRefinePathCombo.SelectedItem as ComboBoxItem)?.Content as string ?? "";
            SelectRefineComboByTag(SearchRefineMatchCombo, "And");
            SelectRefineComboByTag(SearchRefineScopeCombo, "TitleContent");
            CollapseSearchRefinePanel();
        }
        finally
        {
            _suppressSearchRefineChange = false;
        }

        // The toggle label is updated only after suppression is lifted and all combos hold their
        // final values.
        UpdateSearchRefineToggleLabel();
    }

    private void CollapseSearchRefinePanel()
    {
        if (SearchRefineToggle != null)
            SearchRefineToggle.IsChecked = false;
    }

    /// <summary>
    /// Shows a build-on-open hint when no library root is set. Otherwise it shows the number of
    /// indexed items.
    /// </summary>
    private void SetSearchStatusIdle()
    {
        if (SearchStatusText == null)
            return;

        SearchStatusText.Text = string.IsNullOrWhiteSpace(_libraryRoot)
            ? LibraryStrings.Search_IndexBuildsOnOpen
            : LibraryStrings.Format(LibraryStrings.Search_ReadyIndexed, _libraryIndex.IndexedCount);
    }

    /// <summary>
    /// Shows or hides the refine panel to match the toggle and switches the chevron glyph.
    /// Expanding also refills the combo items from the index.
    /// </summary>
    private void SearchRefineToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (SearchRefinePanel == null || SearchRefineToggle == null)
            return;

        var expanded = SearchRefineToggle.IsChecked == true;
        SearchRefinePanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        if (SearchRefineChevron != null)
            SearchRefineChevron.Text = expanded ? "\uE70E" : "\uE70D";
        if (expanded)
            RefreshSearchRefineOptions();
        UpdateSearchRefineToggleLabel();
    }

    /// <summary>
    /// On a user change the toggle label is updated, and the search reruns only when there is text
    /// or a structured filter. This keeps a cleared filter on an empty box from showing the prompt.
    /// </summary>
    private void SearchRefine_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSearchRefineChange)
            return;

        UpdateSearchRefineToggleLabel();
        var searchText = SearchBox?.Text?.Trim() ?? "";
        if (!string.IsNullOrEmpty(searchText) || CollectSearchRefine(searchText).HasStructuredFilters)
            RunSearch();
    }

    /// <summary>
    /// A non-null text argument is used as given. Null falls back to the trimmed search box text,
    /// and then to empty.
    /// </summary>
    internal LibrarySearchQuery CollectSearchRefine(string? text = null)
    {
        return new LibrarySearchQuery
        {
            Text = text ?? SearchBox?.Text?.Trim() ?? "",
            MatchMode = GetSearchRefineMatchMode(),
            TitleOnly = IsSearchRefineTitleOnly(),
            Extension = GetSearchRefineExtension(),
            RelativePathPrefix = GetSearchRefinePathPrefix()
        };
    }

    /// <summary>
    /// Only a selected item tagged "Or" (any case) gives Or; any other tag, or no selection, gives
    /// And.
    /// </summary>
    private LibraryFtsMatchMode GetSearchRefineMatchMode()
    {
        if (SearchRefineMatchCombo?.SelectedItem is ComboBoxItem item &&
            item.Tag is string tag &&
            string.Equals(tag, "Or", StringComparison.OrdinalIgnoreCase))
        {
            return LibraryFtsMatchMode.Or;
        }

        return LibraryFtsMatchMode.And;
    }

    /// <summary>
    /// Title-only search is chosen only by a selected item tagged "TitleOnly"; with no tagged
    /// selection, the scope covers title and content.
    /// </summary>
    private bool IsSearchRefineTitleOnly()
    {
        if (SearchRefineScopeCombo?.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            return string.Equals(tag, "TitleOnly", StringComparison.OrdinalIgnoreCase);

        return false;
    }

    /// <summary>
    /// A selected item's tag takes precedence; otherwise the typed combo text is normalized. The
    /// "any type" item carries an empty tag, which is also passed to NormalizeSearchExtension.
    /// </summary>
    private string? GetSearchRefineExtension()
    {
        if (SearchRefineExtensionCombo?.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            return LibraryIndexService.NormalizeSearchExtension(tag);

        return LibraryIndexService.NormalizeSearchExtension(SearchRefineExtensionCombo?.Text);
    }

    /// <summary>
    /// Returns null when the combo is missing, when its text is blank, or when the text equals the
    /// "any folder" label (ignoring case).
    /// </summary>
    private string? GetSearchRefinePathPrefix()
    {
        if (SearchRefinePathCombo == null)
            return null;

        var text = SearchRefinePathCombo.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(text) || IsAnyFolderLabel(text))
            return null;

        // If the text still matches the selected item's tag or content, the tag is used. Otherwise
        // the typed text is used. For example, a selected item tagged "docs/a" with the text
        // changed to "docs" gives the normalized "docs".
        if (SearchRefinePathCombo.SelectedItem is ComboBoxItem item)
        {
            var tag = item.Tag as string ?? "";
            var content = Convert.ToString(item.Content) ?? "";
            if (!string.IsNullOrWhiteSpace(tag) &&
                (text.Equals(tag, StringComparison.OrdinalIgnoreCase) ||
                 text.Equals(content, StringComparison.OrdinalIgnoreCase)))
            {
                return LibraryIndexService.NormalizeSearchPathPrefix(tag);
            }
        }

        return LibraryIndexService.NormalizeSearchPathPrefix(text);
    }

    private static bool IsAnyFolderLabel(string? text) =>
        string.Equals(text, LibraryStrings.Search_AnyFolder, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Refills the extension and path combos from the index or the file list, keeping the current
    /// choices. It saves the previous suppression value and restores it, not false, because
    /// ApplySearchRefine calls this while already suppressed.
    /// </summary>
    private void RefreshSearchRefineOptions()
    {
        if (SearchRefineExtensionCombo == null || SearchRefinePathCombo == null)
            return;

        var suppressed = _suppressSearchRefineChange;
        _suppressSearchRefineChange = true;
        try
        {
            // The current filters are read before the items are cleared, since clearing drops the
            // selection they depend on.
            var extension = GetSearchRefineExtension();
            var pathPrefix = GetSearchRefinePathPrefix();

            SearchRefineExtensionCombo.Items.Clear();
            SearchRefineExtensionCombo.Items.Add(new ComboBoxItem { Content = LibraryStrings.Search_AnyType, Tag = "" });
            foreach (var ext in GetExtensionsForRefine())
            {
                // The display text drops the leading dot and upper-cases the extension, so ".pdf"
                // shows as "PDF" while the tag stays ".pdf".
                var display = ext.TrimStart('.').ToUpperInvariant();
                SearchRefineExtensionCombo.Items.Add(new ComboBoxItem { Content = display, Tag = ext });
            }

            SelectRefineComboByTag(SearchRefineExtensionCombo, extension);

            var folderText = SearchRefinePathCombo.Text;
            SearchRefinePathCombo.Items.Clear();
            SearchRefinePathCombo.Items.Add(new ComboBoxItem { Content = LibraryStrings.Search_AnyFolder, Tag = "" });
            foreach (var folder in GetFoldersForRefine())
                SearchRefinePathCombo.Items.Add(new ComboBoxItem { Content = folder, Tag = folder });

            // A known folder is reselected by tag. An unknown prefix is added as its own item and
            // then selected. Otherwise, free text typed earlier is restored, or the "any folder"
            // item is selected.
            if (!string.IsNullOrWhiteSpace(pathPrefix))
            {
                if (!SelectRefineComboByTag(SearchRefinePathCombo, pathPrefix, false))
                {
                    SearchRefinePathCombo.Items.Add(new ComboBoxItem { Content = pathPrefix, Tag = pathPrefix });
                    SelectRefineComboByTag(SearchRefinePathCombo, pathPrefix, false);
                }
            }
            else if (!string.IsNullOrWhiteSpace(folderText) && !IsAnyFolderLabel(folderText))
            {
                SearchRefinePathCombo.Text = folderText;
            }
            else
            {
                SelectRefineComboByTag(SearchRefinePathCombo, null);
            }
        }
        finally
        {
            _suppressSearchRefineChange = suppressed;
        }
    }

    /// <summary>
    /// Uses the index's extension list when it has any. Otherwise it derives extensions from
    /// _libraryFiles, lower-cased with a leading dot, deduplicated and sorted. For example, "TXT"
    /// and ".txt" both become ".txt".
    /// </summary>
    private IReadOnlyList<string> GetExtensionsForRefine()
    {
        var indexed = _libraryIndex.GetIndexedExtensions();
        if (indexed.Count > 0)
            return indexed;

        return _libraryFiles
            .Select(f => f.Extension)
            .Where(e => !string.IsNullOrWhiteSpace(e))
            .Select(e => e.StartsWith('.') ? e.ToLowerInvariant() : "." + e.ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(e => e, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Uses the index's folder prefixes when it has any. Otherwise it collects every ancestor
    /// folder of the loaded files.
    /// </summary>
    private IReadOnlyList<string> GetFoldersForRefine()
    {
        var fromIndex = _libraryIndex.GetIndexedFolderPrefixes();
        if (fromIndex.Count > 0)
            return fromIndex;

        // Because the set ignores case, folders that differ only in case collapse to one entry,
        // and the result is already sorted.
        var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in _libraryFiles)
        {
            // Each ancestor folder is added. For "a/b/c.evtarel" the set gains "a/b" and then "a".
            // slash > 0 skips a leading slash.
            var relative = LibraryIndexService.NormalizeRelativePath(file.RelativePath);
            var slash = relative.LastIndexOf('/');
            while (slash > 0)
            {
                set.Add(relative[..slash]);
                relative = relative[..slash];
                slash = relative.LastIndexOf('/');
            }
        }

        return set.ToList();
    }

    /// <summary>
    /// Selects an item by tag, ignoring case, and returns true when something was selected. With a
    /// non-blank tag, only an exact tag match counts, and the fallback never applies. With a blank
    /// tag, the first blank-tagged item is chosen. If there is none, firstEmpty holds the first
    /// item whose tag is not blank, and that item is selected when fallbackEmpty is true.
    /// </summary>
    private static bool SelectRefineComboByTag(ComboBox combo, string? tag, bool fallbackEmpty = true)
    {
        ComboBoxItem? firstEmpty = null;
        foreach (var item in combo.Items.OfType<ComboBoxItem>())
        {
            var itemTag = item.Tag as string ?? string.Empty;

            if (string.IsNullOrWhiteSpace(tag))
            {
                if (string.IsNullOrWhiteSpace(itemTag))
                {
                    combo.SelectedItem = item;
                    return true;
                }

                firstEmpty ??= item;
                continue;
            }

            if (string.Equals(itemTag, tag, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = item;
                return true;
            }
        }

        if (fallbackEmpty && firstEmpty != null)
        {
            combo.SelectedItem = firstEmpty;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Loads a saved search's filters into the refine combos. The options are refreshed first, so
    /// the entry's extension and folder have items to select.
    /// </summary>
    private void ApplySearchRefine(SavedSearchEntry entry)
    {
        if (SearchRefineExtensionCombo == null || SearchRefinePathCombo == null ||
            SearchRefineMatchCombo == null || SearchRefineScopeCombo == null)
        {
            return;
        }

        // RefreshSearchRefineOptions sees the flag already true and leaves it true, so only the
        // finally block here clears it.
        _suppressSearchRefineChange = true;
        try
        {
            RefreshSearchRefineOptions();
            SelectRefineComboByTag(SearchRefineExtensionCombo, entry.Extension);
            if (!string.IsNullOrWhiteSpace(entry.PathPrefix))
            {
                if (!SelectRefineComboByTag(SearchRefinePathCombo, entry.PathPrefix, false))
                {
                    SearchRefinePathCombo.Items.Add(new ComboBoxItem { Content = entry.PathPrefix, Tag = entry.PathPrefix });
                    SelectRefineComboByTag(SearchRefinePathCombo, entry.PathPrefix, false);
                }
            }
            else
            {
                SelectRefineComboByTag(SearchRefinePathCombo, null);
            }

            // Any MatchMode other than "Or" (any case), including null, is treated as And.
            SelectRefineComboByTag(
                SearchRefineMatchCombo,
                string.Equals(entry.MatchMode, "Or", StringComparison.OrdinalIgnoreCase) ? "Or" : "And");
            SelectRefineComboByTag(SearchRefineScopeCombo, entry.TitleOnly ? "TitleOnly" : "TitleContent");

            // The panel is expanded only when the entry differs from the defaults (an extension, a
            // path prefix, Or matching, or title-only), so the non-default filters are visible.
            if ((!string.IsNullOrWhiteSpace(entry.Extension) ||
                 !string.IsNullOrWhiteSpace(entry.PathPrefix) ||
                 string.Equals(entry.MatchMode, "Or", StringComparison.OrdinalIgnoreCase) ||
                 entry.TitleOnly) && SearchRefineToggle != null)
            {
                SearchRefineToggle.IsChecked = true;
            }
        }
        finally
        {
            _suppressSearchRefineChange = false;
        }

        UpdateSearchRefineToggleLabel();
    }
}
