namespace GalroVik.Purchasing;

/// <summary>Pricing fetched from the product server (see <see cref="PurchaseBootstrap.RefreshPricingAsync"/>).</summary>
public static class RemotePricing
{
    /// <summary>Called with each pricing response once its values are applied to the options.</summary>
    public static Action<RemotePricingResponse>? PricingApplied { get; set; }

    /// <summary>The bundle price as shown on offers; a blank price shows the fallback.</summary>
    public static string NormalizePlusBundleDisplayPrice(string? display, string fallback) =>
        string.IsNullOrWhiteSpace(display) ? fallback : display.Trim();
}
