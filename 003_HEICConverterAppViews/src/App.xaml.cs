/*
 * Starts the converter and holds the app-wide licence state. Startup applies the theme, configures
 * purchasing, and starts the pricing fetch without waiting for it. It then opens the main window
 * on the first argument that is an existing folder. The Conversion Library is configured lazily:
 * each helper that opens it or feeds it converted files calls EnsurePreviewConfigured first. The
 * feeding helpers do nothing without Plus and swallow every exception.
 */
using System.IO;
using System.Windows;
using GalroVik.Preview;
using GalroVik.Purchasing;
using HEICConverter.App.Purchasing;
using HEICConverter.Core.Licensing;

namespace HEICConverter.App;

public partial class App : Application
{
    public static LicenseManager LicenseManager { get; } = new(HeicProduct.Configuration);

    public static PlusLicenseManager PlusLicenseManager { get; } = new(HeicProduct.Configuration);

    /// <summary>
    /// Only the Licensed state counts as owning Standard; any other status reads as not owned.
    /// </summary>
    public static bool HasStandardEntitlement => LicenseManager.GetStatus().State == LicenseState.Licensed;

    /// <summary>A Plus key grants the Conversion Library only together with Standard.</summary>
    public static bool HasPlusEntitlement => HasStandardEntitlement && PlusLicenseManager.IsLicensed;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ThemeManager.Apply();
        // Purchase options must be set first. RefreshPricingAsync returns at once while
        // PurchaseBootstrap.Options is still null.
        AppPurchaseSetup.Configure();
        // Discarded, not awaited. Prices arrive while the window opens, and a failed fetch is
        // already swallowed inside.
        _ = PurchaseBootstrap.RefreshPricingAsync();
        // Picks the first argument naming an existing directory; with none, folder is null.
        var folder = e.Args.FirstOrDefault(Directory.Exists);
        MainWindow = new Views.MainWindow(folder);
        MainWindow.Show();
    }

    /// <summary>Configures the Conversion Library once, with what it asks of its host.</summary>
    public static void EnsurePreviewConfigured()
    {
        // Guards against configuring twice, so callers can invoke this before every library use.
        if (PreviewBootstrap.IsConfigured)
            return;
        PreviewBootstrap.Configure(new PreviewHostOptions
        {
            StorageBaseName = HeicProduct.Configuration.StorageBaseName,
            SearchTrialLimit = 10,
            VirtualHostName = "heic-library.local",
            SettingsStore = JsonPreviewSettingsStore.LoadOrCreate(HeicProduct.Configuration.StorageBaseName),
            WebView2UserDataFolderName = @"HEICConverter\WebView2\Library",
            Entitlement = ViewerEntitlement.FromLicense(() => HasPlusEntitlement, "The Conversion Library is part of HEIC Converter Plus."),
            FolderPicker = (owner, initial) =>
            {
                var dialog = new Helpers.FolderBrowserDialog { Owner = owner, InitialPath = initial };
                // ShowDialog returns a nullable bool. Only true yields the chosen path; cancelling
                // or closing yields null.
                return dialog.ShowDialog() == true ? dialog.SelectedPath : null;
            },
            SearchTrialPurchase = new SearchTrialPurchaseOptions
            {
                IsStandardOwned = () => HasStandardEntitlement,
                BuyPlus = owner => Views.MainWindow.OpenPlusCheckoutAsync(owner),
                BuyStandard = owner => PurchaseFlow.StartUpgradeAsync(owner, AppPurchaseSetup.RunStorePurchaseAsync),
                EnterPlusKey = owner => new Views.LicenseWindow { Owner = owner }.ShowDialog(),
                MarketingUrl = () => Views.CompletionDialog.PlusMarketingUrl
            }
        });
    }

    public static void OpenConversionLibrary(Window owner, string? folder = null)
    {
        EnsurePreviewConfigured();
        ConversionLibraryHost.TryOpenLibrary(owner, folder, (dialogOwner, message) =>
        {
            // Falls back to owner when the library passes no window of its own for the message.
            MessageBox.Show(dialogOwner ?? owner, message, "Conversion Library");
            return true;
        });
    }

    /// <summary>The output folder when one was chosen, else the scanned folder.</summary>
    public static string? ResolveLibraryIndexRoot(string? outputDirectory, string? rootPath) =>
        !string.IsNullOrWhiteSpace(outputDirectory) ? outputDirectory : string.IsNullOrWhiteSpace(rootPath) ? null : rootPath;

    /// <summary>Queues one converted file for the library's index; called from worker threads and never throws.</summary>
    public static void TryEnqueueLibraryIndex(string outputPath, string? libraryRoot)
    {
        // No Plus entitlement or a blank path means nothing is queued; Plus also requires
        // Standard.
        if (!HasPlusEntitlement || string.IsNullOrWhiteSpace(outputPath))
            return;
        try
        {
            EnsurePreviewConfigured();
            ConversionLibraryHost.EnqueueConvertedOutput(outputPath, libraryRoot);
        }
        catch
        {
            // Indexing is a convenience; a conversion never fails because of it.
        }
    }

    /// <summary>Queues a finished batch for the library's index and writes it out in the background.</summary>
    public static void TryFlushLibraryIndexInBackground(IEnumerable<string> outputPaths, string? libraryRoot)
    {
        if (!HasPlusEntitlement)
            return;
        try
        {
            EnsurePreviewConfigured();
            ConversionLibraryHost.EnqueueConvertedOutputsBackfill(outputPaths, libraryRoot);
            // The flush task is discarded, so the caller returns at once while the batch is
            // written in the background. Its failures are not observed here.
            _ = ConversionLibraryHost.FlushPendingSnapshotAsync(TimeSpan.FromSeconds(30));
        }
        catch
        {
        }
    }
}
