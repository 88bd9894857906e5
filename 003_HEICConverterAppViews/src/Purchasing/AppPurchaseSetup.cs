/*
 * Wires the purchase library to this app once. It first hooks remote pricing into the Standard
 * license manager's trial limit, then registers the purchase host and the checkout options. Calls
 * after the first completed one return early.
 */
using System.Windows;
using GalroVik.Purchasing;
using HEICConverter.Core.Licensing;

namespace HEICConverter.App.Purchasing;

public static class AppPurchaseSetup
{
    private static bool _configured;

    public static void Configure()
    {
        if (_configured)
            return;

        // When fetched pricing carries a trial file limit, that limit replaces the local one;
        // pricing without a limit leaves it untouched.
        RemotePricing.PricingApplied = pricing =>
        {
            if (pricing.TrialFileLimit is { } limit)
                App.LicenseManager.ApplyRemoteTrialFileLimit(limit);
        };

        PurchaseBootstrap.Configure(
            new AppPurchaseHost(),
            new PurchaseProductOptions
            {
                ApiBaseUrl = "https://shop.example",
                WebView2UserDataFolderName = @"HEICConverter\WebView2\Checkout",
                StripePaymentLink = "https://buy.stripe.com/STANDARD_PAYMENT_LINK_ID",
                PlusBundleStripePaymentLink = "https://buy.stripe.com/PLUS_BUNDLE_PAYMENT_LINK_ID",
                PlusAddonStripePaymentLink = "https://buy.stripe.com/PLUS_ADDON_PAYMENT_LINK_ID",
                ProductDisplayName = "HEIC Converter",
                PricingPath = "/api/pricing",
                TrialFileLimit = HeicProduct.Configuration.TrialFileLimit
            });
        // Set only after registration returns, so a throwing bootstrap leaves Configure callable
        // again.
        _configured = true;
    }

    /// <summary>Sideloaded builds have no store purchase.</summary>
    public static Task<bool> RunStorePurchaseAsync(Window owner) => Task.FromResult(false);
}
