/*
 * Shows the license keys from a completed purchase, with an applied or not-applied status for each
 * key and a button that copies them. The constructor trims the keys, turns blank keys into null,
 * and picks one of three layouts: both keys, Plus key only, or a standard key with a placeholder
 * when no key is given. The applied flags default to true, so callers that omit them get the fully
 * activated wording.
 */
using System.Windows;

namespace GalroVik.Purchasing.Views;

public partial class PurchaseCompleteWindow : Window
{
    /// <summary>
    /// Both fields are null when the caller passed a null or whitespace key, and trimmed otherwise.
    /// Layout and clipboard text depend only on whether each field is null.
    /// </summary>
    private readonly string? _standardLicenseKey;
    private readonly string? _plusLicenseKey;

    public PurchaseCompleteWindow(
        string? standardLicenseKey,
        string? plusLicenseKey = null,
        bool standardApplied = true,
        bool plusApplied = true)
    {
        // Normalization must happen before the layout checks below, so that a whitespace-only key
        // counts as absent.
        _standardLicenseKey = NullIfEmpty(standardLicenseKey);
        _plusLicenseKey = NullIfEmpty(plusLicenseKey);
        InitializeComponent();
        PurchaseBootstrap.EnsureConfigured();
        PurchaseBootstrap.Host.ApplyDialogChrome(this);

        var hasStandard = _standardLicenseKey is not null;
        var hasPlus = _plusLicenseKey is not null;
        var bothKeys = hasStandard && hasPlus;
        var productName = PurchaseBootstrap.Options.ProductDisplayName;

        if (bothKeys)
        {
            // The headline says both keys are activated only when both flags are true. If either
            // failed, the applying text is shown while the per-key statuses still show which one
            // failed.
            ActivatedText.Text = standardApplied && plusApplied
                ? GalroVik.Purchasing.Localization.Strings.Purchase_BothActivated
                : GalroVik.Purchasing.Localization.Strings.Purchase_BothApplying;
            KeysHeaderText.Text = GalroVik.Purchasing.Localization.Strings.Purchase_YourLicenseKeys;
            StandardKeyLabel.Text = GalroVik.Purchasing.Localization.Strings.Purchase_StandardConverter;
            StandardKeyText.Text = _standardLicenseKey;
            PlusKeyText.Text = _plusLicenseKey;
            PlusKeyPanel.Visibility = Visibility.Visible;
            StandardStatusText.Text = AppliedStatus(standardApplied);
            PlusStatusText.Text = AppliedStatus(plusApplied);
            CopyKeyButton.Content = GalroVik.Purchasing.Localization.Strings.Purchase_CopyBothKeys;
            EmailNoticeText.Text = string.Format(
                GalroVik.Purchasing.Localization.Strings.Purchase_BothKeysEmailNoticeFormat,
                productName);
        }
        else if (hasPlus)
        {
            // With only a Plus key, the standard key row is reused for it with the Plus label, and
            // its status comes from plusApplied.
            ActivatedText.Text = GalroVik.Purchasing.Localization.Strings.Purchase_PlusApplying;
            KeysHeaderText.Text = GalroVik.Purchasing.Localization.Strings.Purchase_YourPlusLicenseKey;
            StandardKeyLabel.Text = GalroVik.Purchasing.Localization.Strings.Purchase_PlusLibrary;
            StandardKeyText.Text = _plusLicenseKey;
            PlusKeyPanel.Visibility = Visibility.Collapsed;
            StandardStatusText.Text = AppliedStatus(plusApplied);
            CopyKeyButton.Content = GalroVik.Purchasing.Localization.Strings.Purchase_CopyKey;
            EmailNoticeText.Text = string.Format(
                GalroVik.Purchasing.Localization.Strings.Purchase_PlusKeyEmailNoticeFormat,
                productName);
        }
        else
        {
            // This branch covers both the standard-only case and the no-key case. With no key, the
            // placeholder text is displayed, but the copy button copies an empty string.
            ActivatedText.Text = GalroVik.Purchasing.Localization.Strings.Purchase_Activated;
            KeysHeaderText.Text = GalroVik.Purchasing.Localization.Strings.Purchase_YourLicenseKey;
            StandardKeyLabel.Visibility = Visibility.Collapsed;
            StandardKeyText.Text = _standardLicenseKey ?? GalroVik.Purchasing.Localization.Strings.Purchase_KeyActivatedPlaceholder;
            PlusKeyPanel.Visibility = Visibility.Collapsed;
            StandardStatusText.Text = AppliedStatus(standardApplied);
            CopyKeyButton.Content = GalroVik.Purchasing.Localization.Strings.Purchase_CopyKey;
            EmailNoticeText.Text = string.Format(
                GalroVik.Purchasing.Localization.Strings.Purchase_KeyEmailNoticeFormat,
                productName);
        }
    }

    private static string AppliedStatus(bool applied) =>
        applied ? GalroVik.Purchasing.Localization.Strings.Purchase_Applied : GalroVik.Purchasing.Localization.Strings.Purchase_NotApplied;

    private void CopyKey_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard.SetText can throw when the clipboard is unavailable, so any failure is
            // caught and reported on the button label instead.
            Clipboard.SetText(BuildClipboardText());
            CopyKeyButton.Content = GalroVik.Purchasing.Localization.Strings.Purchase_Copied;
        }
        catch
        {
            CopyKeyButton.Content = GalroVik.Purchasing.Localization.Strings.Purchase_CopyFailed;
        }
    }

    /// <summary>
    /// With both keys present, two labelled lines are built, for example "Standard (WPDC): A" and
    /// then "Plus (WPDP): B". With only one key, that key alone is copied.
    /// </summary>
    private string BuildClipboardText()
    {
        if (_standardLicenseKey is not null && _plusLicenseKey is not null)
        {
            return $"Standard (WPDC): {_standardLicenseKey}{System.Environment.NewLine}Plus (WPDP): {_plusLicenseKey}";
        }

        return _standardLicenseKey ?? _plusLicenseKey ?? string.Empty;
    }

    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Closing through Continue gives a true dialog result, whatever the activation status.
    /// </summary>
    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
