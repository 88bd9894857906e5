namespace GalroVik.Purchasing;

/// <summary>
/// Compile-time distribution flags. Shared purchasing code must query these constants rather than
/// duplicating channel assumptions in WPF or WinUI code.
/// </summary>
public static class DistributionChannel
{
    /// <summary>
    /// These are const, so callers in other assemblies compile in the value; changing one requires
    /// rebuilding them.
    /// </summary>
    public const bool UsesStoreIap = false;
    public const bool UsesInAppStripeCheckout = true;
    public const bool UsesExternalBrowserCheckout = false;
    public const bool IsMicrosoftStoreIapPackage = false;
}

/// <summary>Which hosted Checkout Session to create.</summary>
public enum CheckoutProduct
{
    /// <summary>
    /// Each commercial value equals its personal counterpart plus 3, e.g. PlusAddon 2,
    /// PlusAddonCommercial 5.
    /// </summary>
    Standard = 0,
    PlusBundle = 1,
    PlusAddon = 2,
    StandardCommercial = 3,
    PlusBundleCommercial = 4,
    PlusAddonCommercial = 5,
}

/// <summary>How to present hosted Stripe Checkout.</summary>
public enum CheckoutUiMode
{
    InAppWebView = 0,
    ExternalBrowser = 1,
}
