using System.IO;
using System.Windows;
using GalroVik.Preview;
using GalroVik.Purchasing;
using JalmeTra.App.Localization;
using JalmeTra.App.Preview;
using JalmeTra.App.Purchasing;
using JalmeTra.App.Services;
using JalmeTra.App.Store;
using JalmeTra.App.Views;
using JalmeTra.Core.Conversion;
using JalmeTra.Core.Licensing;

namespace JalmeTra.App;

/// <summary>The licences, the start's windows and the Conversion Library host the windows call.</summary>
public partial class App
{
    public static ProductConfiguration Product => ProductConfigurations.WordPerfect;

    public static LicenseManager LicenseManager { get; } = new(Product);

    public static PlusLicenseManager PlusLicenseManager { get; } = new(Product);

    /// <summary>PDF output of the converters JalmeTra.Core runs itself; set on each ConversionService.</summary>
    public static IHtmlToPdfRenderer PdfRenderer { get; } = new WebView2HtmlToPdfRenderer();

    public static bool HasStandardEntitlement => LicenseManager.GetStatus().State == LicenseState.Licensed;

    /// <summary>A Plus key grants the Conversion Library only together with Standard.</summary>
    public static bool HasPlusEntitlement => HasStandardEntitlement && PlusLicenseManager.IsLicensed;

    /// <summary>Runs after OnStartup's settings, theme and culture: purchase set-up, then the window the command line asks for.</summary>
    async partial void StartWindows(string[] args)
    {
        AppPurchaseSetup.Configure();
        await StoreBootstrap.InitializeAsync();
        LibraryStartMenuShortcut.Sync(HasPlusEntitlement);

        if (args.Contains(LibraryStartMenuShortcut.Arguments))
        {
            OpenConversionLibrary(null);
            return;
        }

        // "--quick" opens the given files and folders in Quick Convert.
        var paths = args.Where(a => a != QuickConvertArgument).ToList();
        Window window = args.Contains(QuickConvertArgument) && paths.Count > 0
            ? new QuickConvertWindow(paths)
            : new Views.MainWindow { StartupPath = paths.FirstOrDefault() };
        MainWindow = window;
        window.Show();
    }

    private const string QuickConvertArgument = "--quick";

    public static void OnLicenseStateChanged()
    {
        LibraryStartMenuShortcut.Sync(HasPlusEntitlement);
        foreach (var main in Current.Windows.OfType<Views.MainWindow>())
        {
            main.UpdateTrialBanner();
            main.RefreshLibraryRecents();
        }
    }

    /// <summary>Configures GalroVik.Preview once, with what it asks of its host.</summary>
    public static void EnsurePreviewConfigured()
    {
        if (PreviewBootstrap.IsConfigured)
            return;
        PreviewTheme.HookTitleBar = HookTitleBarTheme;
        PreviewBootstrap.Configure(new PreviewHostOptions
        {
            StorageBaseName = Product.StorageBaseName,
            SearchTrialLimit = 10,
            UiCulture = Strings.Culture,
            HostUiLanguageTag = Settings.Default.UiLanguage,
            PersistHostUiLanguage = tag =>
            {
                Settings.Default.UiLanguage = tag;
                Settings.Default.Save();
            },
            VirtualHostName = "wpd-library.local",
            SettingsStore = JsonPreviewSettingsStore.LoadOrCreate(Product.StorageBaseName),
            WebView2UserDataFolderName = @"JalmeTra\WebView2\Library",
            ImageBackend = new MagickImagePreviewBackend(),
            DocumentTextProvider = new WpdDocumentTextProvider(),
            Entitlement = ViewerEntitlement.FromLicense(() => HasPlusEntitlement, () => Strings.Msg_LibraryBlurb),
            FolderPicker = (owner, initial) =>
            {
                var dialog = new FolderBrowserWindow(initial) { Owner = owner };
                dialog.ConfigureForOutputFolder();
                return dialog.ShowDialog() == true ? dialog.SelectedPath : null;
            },
            SearchTrialPurchase = new SearchTrialPurchaseOptions
            {
                BuyPlusLabel = () => PurchaseFlow.PlusUpgradeButtonTextForEntitlement(HasStandardEntitlement),
                BuyStandardLabel = () => PurchaseFlow.UpgradeButtonTextWithPrice,
                IsStandardOwned = () => HasStandardEntitlement,
                BuyPlus = owner => Views.MainWindow.OpenPlusCheckoutAsync(owner),
                BuyStandard = owner => PurchaseFlow.StartUpgradeAsync(owner, AppPurchaseSetup.RunStorePurchaseAsync, true),
                EnterPlusKey = owner => new LicenseWindow { Owner = owner }.ShowDialog(),
                MarketingUrl = () => PlusUpsellWindow.MarketingUrl,
            },
        });
    }

    public static void OpenConversionLibrary(Window? owner, string? folder = null)
    {
        EnsurePreviewConfigured();
        ConversionLibraryHost.TryOpenLibrary(owner, folder, (dialogOwner, message) =>
        {
            new PlusUpsellWindow(message) { Owner = dialogOwner ?? owner }.ShowDialog();
            return true;
        });
    }

    /// <summary>The output folder when one was chosen, else the source folder.</summary>
    public static string? ResolveLibraryIndexRoot(string? outputDirectory, string? sourceRoot) =>
        !string.IsNullOrWhiteSpace(outputDirectory) ? outputDirectory
        : string.IsNullOrWhiteSpace(sourceRoot) ? null : sourceRoot;

    /// <summary>Queues one converted file for the library's index (Plus only); called from worker threads and never throws.</summary>
    public static void TryEnqueueLibraryIndex(string outputPath, string? libraryRoot)
    {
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

    /// <summary>Queues a finished batch for the index, then writes the queue out in the background.</summary>
    public static void TryFlushLibraryIndexInBackground(IEnumerable<string> outputPaths, string? libraryRoot)
    {
        if (!HasPlusEntitlement)
            return;
        try
        {
            EnsurePreviewConfigured();
            ConversionLibraryHost.EnqueueConvertedOutputsBackfill(outputPaths.Where(File.Exists).ToList(), libraryRoot);
        }
        catch
        {
        }
        TryFlushLibraryIndexInBackground();
    }

    /// <summary>
    /// Writes what the conversion queued out to the index in the background. The outputs were queued
    /// with their library root (<paramref name="rootOverride"/> is the one the caller resolved), so
    /// the flush covers them whatever <paramref name="onlyRoot"/> names.
    /// </summary>
    public static void TryFlushLibraryIndexInBackground(string? onlyRoot = null, string? rootOverride = null)
    {
        if (!HasPlusEntitlement)
            return;
        try
        {
            EnsurePreviewConfigured();
            _ = ConversionLibraryHost.FlushPendingSnapshotAsync(TimeSpan.FromSeconds(30));
        }
        catch
        {
        }
    }
}
