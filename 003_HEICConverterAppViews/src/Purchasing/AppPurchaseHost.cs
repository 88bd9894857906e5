using System.Windows;
using GalroVik.Purchasing;

namespace HEICConverter.App.Purchasing;

/// <summary>Activates keys from checkout: a Plus-prefixed key goes to the Plus manager, any other to the Standard one.</summary>
internal sealed class AppPurchaseHost : IPurchaseHost
{
    public PurchaseActivationResult ActivateLicense(string licenseKey)
    {
        var stripped = licenseKey.Replace("-", "").ToUpperInvariant();
        var result = stripped.StartsWith(App.PlusLicenseManager.LicensePrefix, StringComparison.Ordinal)
            ? App.PlusLicenseManager.Activate(licenseKey)
            : App.LicenseManager.Activate(licenseKey);
        return new PurchaseActivationResult(result.Success, result.Success ? null : result.ErrorMessage);
    }

    public void NotifyLicenseStateChanged()
    {
        if (Application.Current.MainWindow is Views.MainWindow main)
            main.UpdateTrialBanner();
    }

    public void ApplyDialogChrome(Window window)
    {
    }
}
