/*
 * Connects the purchasing library to the app. It routes a license key to the Plus or standard
 * license manager, forwards license-state changes, and applies the app's title-bar theme to
 * purchase dialogs.
 */
using System.Windows;
using JalmeTra.Core.Licensing;
using GalroVik.Purchasing;
using JalmeTra.App.Localization;

namespace JalmeTra.App.Purchasing;

internal sealed class AppPurchaseHost : IPurchaseHost
{
    public PurchaseActivationResult ActivateLicense(string licenseKey)
    {
        // Hyphens and case are removed only for the prefix test. The unmodified key is what gets
        // passed to Activate.
        var stripped = licenseKey.Replace("-", "").ToUpperInvariant();
        var result = stripped.StartsWith(App.PlusLicenseManager.LicensePrefix, StringComparison.Ordinal)
            ? App.PlusLicenseManager.Activate(licenseKey)
            : App.LicenseManager.Activate(licenseKey);
        // An error message is supplied only when activation fails.
        return new PurchaseActivationResult(
            result.Success,
            result.Success ? null : Strings.License_InvalidKey);
    }

    public void NotifyLicenseStateChanged()
        => App.OnLicenseStateChanged();

    public void ApplyDialogChrome(Window window)
        => App.HookTitleBarTheme(window);
}
