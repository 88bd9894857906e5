namespace GalroVik.Purchasing;

/// <summary>
/// The product's store settings, set by the app at startup (PurchaseBootstrap.Configure); the
/// prices and payment links may be replaced by the server's pricing.
/// </summary>
public sealed class PurchaseProductOptions
{
    private string? _successUrlPrefix;
    private string? _cancelUrlPrefix;

    public string ApiBaseUrl { get; set; } = string.Empty;
    public string CreateCheckoutPath { get; set; } = "/api/checkout/create";
    public string CheckoutStatusPath { get; set; } = "/api/checkout/status";
    public string PricingPath { get; set; } = "/api/pricing";

    /// <summary>
    /// Addresses are matched with StartsWith, so a blank prefix would match every page: when none is
    /// set, the checkout return pages under ApiBaseUrl are used.
    /// </summary>
    public string SuccessUrlPrefix
    {
        get => string.IsNullOrWhiteSpace(_successUrlPrefix) ? ApiBaseUrl.TrimEnd('/') + "/app/purchase/success" : _successUrlPrefix;
        set => _successUrlPrefix = value;
    }

    public string CancelUrlPrefix
    {
        get => string.IsNullOrWhiteSpace(_cancelUrlPrefix) ? ApiBaseUrl.TrimEnd('/') + "/app/purchase/cancel" : _cancelUrlPrefix;
        set => _cancelUrlPrefix = value;
    }

    /// <summary>Further path markers that count as checkout success when the address carries a session_id.</summary>
    public IReadOnlyList<string> AdditionalCheckoutSuccessPathContains { get; set; } = Array.Empty<string>();

    /// <summary>The UI language to ask the checkout page for; null or blank leaves it to the browser.</summary>
    public Func<string?>? CheckoutUiLocale { get; set; }

    /// <summary>The checkout browser's data folder, under the user's local application data.</summary>
    public string WebView2UserDataFolderName { get; set; } = string.Empty;

    public string ProductDisplayName { get; set; } = string.Empty;
    public int TrialFileLimit { get; set; }

    public string StripePaymentLink { get; set; } = string.Empty;
    public string? PlusBundleStripePaymentLink { get; set; }
    public string? PlusAddonStripePaymentLink { get; set; }
    public string? CommercialStripePaymentLink { get; set; }
    public string? PlusCommercialStripePaymentLink { get; set; }
    public string? PlusAddonCommercialStripePaymentLink { get; set; }

    public string? LicensePriceDisplay { get; set; }
    public string? PlusBundlePriceDisplay { get; set; }
    public string? PlusAddonPriceDisplay { get; set; }
    public string? CommercialLicensePriceDisplay { get; set; }
    public string? PlusCommercialPriceDisplay { get; set; }
    public string? PlusAddonCommercialPriceDisplay { get; set; }
}
