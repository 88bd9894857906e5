using GalroVik.Purchasing.Localization;

namespace GalroVik.Purchasing;

/// <summary>
/// Central lookup for the "wire" constants of each product.
/// </summary>
internal static class CheckoutCatalog
{
    // ------------------------------------------------------------------
    // Public surface
    // ------------------------------------------------------------------

    /// <summary>
    /// Short token sent to the backend as the product type. This is
    /// the contract with the backend and is NOT localised or user-facing.
    /// </summary>
    public static string ApiToken(CheckoutProduct product) => product switch
    {
        CheckoutProduct.PlusBundle => "plus_bundle",
        CheckoutProduct.PlusAddon => "plus_addon",
        CheckoutProduct.Standard => "standard",
        CheckoutProduct.PlusBundleCommercial => "plus_bundle_commercial",
        CheckoutProduct.PlusAddonCommercial => "plus_addon_commercial",
        CheckoutProduct.StandardCommercial => "standard_commercial",
        _ => throw new ArgumentOutOfRangeException(nameof(product), product, null),
    };

    /// <summary>
    /// Native purchase-window title-bar string, localised with the current
    /// UI culture. Defined in the .resx rather than here.
    /// </summary>
    public static string WindowTitle(CheckoutProduct product) => product switch
    {
        CheckoutProduct.PlusBundle or CheckoutProduct.PlusBundleCommercial =>
            Strings.Purchase_PurchasePlus,
        CheckoutProduct.PlusAddon or CheckoutProduct.PlusAddonCommercial =>
            Strings.Purchase_PlusAddon,
        CheckoutProduct.Standard or CheckoutProduct.StandardCommercial =>
            Strings.Purchase_PurchaseStandard,
        _ => throw new ArgumentOutOfRangeException(nameof(product), product, null),
    };

    /// <summary>True for Plus bundle / Plus add-on, false for Standard.</summary>
    public static bool IsPlusFamily(CheckoutProduct product) => product switch
    {
        CheckoutProduct.PlusBundle or
        CheckoutProduct.PlusAddon or
        CheckoutProduct.PlusBundleCommercial or
        CheckoutProduct.PlusAddonCommercial => true,
        CheckoutProduct.Standard or CheckoutProduct.StandardCommercial => false,
        _ => throw new ArgumentOutOfRangeException(nameof(product), product, null),
    };

    /// <summary>
    /// True when a purchase issues both the Standard and Plus keys,
    /// not just the product's own key.
    /// </summary>
    public static bool IssuesBothKeys(CheckoutProduct product) => product switch
    {
        CheckoutProduct.PlusBundle or CheckoutProduct.PlusBundleCommercial => true,
        CheckoutProduct.Standard or
        CheckoutProduct.PlusAddon or
        CheckoutProduct.StandardCommercial or
        CheckoutProduct.PlusAddonCommercial => false,
        _ => throw new ArgumentOutOfRangeException(nameof(product), product, null),
    };

    /// <summary>
    /// The product's own id without any commercial variant.
    /// </summary>
    public static CheckoutProduct ToPersonal(CheckoutProduct product) => product switch
    {
        CheckoutProduct.Standard or CheckoutProduct.StandardCommercial =>
            CheckoutProduct.Standard,
        CheckoutProduct.PlusAddon or CheckoutProduct.PlusAddonCommercial =>
            CheckoutProduct.PlusAddon,
        CheckoutProduct.PlusBundle or CheckoutProduct.PlusBundleCommercial =>
            CheckoutProduct.PlusBundle,
        _ => throw new ArgumentOutOfRangeException(nameof(product), product, null),
    };

    /// <summary>
    /// The product for the given audience: its commercial variant when the
    /// audience is commercial, the personal variant otherwise.
    /// </summary>
    public static CheckoutProduct ForAudience(CheckoutProduct product, bool commercial)
    {
        // Normalising first means an unknown enum value throws from ToPersonal before the
        // commercial flag is even looked at. The final default arm can therefore only be reached
        // if ToPersonal gains a new result without a matching arm here.
        CheckoutProduct personal = ToPersonal(product);

        // With commercial false, a commercial input is downgraded to its personal edition. So
        // ForAudience(StandardCommercial, false) yields Standard, and the flag always decides the
        // audience regardless of the input's own variant.
        if (!commercial)
        {
            return personal;
        }

        // The switch runs on the personal id, not the input, so a product that is already
        // commercial still maps correctly. For example, PlusAddonCommercial becomes PlusAddon and
        // then PlusAddonCommercial again, which makes the call idempotent.
        return personal switch
        {
            CheckoutProduct.Standard => CheckoutProduct.StandardCommercial,
            CheckoutProduct.PlusAddon => CheckoutProduct.PlusAddonCommercial,
            CheckoutProduct.PlusBundle => CheckoutProduct.PlusBundleCommercial,
            _ => throw new ArgumentOutOfRangeException(nameof(product), product, null),
        };
    }

    /// <summary>
    /// Configured Stripe payment link for the given product.
    /// </summary>
    public static string PaymentLink(CheckoutProduct product)
    {
        // Options is read only after EnsureConfigured, so every lookup sees the configured link
        // set rather than an uninitialised one.
        PurchaseBootstrap.EnsureConfigured();
        var options = PurchaseBootstrap.Options;

        // Only the personal Plus editions fall back to the shared link. Standard uses it directly,
        // and the commercial editions return an empty string when no link is configured, so
        // callers must treat an empty result as "no checkout available" rather than a URL.
        return product switch
        {
            // Fall back to the shared personal link when no per-product
            // link is configured.
            CheckoutProduct.PlusAddon =>
                options.PlusAddonStripePaymentLink ?? options.StripePaymentLink,
            CheckoutProduct.PlusBundle =>
                options.PlusBundleStripePaymentLink ?? options.StripePaymentLink,
            CheckoutProduct.Standard => options.StripePaymentLink,
            CheckoutProduct.StandardCommercial =>
                options.CommercialStripePaymentLink ?? string.Empty,
            CheckoutProduct.PlusBundleCommercial =>
                options.PlusCommercialStripePaymentLink ?? string.Empty,
            CheckoutProduct.PlusAddonCommercial =>
                options.PlusAddonCommercialStripePaymentLink ?? string.Empty,
            _ => throw new ArgumentOutOfRangeException(nameof(product), product, null),
        };
    }
}
