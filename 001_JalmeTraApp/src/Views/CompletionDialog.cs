using System.Diagnostics;
using System.IO;
using System.Windows;
using GalroVik.Preview;
using GalroVik.Purchasing;
using JalmeTra.App.Localization;
using JalmeTra.App.Purchasing;
using JalmeTra.Core.Conversion;
using JalmeTra.Core.Licensing;

namespace JalmeTra.App.Views;

/// <summary>
/// The summary after a conversion: GalroVik.Preview's completion dialog with this app's actions
/// (as HEICConverter.App's CompletionDialog does), and the batch remembered for the library's recents.
/// </summary>
public static class CompletionDialog
{
    public static bool? Show(
        Window owner,
        ConversionResult result,
        TimeSpan elapsed,
        string? outputFolder,
        OutputFormat format,
        int trialSkippedCount = 0,
        string? sessionLogPath = null)
    {
        App.EnsurePreviewConfigured();
        var actions = new ConversionCompleteHostActions
        {
            LeaveReview = () => new FeedbackWindow { Owner = owner }.ShowDialog(),
            ViewOutputFolder = () => Open(outputFolder, Directory.Exists),
            ViewLog = string.IsNullOrEmpty(sessionLogPath) ? null : () => Open(sessionLogPath, File.Exists),
            PlusMarketingUrl = PlusUpsellWindow.MarketingUrl,
            PlusPriceDisplay = PurchaseFlow.PlusPriceDisplayForEntitlement(App.HasStandardEntitlement),
            BuyPlusAsync = App.HasPlusEntitlement
                ? null
                : async dialogOwner =>
                {
                    await MainWindow.OpenPlusCheckoutAsync(dialogOwner).ConfigureAwait(true);
                    return App.HasPlusEntitlement;
                },
            EnterPlusKey = App.HasPlusEntitlement
                ? null
                : dialogOwner =>
                {
                    new LicenseWindow { Owner = dialogOwner }.ShowDialog();
                    return App.HasPlusEntitlement;
                },
            TrialBannerText = TrialBannerText(trialSkippedCount),
            StandardBuyButtonText = PurchaseFlow.UpgradeButtonTextWithPrice,
            BuyStandardLicenseAsync = App.HasStandardEntitlement
                ? null
                : async dialogOwner =>
                {
                    await PurchaseFlow.StartUpgradeAsync(dialogOwner, AppPurchaseSetup.RunStorePurchaseAsync, true).ConfigureAwait(true);
                    return App.HasStandardEntitlement;
                },
            EnterStandardLicenseKey = dialogOwner => new LicenseWindow { Owner = dialogOwner }.ShowDialog(),
            HideUnentitledLibraryMarketing = () => PurchaseChromeSettings.ShouldHideUnentitledMarketing,
            ShowHideOffersButton = () => PurchaseChromeSettings.CanCollapse && !PurchaseChromeSettings.ShouldHideUnentitledMarketing,
            HideOffers = () =>
            {
                if (!PurchaseChromeSettings.CanCollapse)
                    return;
                PurchaseChromeSettings.IsCollapsed = true;
                (owner as MainWindow)?.UpdateTrialBanner();
            },
        };
        var answer = ConversionLibraryHost.ShowCompletion(owner, Summary(result, elapsed, outputFolder), actions);
        RefreshRecents();
        return answer;
    }

    /// <summary>Records the batch for the library's recents without the dialog (Quick Convert's own summary is shown instead).</summary>
    public static void RememberResultAndRefreshRecents(Window owner, ConversionResult result, TimeSpan elapsed, string? libraryRoot)
    {
        if (result.SuccessCount == 0)
            return;
        App.EnsurePreviewConfigured();
        ConversionLibraryHost.RememberConversionBatch(Summary(result, elapsed, libraryRoot));
        RefreshRecents();
    }

    private static ConversionCompleteSummary Summary(ConversionResult result, TimeSpan elapsed, string? outputFolder) => new()
    {
        TotalCount = result.TotalCount,
        SuccessCount = result.SuccessCount,
        FailureCount = result.FailureCount,
        SkippedCount = result.SkippedCount,
        Elapsed = elapsed,
        InputBytes = result.TotalInputSize,
        OutputBytes = result.TotalOutputSize,
        OutputFolder = outputFolder,
        SuccessfulOutputPaths = result.SuccessfulFiles.Select(f => f.OutputPath).ToList(),
    };

    private static void RefreshRecents()
    {
        foreach (var main in Application.Current.Windows.OfType<MainWindow>())
            main.RefreshLibraryRecents();
    }

    /// <summary>Trial users see what this run held back, or what remains; Standard users are offered Plus.</summary>
    private static string? TrialBannerText(int trialSkippedCount)
    {
        var status = App.LicenseManager.GetStatus();
        if (status.State == LicenseState.Licensed)
            return App.HasPlusEntitlement ? null : Strings.Main_StandardLicensedBanner;
        if (status.State == LicenseState.TrialExpired)
            return Strings.Main_TrialExpiredBanner;
        return trialSkippedCount > 0
            ? $"{trialSkippedCount} files were skipped because the trial limit was reached. {Strings.Main_TrialExpiredBanner}"
            : string.Format(Strings.Main_TrialBannerFormat, status.TrialFilesRemaining, App.LicenseManager.TrialFileLimit);
    }

    private static void Open(string? path, Func<string, bool> exists)
    {
        if (string.IsNullOrEmpty(path) || !exists(path))
            return;
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
    }
}
