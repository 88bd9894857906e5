using System.Globalization;
using System.Windows;
using GalroVik.Preview.Abstractions;

namespace GalroVik.Preview;

/// <summary>
/// What a host supplies to <see cref="PreviewBootstrap.Configure(PreviewHostOptions)"/>.
/// </summary>
public sealed class PreviewHostOptions
{
    /// <summary>Folder name under LocalApplicationData for the library's stores and settings.</summary>
    public required string StorageBaseName { get; init; }

    /// <summary>Free library searches for an unentitled viewer; zero or less means no trial.</summary>
    public int SearchTrialLimit { get; init; }

    /// <summary>The host's UI culture, if it runs in a chosen language.</summary>
    public CultureInfo? UiCulture { get; init; }

    /// <summary>The language tag the host has saved; kept current when the library changes language.</summary>
    public string? HostUiLanguageTag { get; set; }

    /// <summary>Saves a language tag in the host's own settings; null when the host keeps none.</summary>
    public Action<string>? PersistHostUiLanguage { get; init; }

    /// <summary>Host name that WebView2 maps to the library folder.</summary>
    public required string VirtualHostName { get; init; }

    public required IPreviewSettingsStore SettingsStore { get; init; }

    /// <summary>Folder name under LocalApplicationData for the WebView2 profiles.</summary>
    public required string WebView2UserDataFolderName { get; init; }

    public IImagePreviewBackend? ImageBackend { get; init; }

    public IDocumentTextProvider? DocumentTextProvider { get; init; }

    public required IViewerEntitlement Entitlement { get; init; }

    /// <summary>Asks for a folder (owner, initial folder); returns null when cancelled.</summary>
    /// <remarks>No initializer: the constructor must not touch a WPF type, so hosts set it.</remarks>
#pragma warning disable CS8618
    public Func<Window, string?, string?> FolderPicker { get; init; }
#pragma warning restore CS8618

    /// <summary>soffice to use for LibreOffice previews; null finds it.</summary>
    public string? SofficePath { get; init; }

    public bool UsesLibreOfficePreview { get; init; }

    public SearchTrialPurchaseOptions SearchTrialPurchase { get; init; } = new();
}

/// <summary>
/// The search trial's purchase buttons; a null callback hides or skips its entry point.
/// </summary>
public sealed class SearchTrialPurchaseOptions
{
    public Func<string?>? BuyPlusLabel { get; init; }

    public Func<string?>? BuyStandardLabel { get; init; }

    public Func<bool>? IsStandardOwned { get; init; }

    public Func<Window, Task>? BuyPlus { get; init; }

    public Func<Window, Task>? BuyStandard { get; init; }

    public Action<Window>? EnterPlusKey { get; init; }

    public Func<string?>? MarketingUrl { get; init; }
}
