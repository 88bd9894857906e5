using System.Windows;
using HEICConverter.App.Purchasing;

namespace HEICConverter.App.Views;

/// <summary>Activates a Standard or Plus key, routed by its prefix as checkout routes keys.</summary>
public partial class LicenseWindow : Window
{
    public LicenseWindow()
    {
        InitializeComponent();
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        var host = new AppPurchaseHost();
        var result = host.ActivateLicense(KeyBox.Text.Trim());
        if (!result.Success)
        {
            ErrorText.Text = result.ErrorMessage ?? "Invalid license key.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        host.NotifyLicenseStateChanged();
        DialogResult = true;
    }
}
