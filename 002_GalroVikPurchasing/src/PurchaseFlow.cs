using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using GalroVik.Purchasing.Localization;
using GalroVik.Purchasing.Views;

namespace GalroVik.Purchasing;

/// <summary>
/// What the apps call to label their purchase buttons and to run a purchase: the checkout route
/// DistributionChannel selects, then the purchase-complete window with what was activated.
/// </summary>
public static class PurchaseFlow
{
    /// <summary>Store builds activate through the store, so they offer no key entry.</summary>
    public static bool ShowEnterLicenseKey => !DistributionChannel.UsesStoreIap;

    public static string UpgradeButtonTextWithPrice =>
        WithPrice(Strings.Purchase_PurchaseStandard, Strings.Purchase_PurchaseStandardPriceFormat, PriceDisplay(CheckoutProduct.Standard));

    public static string PlusUpgradeButtonTextForEntitlement(bool alreadyStandardEntitled) => alreadyStandardEntitled
        ? WithPrice(Strings.Purchase_PurchasePlusAddon, Strings.Purchase_PurchasePlusAddonPriceFormat, PlusPriceDisplayForEntitlement(true))
        : WithPrice(Strings.Purchase_PurchasePlus, Strings.Purchase_PurchasePlusPriceFormat, PlusPriceDisplayForEntitlement(false));

    /// <summary>The add-on price for Standard owners, the bundle price otherwise; empty when none is set.</summary>
    public static string PlusPriceDisplayForEntitlement(bool alreadyStandardEntitled) =>
        PriceDisplay(PlusProductForEntitlement(alreadyStandardEntitled)) ?? string.Empty;

    /// <summary>Standard owners buy the Plus add-on; everyone else the bundle.</summary>
    public static CheckoutProduct PlusProductForEntitlement(bool alreadyStandardEntitled) =>
        alreadyStandardEntitled ? CheckoutProduct.PlusAddon : CheckoutProduct.PlusBundle;

    public static string GetPaymentLink(CheckoutProduct product) => CheckoutCatalog.PaymentLink(product);

    /// <summary>Labels the Standard buy button (with its price unless <paramref name="buyText"/> is given) and shows or hides key entry.</summary>
    public static void ApplyPurchaseUi(Button? buy, Button? enterKey, string? buyText = null)
    {
        if (buy is not null)
            buy.Content = buyText ?? UpgradeButtonTextWithPrice;
        if (enterKey is not null)
            enterKey.Visibility = ShowEnterLicenseKey ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Refreshes the server's pricing first, so the button shows the current price.</summary>
    public static async Task ApplyPurchaseUiAsync(Button buy, Button enterKey)
    {
        await PurchaseBootstrap.RefreshPricingAsync().ConfigureAwait(true);
        ApplyPurchaseUi(buy, enterKey);
    }

    /// <summary>Buys Standard: through the app's store purchase in store builds, otherwise through checkout.</summary>
    /// <param name="ensureTrialKey">Taken from the callers; this library issues no trial keys.</param>
    public static async Task StartUpgradeAsync(Window owner, Func<Window, Task<bool>> storePurchase, bool ensureTrialKey = false)
    {
        if (DistributionChannel.UsesStoreIap)
        {
            await storePurchase(owner).ConfigureAwait(true);
            return;
        }

        await CheckoutAsync(owner, CheckoutProduct.Standard).ConfigureAwait(true);
    }

    /// <param name="onPlusUnlocked">Called when the purchase activated a Plus key.</param>
    /// <param name="ensureTrialKey">Taken from the callers; this library issues no trial keys.</param>
    public static async Task StartPlusPurchaseAsync(Window owner, CheckoutProduct product, Action? onPlusUnlocked = null, bool ensureTrialKey = false)
    {
        if (await CheckoutAsync(owner, product).ConfigureAwait(true))
            onPlusUnlocked?.Invoke();
    }

    /// <summary>Runs checkout for the product and returns whether a Plus key was activated.</summary>
    private static async Task<bool> CheckoutAsync(Window owner, CheckoutProduct product)
    {
        PurchaseBootstrap.EnsureConfigured();
        if (DistributionChannel.UsesExternalBrowserCheckout)
        {
            var session = await StoreCheckoutClient.CreateSessionAsync(product).ConfigureAwait(true);
            Process.Start(new ProcessStartInfo(session.Url) { UseShellExecute = true });
            var wait = new ExternalCheckoutWaitWindow(owner, product, session.SessionId, session.Url);
            wait.ShowDialog();
            return ShowCompleted(owner, wait.PurchaseCompleted, wait.ActivatedLicenseKey, wait.ActivatedPlusLicenseKey,
                wait.StandardActivated, wait.PlusActivated);
        }

        // The in-app window asks first whether the licence is for personal or commercial use.
        var window = new PurchaseWindow(owner, product, promptForLicenseUse: true);
        window.ShowDialog();
        return ShowCompleted(owner, window.PurchaseCompleted, window.ActivatedLicenseKey, window.ActivatedPlusLicenseKey,
            window.StandardActivated, window.PlusActivated);
    }

    private static bool ShowCompleted(Window owner, bool completed, string? standardKey, string? plusKey,
        bool standardActivated, bool plusActivated)
    {
        if (!completed)
            return false;

        new PurchaseCompleteWindow(standardKey, plusKey, standardActivated, plusActivated) { Owner = owner }.ShowDialog();
        return plusActivated;
    }

    /// <summary>The configured (or server-sent) price shown for a product.</summary>
    internal static string? PriceDisplay(CheckoutProduct product)
    {
        var options = PurchaseBootstrap.Options;
        return product switch
        {
            CheckoutProduct.Standard => options?.LicensePriceDisplay,
            CheckoutProduct.StandardCommercial => options?.CommercialLicensePriceDisplay,
            CheckoutProduct.PlusAddon => options?.PlusAddonPriceDisplay,
            CheckoutProduct.PlusAddonCommercial => options?.PlusAddonCommercialPriceDisplay,
            CheckoutProduct.PlusBundle => options?.PlusBundlePriceDisplay,
            CheckoutProduct.PlusBundleCommercial => options?.PlusCommercialPriceDisplay,
            _ => throw new ArgumentOutOfRangeException(nameof(product), product, null),
        };
    }

    private static string WithPrice(string label, string format, string? price) =>
        string.IsNullOrWhiteSpace(price) ? label : string.Format(format, price.Trim());
}
