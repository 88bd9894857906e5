using System.Windows;

namespace GalroVik.Purchasing;

/// <summary>Supplied by the main WPF app to show the license UI without a shared dependency.</summary>
public interface IPurchaseHost
{
    /// <summary>
    /// The host performs activation; this assembly only receives the result.
    /// </summary>
    PurchaseActivationResult ActivateLicense(string licenseKey);
    void NotifyLicenseStateChanged();
    void ApplyDialogChrome(Window window);
}
