/*
 * Fills an About dialog with the product version and a licence summary. Through
 * RestartOnboardingRequested, the owner can tell whether the user chose to start onboarding again.
 * The constructor builds the XAML and applies title-bar theming, then LoadInfo sets the texts and
 * brushes from the licence managers on App. Hyperlinks open their target through the shell, and
 * clicking the logo opens an EasterEggWindow as a modal child.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using JalmeTra.App.Localization;
using JalmeTra.Core.Licensing;

namespace JalmeTra.App.Views;

public partial class AboutWindow : Window
{
    /// <summary>
    /// Set only by GetStarted_Click just before the window closes, so it can be read once the
    /// dialog has closed.
    /// </summary>
    public bool RestartOnboardingRequested { get; private set; }

    public AboutWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        LoadInfo();
    }

    private void LoadInfo()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        string? informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(informationalVersion))
        {
            // Build metadata after '+' is dropped, so "1.4.2+abc123" shows as "1.4.2"; a string
            // that starts with '+' (index 0) is kept whole.
            int plusIndex = informationalVersion.IndexOf('+');
            if (plusIndex > 0)
            {
                informationalVersion = informationalVersion.Substring(0, plusIndex);
            }
            VersionText.Text = string.Format(Strings.About_VersionFormat, informationalVersion);
        }
        else
        {
            // If Version is null, each interpolated part is empty and the text shows "..".
            Version? version = assembly.GetName().Version;
            VersionText.Text = string.Format(Strings.About_VersionFormat, $"{version?.Major}.{version?.Minor}.{version?.Build}");
        }

        LicenseStatus status = App.LicenseManager.GetStatus();
        switch (status.State)
        {
            // Three tiers: a Plus entitlement, a Plus key saved without the entitlement, or
            // standard only.
            case LicenseState.Licensed:
                LicenseStatusText.Text = App.HasPlusEntitlement
                    ? Strings.About_LicensedStandardPlus
                    : App.PlusLicenseManager.IsLicensed
                        ? Strings.About_LicensedStandardPlusKeyPresent
                        : Strings.About_LicensedStandard;
                LicenseStatusText.Foreground = FindResource("SuccessBrush") as Brush;
                break;
            case LicenseState.Trial:
                // The arguments are the files left in the trial and the total trial limit.
                LicenseStatusText.Text = string.Format(Strings.About_TrialFormat, status.TrialFilesRemaining, App.LicenseManager.TrialFileLimit);
                // A saved Plus key is appended as a suffix, because during the trial it does not
                // grant Plus.
                if (App.PlusLicenseManager.IsLicensed)
                {
                    LicenseStatusText.Text += Strings.About_PlusKeyNeedsStandardSuffix;
                }
                LicenseStatusText.Foreground = FindResource("WarningBrush") as Brush;
                break;
            case LicenseState.TrialExpired:
                LicenseStatusText.Text = App.PlusLicenseManager.IsLicensed
                    ? Strings.About_TrialExpiredPlusKeySaved
                    : Strings.About_TrialExpired;
                LicenseStatusText.Foreground = FindResource("ErrorBrush") as Brush;
                break;
            // Any state not matched above is shown as not licensed.
            default:
                LicenseStatusText.Text = Strings.License_NotLicensed;
                LicenseStatusText.Foreground = FindResource("ErrorBrush") as Brush;
                break;
        }

        // The panel is shown when either a Plus entitlement or a saved Plus key exists.
        PlusLicensesPanel.Visibility = App.HasPlusEntitlement || App.PlusLicenseManager.IsLicensed
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Inlines.Add appends, so running LoadInfo a second time would duplicate the link text.
        if (WebView2TermsLink != null)
        {
            WebView2TermsLink.Inlines.Add(new Run(Strings.About_PlusMicrosoftTerms));
        }
        if (SqliteViaRun != null)
        {
            SqliteViaRun.Text = Strings.About_PlusViaSqlite;
        }
        if (SqlitePublicDomainLink != null)
        {
            SqlitePublicDomainLink.Inlines.Add(new Run(Strings.About_PlusPublicDomain));
        }
        if (NuGetLicenseRun != null)
        {
            NuGetLicenseRun.Text = Strings.About_PlusNuGetLicense;
        }
    }

    private void LogoImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // ShowDialog blocks this window until the child closes, and Owner keeps the child above
        // it.
        new EasterEggWindow { Owner = this }.ShowDialog();
    }

    private void Hyperlink_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Hyperlink link && link.NavigateUri != null)
        {
            // UseShellExecute lets the shell open the URI with its registered handler, such as the
            // default browser, instead of treating it as an executable path.
            Process.Start(new ProcessStartInfo
            {
                FileName = link.NavigateUri.ToString(),
                UseShellExecute = true
            });
        }
    }

    private void GetStarted_Click(object sender, RoutedEventArgs e)
    {
        RestartOnboardingRequested = true;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
