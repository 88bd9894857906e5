/*
 * Handles the end of a conversion run: it records the run in conversion history, condenses the
 * result into a summary and hands that summary to the conversion library's completion view along
 * with a set of host callbacks. The callbacks open the output folder, save a PDF or CSV report,
 * leave feedback and run the purchase and license-key flows. Purchase callbacks re-read the app's
 * entitlement flags after they finish, so the view can learn whether a purchase took effect.
 * Banner and button text is built from the license status and from price strings in the purchase
 * options, with fixed fallbacks when an option is blank.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using HEICConverter.Core.Conversion;
using HEICConverter.Core.History;
using HEICConverter.App.Purchasing;
using Microsoft.Win32;
using GalroVik.Preview;
using GalroVik.Purchasing;

namespace HEICConverter.App.Views;

public static class CompletionDialog
{
    /// <summary>The Conversion Library's page, for the summary's and the library's "Learn more".</summary>
    internal const string PlusMarketingUrl = "https://photo-tools.example/conversion-library";

    /// <summary>
    /// Uses the configured Standard price text when it is non-blank and a fixed display string
    /// otherwise; the trial banner is built from this value.
    /// </summary>
    private static string StandardPriceDisplay =>
        string.IsNullOrWhiteSpace(PurchaseBootstrap.Options?.LicensePriceDisplay)
            ? "$19.95"
            : PurchaseBootstrap.Options!.LicensePriceDisplay!;

    private static string PlusAddonPriceDisplay =>
        string.IsNullOrWhiteSpace(PurchaseBootstrap.Options?.PlusAddonPriceDisplay)
            ? "$29.95"
            : PurchaseBootstrap.Options!.PlusAddonPriceDisplay!;

    /// <summary>
    /// Picks the configured bundle price or the fixed fallback, then passes it through
    /// RemotePricing's normalization with that same fallback.
    /// </summary>
    private static string PlusBundlePriceDisplay =>
        RemotePricing.NormalizePlusBundleDisplayPrice(
            string.IsNullOrWhiteSpace(PurchaseBootstrap.Options?.PlusBundlePriceDisplay)
                ? "$49.90"
                : PurchaseBootstrap.Options!.PlusBundlePriceDisplay!,
            "$49.90");

    /// <summary>
    /// Reads both entitlements at call time, so each call reflects any purchase made since the last
    /// one. The Plus key button is labelled "Enter Plus Key" only when Standard is held and Plus is
    /// not.
    /// </summary>
    private static PurchaseCtaState BuildPurchaseCtas(int trialSkippedCount)
    {
        var hasStandard = App.HasStandardEntitlement;
        var hasPlus = App.HasPlusEntitlement;
        return new PurchaseCtaState
        {
            ShowStandard = !hasStandard,
            ShowPlus = !hasPlus,
            StandardButtonText = PurchaseFlow.UpgradeButtonTextWithPrice,
            PlusButtonText = PurchaseFlow.PlusUpgradeButtonTextForEntitlement(hasStandard),
            PlusPriceDisplay = PurchaseFlow.PlusPriceDisplayForEntitlement(hasStandard),
            TrialBannerText = BuildTrialBannerText(trialSkippedCount),
            EnterKeyButtonText = hasStandard && !hasPlus ? "Enter Plus Key" : "Enter Key",
        };
    }

    public static bool? Show(
        Window owner,
        ConversionResult result,
        TimeSpan elapsed,
        string outputFolder,
        OutputFormat format = OutputFormat.Jpg,
        OutputMode mode = OutputMode.Alongside,
        // Files that were skipped this run because the trial allowance was
        // already exhausted. Only meaningful when LicenseState is Trial —
        // the summary surfaces this count so the user can see what was held
        // back instead of just seeing fewer success rows in the table.
        int trialSkippedCount = 0)
    {
        // Preview configuration runs first, and history is written before the completion view
        // opens, so the run is stored whatever the user does in the view.
        App.EnsurePreviewConfigured();
        RecordHistory(result, elapsed, outputFolder, format, mode);

        // The total counts every outcome; for example, 8 successes, 1 failure and 1 skip give 10.
        // Byte totals and output paths come from successful files only.
        var summary = new ConversionCompleteSummary
        {
            TotalCount = result.SuccessCount + result.FailureCount + result.SkippedCount,
            SuccessCount = result.SuccessCount,
            FailureCount = result.FailureCount,
            SkippedCount = result.SkippedCount,
            Elapsed = elapsed,
            InputBytes = result.SuccessfulFiles.Sum(f => f.SourceFile.FileSize),
            OutputBytes = result.SuccessfulFiles.Sum(f => f.OutputFileSize),
            OutputFolder = outputFolder,
            SuccessfulOutputPaths = result.SuccessfulFiles.Select(f => f.OutputPath).ToList()
        };

        var hostActions = new ConversionCompleteHostActions
        {
            LeaveReview = () => new FeedbackWindow { Owner = owner }.ShowDialog(),
            ViewOutputFolder = () =>
            {
                // Opening the folder is skipped when the path is empty or no longer exists, and
                // any launch error is ignored.
                if (!string.IsNullOrEmpty(outputFolder) && Directory.Exists(outputFolder))
                {
                    try { Process.Start("explorer.exe", outputFolder); } catch { }
                }
            },
            SavePdfReport = () =>
                new ConversionCompleteDialog(result, outputFolder, format, mode, elapsed, false)
                    { Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? owner }.PromptSavePdf(),
            SaveCsv = () => SaveCsv(owner, result),
            PlusMarketingUrl = PlusMarketingUrl,
            PlusPromoVideoPath = ResolvePlusPromoVideoPath(),
            PlusPriceDisplay = PurchaseFlow.PlusPriceDisplayForEntitlement(App.HasStandardEntitlement),
            BuyPlusAsync = App.HasPlusEntitlement
                ? null
                : async dialogOwner =>
                {
                    // ConfigureAwait(true) resumes on the captured context, so the entitlement
                    // read and the view's follow-up run on the caller's UI thread. The returned
                    // flag tells the view whether checkout actually granted Plus.
                    await global::HEICConverter.App.Views.MainWindow.OpenPlusCheckoutAsync(dialogOwner)
                        .ConfigureAwait(true);
                    return App.HasPlusEntitlement;
                },
            EnterPlusKey = App.HasPlusEntitlement
                ? null
                : dialogOwner =>
                {
                    new LicenseWindow { Owner = dialogOwner }.ShowDialog();
                    return App.HasPlusEntitlement;
                },
            TrialBannerText = BuildTrialBannerText(trialSkippedCount),
            StandardBuyButtonText = PurchaseFlow.UpgradeButtonTextWithPrice,
            BuyStandardLicenseAsync = App.HasStandardEntitlement
                ? null
                : async dialogOwner =>
                {
                    await PurchaseFlow.StartUpgradeAsync(
                        dialogOwner,
                        Purchasing.AppPurchaseSetup.RunStorePurchaseAsync).ConfigureAwait(true);
                    return App.HasStandardEntitlement;
                },
            GetPurchaseCtas = () => BuildPurchaseCtas(trialSkippedCount),
            HideUnentitledLibraryMarketing = () => PurchaseChromeSettings.ShouldHideUnentitledMarketing,
            ShowHideOffersButton = () => PurchaseChromeSettings.CanCollapse
                && !PurchaseChromeSettings.ShouldHideUnentitledMarketing,
            HideOffers = () =>
            {
                // After collapsing, the main window's trial banner is refreshed only when the
                // owner is the main window.
                if (!PurchaseChromeSettings.CanCollapse)
                    return;
                PurchaseChromeSettings.IsCollapsed = true;
                if (owner is global::HEICConverter.App.Views.MainWindow main)
                    main.UpdateTrialBanner();
            },
            EnterStandardLicenseKey = dialogOwner =>
            {
                new LicenseWindow { Owner = owner }.ShowDialog();
            }
        };

        return ConversionLibraryHost.ShowCompletion(owner, summary, hostActions);
    }

    /// <summary>
    /// Chooses the banner by license state. A licensed user without Plus sees the add-on offer, and
    /// a licensed user with Plus gets null, meaning no banner. A trial user with skipped files sees
    /// the skip count. Other trial users see remaining conversions against the trial limit.
    /// </summary>
    private static string? BuildTrialBannerText(int trialSkippedCount)
    {
        var status = App.LicenseManager.GetStatus();
        var standardPrice = StandardPriceDisplay;
        var plusPrice = PlusAddonPriceDisplay;
        var plusBundlePrice = PlusBundlePriceDisplay;
        if (status.State == LicenseState.Licensed)
        {
            if (!App.HasPlusEntitlement)
                return $"Standard is active. Purchase Plus add-on ({plusPrice}) for Conversion Library.";
            return null;
        }
        if (trialSkippedCount > 0)
        {
            // The count switches between singular and plural wording; for example, 3 gives "3
            // files were skipped…".
            return trialSkippedCount == 1
                ? $"1 file was skipped because your trial limit was reached. Purchase Standard ({standardPrice}) for conversions only, or Plus ({plusBundlePrice}) for conversions plus Conversion Library."
                : $"{trialSkippedCount} files were skipped because your trial limit was reached. Purchase Standard ({standardPrice}) for conversions only, or Plus ({plusBundlePrice}) for conversions plus Conversion Library.";
        }
        return $"You have {status.TrialFilesRemaining} of {App.LicenseManager.TrialFileLimit} trial conversions remaining. Purchase Standard ({standardPrice}) for conversions only, or Plus ({plusBundlePrice}) for conversions plus Conversion Library.";
    }

    /// <summary>
    /// Returns the first candidate file that exists, in the listed order, or null when none is
    /// present.
    /// </summary>
    private static string? ResolvePlusPromoVideoPath()
    {
        var baseDir = AppContext.BaseDirectory;
        var candidates = new[]
        {
            Path.Combine(baseDir, "Assets", "ConversionLibraryPromo.mp4"),
            Path.Combine(baseDir, "Assets", "Conversion-Library-Slideshow.mp4"),
            Path.Combine(baseDir, "Assets", "plus-experience.mp4")
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Any exception, including the one thrown for an unmatched output mode, is swallowed by the
    /// catch, so no session is recorded but the completion view still opens.
    /// </summary>
    private static void RecordHistory(
        ConversionResult result,
        TimeSpan elapsed,
        string outputFolder,
        OutputFormat format,
        OutputMode mode)
    {
        try
        {
            var modeString = mode switch
            {
                OutputMode.Alongside => "Alongside",
                OutputMode.Replace => "Replace",
                OutputMode.Export => "Export",
                _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
            };
            var files = new List<ConversionFileRecord>();
            // Only successful and failed files get per-file records; skipped files appear only in
            // the session counts.
            foreach (var success in result.SuccessfulFiles)
            {
                files.Add(new ConversionFileRecord
                {
                    SourcePath = success.SourceFile.FullPath,
                    SourceFileName = success.SourceFile.FileName,
                    OutputPath = success.OutputPath,
                    InputSize = success.SourceFile.FileSize,
                    OutputSize = success.OutputFileSize,
                    Status = "success"
                });
            }

            foreach (var failure in result.FailedFiles)
            {
                var source = failure.File;
                files.Add(new ConversionFileRecord
                {
                    SourcePath = source.FullPath,
                    SourceFileName = source.FileName,
                    OutputPath = failure.OutputPath,
                    InputSize = source.FileSize,
                    Status = "failed",
                    Error = failure.Error
                });
            }

            var session = new ConversionSession
            {
                Formats = new List<string> { format.GetDisplayName() },
                InputDirectory = result.SuccessfulFiles.FirstOrDefault()?.SourceFile.Directory
                    ?? result.FailedFiles.FirstOrDefault().File?.Directory,
                OutputDirectory = outputFolder,
                OutputMode = modeString,
                TotalFiles = result.SuccessCount + result.FailureCount + result.SkippedCount,
                SuccessCount = result.SuccessCount,
                FailureCount = result.FailureCount,
                SkippedCount = result.SkippedCount,
                ElapsedSeconds = elapsed.TotalSeconds,
                Files = files
            };

            var service = new ConversionHistoryService();
            service.AddSession(session);
        }
        catch { }
    }

    /// <summary>
    /// Nothing is written if the save dialog is cancelled or returns a blank name.
    /// </summary>
    private static void SaveCsv(Window owner, ConversionResult result)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save Conversion Log CSV",
            FileName = $"ConversionLog_{DateTime.Now:yyyy-MM-dd_HHmmss}.csv",
            Filter = "CSV Files (*.csv)|*.csv",
            DefaultExt = ".csv"
        };

        if (dialog.ShowDialog(owner) == true && !string.IsNullOrWhiteSpace(dialog.FileName))
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                // Every row has the header's eight columns. Failed rows leave Output Size empty.
                // Skipped rows leave the three output columns empty and put the skip reason in the
                // Error column.
                sb.AppendLine("Status,Source Path,Source File,Source Size (bytes),Output Path,Output File,Output Size (bytes),Error");

                foreach (var f in result.SuccessfulFiles)
                {
                    var row = string.Join(",", new[] {
                        "Success",
                        CsvEsc(f.SourceFile.FullPath),
                        CsvEsc(f.SourceFile.FileName),
                        f.SourceFile.FileSize.ToString(),
                        CsvEsc(f.OutputPath),
                        CsvEsc(f.OutputFileName),
                        f.OutputFileSize.ToString(),
                        ""
                    });
                    sb.AppendLine(row);
                }

                foreach (var f in result.FailedFiles)
                {
                    var row = string.Join(",", new[] {
                        "Failed",
                        CsvEsc(f.File.FullPath),
                        CsvEsc(f.File.FileName),
                        f.File.FileSize.ToString(),
                        CsvEsc(f.OutputPath),
                        CsvEsc(Path.GetFileName(f.OutputPath)),
                        "",
                        CsvEsc(f.Error)
                    });
                    sb.AppendLine(row);
                }

                foreach (var f in result.SkippedFiles)
                {
                    var row = string.Join(",", new[] {
                        "Skipped",
                        CsvEsc(f.File.FullPath),
                        CsvEsc(f.File.FileName),
                        f.File.FileSize.ToString(),
                        "",
                        "",
                        "",
                        CsvEsc(f.Reason)
                    });
                    sb.AppendLine(row);
                }

                // Encoding.UTF8 writes a byte-order mark at the start of the file.
                File.WriteAllText(dialog.FileName, sb.ToString(), System.Text.Encoding.UTF8);

                if (MessageBox.Show(owner,
                    "CSV log saved successfully! Would you like to open it?",
                    "CSV Saved",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // The shell opens the file with its associated program. A launch failure here
                    // falls into the same catch and is reported as a failed save even though the
                    // file was written.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = dialog.FileName,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner,
                    "Failed to save CSV: " + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Null or empty becomes an empty field. A value containing a comma, quote or newline is
    /// wrapped in quotes with inner quotes doubled, so a,"b" becomes "a,""b""". Other values pass
    /// through unchanged.
    /// </summary>
    private static string CsvEsc(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }
}
