/*
 * Sets up the purchasing library once per process. It registers a callback for remote pricing,
 * supplies product options with prices, payment links and the trial file limit, and pushes the
 * trial limit into the license manager. The checkout locale is read lazily through a delegate, so
 * each checkout uses the culture current at that time.
 */
using System.Windows;
using GalroVik.Purchasing;
using JalmeTra.App.Localization;
using JalmeTra.App.Purchasing;

namespace JalmeTra.App.Purchasing;

public static class AppPurchaseSetup
{
    /// <summary>
    /// Set only after configuration finishes, so a Configure call that throws can be retried.
    /// </summary>
    private static bool _configured;

    public static void Configure()
    {
        if (_configured)
            return;

        // When remote pricing arrives, a remote trial limit takes precedence. Without one, the
        // configured limit is reapplied if it is positive.
        RemotePricing.PricingApplied = pricing =>
        {
            if (pricing.TrialFileLimit is { } limit)
            {
                App.LicenseManager.ApplyRemoteTrialFileLimit(limit);
                return;
            }

            // If Options is null, the lifted comparison is false and nothing is applied.
            if (PurchaseBootstrap.Options?.TrialFileLimit > 0)
                App.LicenseManager.ApplyRemoteTrialFileLimit(PurchaseBootstrap.Options.TrialFileLimit);
        };

        const string wpdStripeLink = "https://buy.stripe.com/STANDARD_PAYMENT_LINK_ID";
        const string wpdPlusStripeLink = "https://buy.stripe.com/PLUS_BUNDLE_PAYMENT_LINK_ID";
        const string wpdPlusAddonStripeLink = "https://buy.stripe.com/PLUS_ADDON_PAYMENT_LINK_ID";

        PurchaseBootstrap.Configure(
            new AppPurchaseHost(),
            new PurchaseProductOptions
            {
                ApiBaseUrl = "https://shop.example",
                WebView2UserDataFolderName = @"JalmeTra\WebView2\Checkout",
                StripePaymentLink = wpdStripeLink,
                LicensePriceDisplay = "$39.95",
                ProductDisplayName = "WPD Converter",
                PricingPath = "/api/pricing",
                PlusBundleStripePaymentLink = wpdPlusStripeLink,
                PlusAddonStripePaymentLink = wpdPlusAddonStripeLink,
                PlusBundlePriceDisplay = "$69.90",
                PlusAddonPriceDisplay = "$29.95",
                CommercialLicensePriceDisplay = "$500",
                CommercialStripePaymentLink = "https://buy.stripe.com/COMMERCIAL_PAYMENT_LINK_ID",
                PlusCommercialPriceDisplay = "$750",
                PlusCommercialStripePaymentLink = "https://buy.stripe.com/PLUS_COMMERCIAL_PAYMENT_LINK_ID",
                PlusAddonCommercialPriceDisplay = "$250",
                PlusAddonCommercialStripePaymentLink = "https://buy.stripe.com/PLUS_ADDON_COMMERCIAL_PAYMENT_LINK_ID",
                TrialFileLimit = App.Product.TrialFileLimit,
                AdditionalCheckoutSuccessPathContains = new[] { "/thank-you" },
                CheckoutUiLocale = () => CheckoutLocaleName() });

        // Applies the local trial limit right away, so it is in force before any remote pricing is
        // received.
        if (PurchaseBootstrap.Options.TrialFileLimit > 0)
            App.LicenseManager.ApplyRemoteTrialFileLimit(PurchaseBootstrap.Options.TrialFileLimit);
        _configured = true;
    }

    /// <summary>
    /// Also copies the culture into the purchasing library's own Strings, so its dialogs match the
    /// app language. Returns null on a missing culture name or on any exception.
    /// </summary>
    internal static string? CheckoutLocaleName()
    {
        try
        {
            var culture = Strings.Culture ?? System.Globalization.CultureInfo.CurrentUICulture;
            if (culture is null || string.IsNullOrWhiteSpace(culture.Name))
                return null;
            GalroVik.Purchasing.Localization.Strings.Culture = culture;
            return culture.Name.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Always reports that no store purchase took place.
    /// </summary>
    public static Task<bool> RunStorePurchaseAsync(Window owner) => Task.FromResult(false);
}
