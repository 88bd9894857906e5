/*
 * Shows the Plus upgrade offer with personal and commercial prices, and sets which purchase
 * buttons appear depending on whether the user already has the standard entitlement. The
 * constructor records whether the caller passed its own message, so that later refreshes keep it.
 * Personal purchases run an in-app checkout, while commercial purchases open a checkout page in
 * the default browser. After a checkout or key entry, ApplyOfferState runs again, and the window
 * closes with DialogResult true once Plus is granted.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using GalroVik.Purchasing;

namespace JalmeTra.App.Views;

public partial class PlusUpsellWindow : Window
{
    /// <summary>
    /// Set once in the constructor and then only read, so a caller's message survives every later
    /// run of ApplyOfferState.
    /// </summary>
    private readonly bool _customMessage;

    /// <summary>
    /// The page address is built with the culture of the localized strings.
    /// </summary>
    public static string MarketingUrl =>
        SiteLocale.Prefix("https://converter-site.example/conversion-library", Localization.Strings.Culture);

    public PlusUpsellWindow(string detailMessage = null)
    {
        InitializeComponent();
        // A null, empty or whitespace-only message counts as none, so the state-based text can be
        // used instead.
        _customMessage = !string.IsNullOrWhiteSpace(detailMessage);
        if (_customMessage)
            MessageText.Text = detailMessage;

        // Must come after InitializeComponent because it writes to the named controls.
        ApplyOfferState();
    }

    private void ApplyOfferState()
    {
        const string standardPriceFallback = "$29.95";
        const string plusBundlePriceFallback = "$69.90";
        const string commercialAddonPrice = "$250";
        const string commercialBundlePrice = "$750";
        var hasStandard = App.HasStandardEntitlement;
        // Falls back to the constant when Options is null or its add-on price is blank; for
        // example, a null Options gives "$29.95".
        var addonPrice = string.IsNullOrWhiteSpace(PurchaseBootstrap.Options?.PlusAddonPriceDisplay)
            ? standardPriceFallback
            : PurchaseBootstrap.Options.PlusAddonPriceDisplay;
        var bundlePrice = RemotePricing.NormalizePlusBundleDisplayPrice(
            PurchaseBootstrap.Options?.PlusBundlePriceDisplay,
            plusBundlePriceFallback);

        PersonalAddonPriceText.Text = string.Format(Localization.Strings.PlusUpsell_AddonPriceFormat, addonPrice);
        PersonalBundlePriceText.Text = string.Format(Localization.Strings.PlusUpsell_BundlePriceFormat, bundlePrice);
        // Commercial prices are fixed constants and are never read from the remote options.
        CommercialAddonPriceText.Text = string.Format(Localization.Strings.PlusUpsell_AddonPriceFormat, commercialAddonPrice);
        CommercialLicensePriceText.Text = string.Format(Localization.Strings.PlusUpsell_BundlePriceFormat, commercialBundlePrice);

        // Standard holders see only the add-on buttons; bundle buttons and the bundle and license
        // price texts are collapsed.
        if (hasStandard)
        {
            PersonalAddonButton.Visibility = Visibility.Visible;
            PersonalBundleButton.Visibility = Visibility.Collapsed;
            PersonalBundlePriceText.Visibility = Visibility.Collapsed;
            CommercialAddonButton.Visibility = Visibility.Visible;
            CommercialBundleButton.Visibility = Visibility.Collapsed;
            CommercialLicensePriceText.Visibility = Visibility.Collapsed;

            if (!_customMessage)
                MessageText.Text = Localization.Strings.PlusUpsell_StandardActiveMessage;

            return;
        }

        // Everything is set visible explicitly because this method re-runs on an open window after
        // its state has changed.
        PersonalAddonButton.Visibility = Visibility.Visible;
        PersonalBundleButton.Visibility = Visibility.Visible;
        PersonalBundlePriceText.Visibility = Visibility.Visible;
        CommercialAddonButton.Visibility = Visibility.Visible;
        CommercialBundleButton.Visibility = Visibility.Visible;
        CommercialLicensePriceText.Visibility = Visibility.Visible;

        // Shown when a Plus key is licensed but the standard entitlement is missing.
        if (!_customMessage && App.PlusLicenseManager.IsLicensed)
            MessageText.Text = Localization.Strings.PlusUpsell_PlusKeyNeedsStandardMessage;
    }

    private async void BuyPlusAddon_Click(object sender, RoutedEventArgs e) =>
        await StartInAppPlusAsync(CheckoutProduct.PlusAddon).ConfigureAwait(true);

    private async void BuyPlusBundle_Click(object sender, RoutedEventArgs e) =>
        await StartInAppPlusAsync(CheckoutProduct.PlusBundle).ConfigureAwait(true);

    private async System.Threading.Tasks.Task StartInAppPlusAsync(CheckoutProduct product)
    {
        // Standard holders are always switched to the add-on, even if they clicked the bundle.
        if (App.HasStandardEntitlement)
            product = CheckoutProduct.PlusAddon;

        try
        {
            await PurchaseFlow.StartPlusPurchaseAsync(this, product).ConfigureAwait(true);
            // The window is refreshed either way, but it closes only if Plus is now granted;
            // otherwise it stays open.
            ApplyOfferState();
            if (App.HasPlusEntitlement)
            {
                DialogResult = true;
                Close();
            }
        }
        catch (Exception ex)
        {
            // The exception message is shown inside the localized checkout error text.
            MessageBox.Show(this,
                string.Format(Localization.Strings.Msg_PlusCheckoutErrorFormat, ex.Message),
                Localization.Strings.Purchase,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private void BuyPlusAddonCommercial_Click(object sender, RoutedEventArgs e) =>
        OpenUrl("https://buy.stripe.com/PLUS_ADDON_COMMERCIAL_LINK");

    private void BuyPlusCommercial_Click(object sender, RoutedEventArgs e)
    {
        // For commercial buyers, standard holders are sent to the add-on page instead of the full
        // license page.
        var checkoutUrl = App.HasStandardEntitlement
            ? "https://buy.stripe.com/PLUS_ADDON_COMMERCIAL_LINK"
            : "https://buy.stripe.com/PLUS_COMMERCIAL_LINK";
        OpenUrl(checkoutUrl);
    }

    private void EnterKey_Click(object sender, RoutedEventArgs e)
    {
        // The key dialog is owned by this window's owner, or by this window when it has none, and
        // it blocks until closed.
        new LicenseWindow { Owner = Owner ?? this }.ShowDialog();
        ApplyOfferState();
        if (App.HasPlusEntitlement)
        {
            DialogResult = true;
            Close();
        }
    }

    private void LearnMore_Click(object sender, RoutedEventArgs e) => OpenUrl(MarketingUrl, showError: true);

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void OpenUrl(string url, bool showError = false)
    {
        try
        {
            // UseShellExecute is needed so the URL opens in the default browser instead of being
            // run as a file.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Failures are ignored unless the caller asks for an error; only Learn More does.
            if (!showError)
                return;

            MessageBox.Show(this,
                string.Format(Localization.Strings.PlusUpsell_OpenPageFailedFormat, url, ex.Message),
                Localization.Strings.Msg_OpenBrowserTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
}
