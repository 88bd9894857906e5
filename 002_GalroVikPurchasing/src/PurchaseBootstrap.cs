using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using GalroVik.Purchasing.Localization;

namespace GalroVik.Purchasing;

/// <summary>
/// The host and product options the app hands over at startup, which the checkout code reads, and
/// the refresh of prices and payment links from the product server.
/// </summary>
public static class PurchaseBootstrap
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static bool _pricingApplied;

    public static IPurchaseHost Host { get; private set; } = null!;

    /// <summary>Null until Configure runs.</summary>
    public static PurchaseProductOptions Options { get; private set; } = null!;

    public static void Configure(IPurchaseHost host, PurchaseProductOptions options)
    {
        Host = host;
        Options = options;
        _pricingApplied = false;
    }

    public static void EnsureConfigured()
    {
        if (Options is null)
            throw new InvalidOperationException(Strings.Purchase_StoreNotInit);
    }

    /// <summary>
    /// Fetches the server's pricing once (again when forced), copies every value it sends onto the
    /// options and then calls RemotePricing.PricingApplied. Never throws: on any failure the
    /// configured prices and links stay.
    /// </summary>
    public static async Task RefreshPricingAsync(CancellationToken cancellationToken = default, bool force = false)
    {
        var options = Options;
        if (options is null || (_pricingApplied && !force))
            return;

        try
        {
            var url = options.ApiBaseUrl.TrimEnd('/') + options.PricingPath;
            var pricing = await Http.GetFromJsonAsync<RemotePricingResponse>(url, cancellationToken)
                .ConfigureAwait(false);
            if (pricing is null)
                return;

            options.ProductDisplayName = Pick(pricing.ProductDisplayName, options.ProductDisplayName);
            options.LicensePriceDisplay = Pick(pricing.LicensePriceDisplay, options.LicensePriceDisplay);
            options.StripePaymentLink = Pick(pricing.StripePaymentLink, options.StripePaymentLink);
            options.CommercialLicensePriceDisplay = Pick(pricing.CommercialLicensePriceDisplay, options.CommercialLicensePriceDisplay);
            options.CommercialStripePaymentLink = Pick(pricing.StripeCommercialPaymentLink, options.CommercialStripePaymentLink);
            options.PlusAddonPriceDisplay = Pick(pricing.PlusAddonPriceDisplay, options.PlusAddonPriceDisplay);
            options.PlusAddonStripePaymentLink = Pick(pricing.StripePlusAddonPaymentLink, options.PlusAddonStripePaymentLink);
            options.PlusBundlePriceDisplay = Pick(pricing.PlusBundlePriceDisplay, options.PlusBundlePriceDisplay);
            options.PlusBundleStripePaymentLink = Pick(pricing.StripePlusBundlePaymentLink, options.PlusBundleStripePaymentLink);
            options.PlusCommercialPriceDisplay = Pick(pricing.PlusCommercialPriceDisplay, options.PlusCommercialPriceDisplay);
            options.PlusCommercialStripePaymentLink = Pick(pricing.StripePlusCommercialPaymentLink, options.PlusCommercialStripePaymentLink);
            options.PlusAddonCommercialPriceDisplay = Pick(pricing.PlusAddonCommercialPriceDisplay, options.PlusAddonCommercialPriceDisplay);
            options.PlusAddonCommercialStripePaymentLink = Pick(pricing.StripePlusAddonCommercialPaymentLink, options.PlusAddonCommercialStripePaymentLink);
            _pricingApplied = true;

            // The trial limit is not copied: the handler weighs the server's limit against the
            // configured one.
            RemotePricing.PricingApplied?.Invoke(pricing);
        }
        catch
        {
            // Offline or a bad reply: the configured pricing stays, and checkout falls back to the
            // payment links.
        }
    }

    [return: NotNullIfNotNull(nameof(current))]
    private static string? Pick(string? remote, string? current) =>
        string.IsNullOrWhiteSpace(remote) ? current : remote.Trim();
}
