/*
 * Describes the pricing JSON document as an immutable record, so System.Text.Json can bind each
 * camelCase key to a property through the JsonPropertyName attributes. Prices come as strings,
 * each with its own display string, and the two trial limits come as nullable integers.
 */
using System.Text.Json.Serialization;

namespace GalroVik.Purchasing;

/// <summary>
/// Every property is nullable, so a JSON null binds without error, and callers must check each
/// value before using it. The first nine parameters have no default, so code that builds this
/// record must pass all nine. The last fourteen, from TrialFileLimit to SearchTrialLimit, default
/// to null and may be left out.
/// </summary>
public sealed record RemotePricingResponse(  
    [property: JsonPropertyName("product")] string? Product,  
    [property: JsonPropertyName("productDisplayName")] string? ProductDisplayName,  
    [property: JsonPropertyName("currency")] string? Currency,  
    [property: JsonPropertyName("licensePrice")] string? LicensePrice,  
    [property: JsonPropertyName("licensePriceDisplay")] string? LicensePriceDisplay,  
    [property: JsonPropertyName("stripePaymentLink")] string? StripePaymentLink,  
    [property: JsonPropertyName("commercialLicensePrice")] string? CommercialLicensePrice,  
    [property: JsonPropertyName("commercialLicensePriceDisplay")] string? CommercialLicensePriceDisplay,  
    [property: JsonPropertyName("stripeCommercialPaymentLink")] string? StripeCommercialPaymentLink,  
    [property: JsonPropertyName("trialFileLimit")] int? TrialFileLimit = null,  
    [property: JsonPropertyName("plusAddonPrice")] string? PlusAddonPrice = null,  
    [property: JsonPropertyName("plusAddonPriceDisplay")] string? PlusAddonPriceDisplay = null,  
    [property: JsonPropertyName("stripePlusAddonPaymentLink")] string? StripePlusAddonPaymentLink = null,  
    [property: JsonPropertyName("plusBundlePrice")] string? PlusBundlePrice = null,  
    [property: JsonPropertyName("plusBundlePriceDisplay")] string? PlusBundlePriceDisplay = null,  
    [property: JsonPropertyName("stripePlusBundlePaymentLink")] string? StripePlusBundlePaymentLink = null,  
    [property: JsonPropertyName("plusCommercialPrice")] string? PlusCommercialPrice = null,  
    [property: JsonPropertyName("plusCommercialPriceDisplay")] string? PlusCommercialPriceDisplay = null,  
    [property: JsonPropertyName("stripePlusCommercialPaymentLink")] string? StripePlusCommercialPaymentLink = null,  
    [property: JsonPropertyName("plusAddonCommercialPrice")] string? PlusAddonCommercialPrice = null,  
    [property: JsonPropertyName("plusAddonCommercialPriceDisplay")] string? PlusAddonCommercialPriceDisplay = null,  
    [property: JsonPropertyName("stripePlusAddonCommercialPaymentLink")] string? StripePlusAddonCommercialPaymentLink = null,  
    [property: JsonPropertyName("searchTrialLimit")] int? SearchTrialLimit = null);
