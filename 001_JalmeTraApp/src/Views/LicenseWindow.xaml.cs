using System.Windows;
using JalmeTra.App.Purchasing;

namespace JalmeTra.App.Views;

/// <summary>Activates a Standard or Plus key, routed by its prefix as checkout routes keys.</summary>
public partial class LicenseWindow : Window
{
    public LicenseWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        var host = new AppPurchaseHost();
        var result = host.ActivateLicense(KeyBox.Text.Trim());
        if (!result.Success)
        {
            ErrorText.Text = result.ErrorMessage;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        host.NotifyLicenseStateChanged();
        DialogResult = true;
    }
}
