/*
 * Shows the assembly version and a license line built from the Standard manager's status, and lets
 * the user ask to rerun onboarding.
 */
using System.Windows;

namespace HEICConverter.App.Views;

public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
        VersionText.Text = $"Version {typeof(AboutDialog).Assembly.GetName().Version}";
        var status = App.LicenseManager.GetStatus();
        // Any state other than Licensed or Trial shows as expired. A trial with 3 files left of a
        // 15-file limit reads "Trial: 3 of 15 files left".
        LicenseText.Text = status.State switch
        {
            LicenseState.Licensed => App.HasPlusEntitlement ? "Licensed (Plus)" : "Licensed",
            LicenseState.Trial => $"Trial: {status.TrialFilesRemaining} of {App.LicenseManager.TrialFileLimit} files left",
            _ => "Trial expired"
        };
    }

    /// <summary>
    /// Read by the opener after the dialog closes. It stays false unless the restart button was
    /// pressed.
    /// </summary>
    public bool RestartOnboardingRequested { get; private set; }

    private void RestartOnboarding_Click(object sender, RoutedEventArgs e)
    {
        RestartOnboardingRequested = true;
        Close();
    }
}
