/*
 * Shows a wait dialog while an external checkout finishes. On load it polls the store for license
 * keys tied to the checkout session and activates whatever keys arrive, closing with a true dialog
 * result once at least one activation succeeds. If polling returns no keys, buttons to reopen the
 * checkout or payment link appear; if polling throws or every activation fails, the dialog
 * switches to a manual mode where the user pastes a key. The _completed and _manualActivateMode
 * flags are checked before and after the await, so a late polling result cannot override a
 * finished or manual state.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GalroVik.Purchasing;
using GalroVik.Purchasing.Localization;

namespace GalroVik.Purchasing.Views;

public partial class ExternalCheckoutWaitWindow : Window
{
    private readonly CheckoutProduct _product;
    private readonly string _sessionId;
    private readonly string _checkoutUrl;
    /// <summary>
    /// Null until the Loaded handler creates it. Manual mode, Cancel and window close all cancel
    /// it, and only the Closed handler disposes it and clears the field.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    private bool _completed;
    private bool _manualActivateMode;

    /// <summary>
    /// Results read by the caller after the dialog closes. PurchaseCompleted becomes true only on
    /// the two success paths, just before DialogResult is set to true.
    /// </summary>
    public bool PurchaseCompleted { get; private set; }

    public string? ActivatedLicenseKey { get; private set; }

    public string? ActivatedPlusLicenseKey { get; private set; }

    public bool StandardActivated { get; private set; }

    public bool PlusActivated { get; private set; }

    public ExternalCheckoutWaitWindow(
        Window owner,
        CheckoutProduct product,
        string sessionId,
        string checkoutUrl)
    {
        InitializeComponent();
        Owner = owner;
        _product = product;
        _sessionId = sessionId;
        _checkoutUrl = checkoutUrl;
        Title = CheckoutCatalog.WindowTitle(product);
        // Host is used just below and by every activation call, so configuration must be ensured
        // first.
        PurchaseBootstrap.EnsureConfigured();
        PurchaseBootstrap.Host.ApplyDialogChrome(this);
        ActivateButton.Content = ActivateButtonLabel(product);
        Loaded += ExternalCheckoutWaitWindow_Loaded;
        Closed += (_, _) =>
        {
            _pollCts?.Cancel();
            _pollCts?.Dispose();
            _pollCts = null;
        };
    }

    private async void ExternalCheckoutWaitWindow_Loaded(object sender, RoutedEventArgs e)
    {
        _pollCts = new CancellationTokenSource();
        // ConfigureAwait(true) resumes on the UI thread, which the polling method needs because it
        // updates controls after its await.
        await PollAndActivateAsync(_pollCts.Token).ConfigureAwait(true);
    }

    private async Task PollAndActivateAsync(CancellationToken cancellationToken)
    {
        if (_completed || _manualActivateMode)
        {
            return;
        }

        StatusText.Text = GalroVik.Purchasing.Localization.Strings.Purchase_CheckoutOpened;

        try
        {
            // Tells the store client whether this product must wait for both a standard and a Plus
            // key.
            var requireBoth = CheckoutCatalog.IssuesBothKeys(_product);
            var (standardKey, plusKey) = await StoreCheckoutClient.WaitForLicenseKeysAsync(
                _sessionId,
                cancellationToken,
                requireBoth).ConfigureAwait(true);

            // While the await was pending, the user may have switched to manual entry, finished
            // activation or closed the window. Any of these discards the polled result.
            if (_completed || _manualActivateMode || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // Two blank keys are treated as a timeout. Polling is not restarted, and the window
            // stays open with the fallback buttons.
            if (string.IsNullOrWhiteSpace(standardKey) && string.IsNullOrWhiteSpace(plusKey))
            {
                ShowTimedOutFallback();
                return;
            }

            ActivateKeys(standardKey, plusKey);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A failure after manual mode or completion is ignored so it cannot overwrite that
            // screen.
            if (_completed || _manualActivateMode)
            {
                return;
            }

            ShowManualActivate(
                string.Format(GalroVik.Purchasing.Localization.Strings.Purchase_ProcessingFormat, ex.Message));
        }
    }

    /// <summary>
    /// Activates each non-blank key on its own and succeeds if either activation works. For
    /// example, a successful standard key with a failed Plus key still closes the window, with
    /// StandardActivated true and PlusActivated false. The key properties are recorded even when
    /// their activation fails.
    /// </summary>
    private void ActivateKeys(string? standardKey, string? plusKey)
    {
        string? lastError = null;
        var anySuccess = false;

        TitleText.Text = GalroVik.Purchasing.Localization.Strings.Purchase_Activating;
        StatusText.Text = GalroVik.Purchasing.Localization.Strings.Purchase_PaymentActivating;

        if (!string.IsNullOrWhiteSpace(standardKey))
        {
            ActivatedLicenseKey = standardKey;
            var standardResult = PurchaseBootstrap.Host.ActivateLicense(standardKey);
            StandardActivated = standardResult.Success;
            if (standardResult.Success)
            {
                anySuccess = true;
            }
            else
            {
                // If both keys fail, the Plus error assigned later replaces this one.
                lastError = standardResult.ErrorMessage;
            }
        }

        if (!string.IsNullOrWhiteSpace(plusKey))
        {
            ActivatedPlusLicenseKey = plusKey;
            var plusResult = PurchaseBootstrap.Host.ActivateLicense(plusKey);
            PlusActivated = plusResult.Success;
            if (plusResult.Success)
            {
                anySuccess = true;
            }
            else
            {
                lastError = plusResult.ErrorMessage;
            }
        }

        if (!anySuccess)
        {
            // Falls back to the paste hint when no failing result supplied a message.
            ShowManualActivate(lastError ?? GalroVik.Purchasing.Localization.Strings.Purchase_PaidPasteHint);
            return;
        }

        _completed = true;
        PurchaseCompleted = true;
        PurchaseBootstrap.Host.NotifyLicenseStateChanged();
        // Setting DialogResult requires the window to have been opened with ShowDialog.
        DialogResult = true;
        Close();
    }

    private void ShowTimedOutFallback()
    {
        TitleText.Text = GalroVik.Purchasing.Localization.Strings.Purchase_StillWaiting;
        StatusText.Text = GalroVik.Purchasing.Localization.Strings.Purchase_StillWaitingBody;
        OpenPaymentLinkButton.Visibility = Visibility.Visible;
        OpenCheckoutAgainButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Cancels polling so a result that arrives later cannot activate keys behind the manual
    /// screen. The checkout, payment-link and enter-key buttons are hidden, and Cancel is
    /// relabelled Close.
    /// </summary>
    private void ShowManualActivate(string message)
    {
        _manualActivateMode = true;
        _pollCts?.Cancel();
        TitleText.Text = GalroVik.Purchasing.Localization.Strings.Purchase_PaymentReceived;
        StatusText.Text = message;
        ActivatePanel.Visibility = Visibility.Visible;
        OpenCheckoutAgainButton.Visibility = Visibility.Collapsed;
        OpenPaymentLinkButton.Visibility = Visibility.Collapsed;
        EnterKeyButton.Visibility = Visibility.Collapsed;
        CancelButton.Content = GalroVik.Purchasing.Localization.Strings.Close;
        LicenseKeyBox.Focus();
    }

    /// <summary>
    /// Chooses the activate-button text from the product family, the same test the manual path uses
    /// to decide which key slot a pasted key fills.
    /// </summary>
    private static string ActivateButtonLabel(CheckoutProduct product) =>
        CheckoutCatalog.IsPlusFamily(product)
            ? GalroVik.Purchasing.Localization.Strings.License_ActivatePlus
            : GalroVik.Purchasing.Localization.Strings.License_ActivateStandard;

    private void OpenCheckoutAgain_Click(object sender, RoutedEventArgs e) =>
        TryOpenUrl(_checkoutUrl);

    private void OpenPaymentLink_Click(object sender, RoutedEventArgs e)
    {
        // The payment link comes from the purchase flow for this product. TryOpenUrl does nothing
        // when that link is null or blank.
        var paymentUrl = PurchaseFlow.GetPaymentLink(_product);
        TryOpenUrl(paymentUrl);
    }

    private void EnterKey_Click(object sender, RoutedEventArgs e) =>
        ShowManualActivate(GalroVik.Purchasing.Localization.Strings.Purchase_PasteKeyHint);

    /// <summary>
    /// A pasted key is trimmed and activated as a single key. On success it is stored in the Plus
    /// or standard slot according to the product family, without inspecting the key itself.
    /// </summary>
    private void ActivatePaidLicense_Click(object sender, RoutedEventArgs e)
    {
        var key = LicenseKeyBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            ActivateStatusText.Text = GalroVik.Purchasing.Localization.Strings.Purchase_PasteKeyShort;
            return;
        }

        var result = PurchaseBootstrap.Host.ActivateLicense(key);
        if (!result.Success)
        {
            ActivateStatusText.Text = result.ErrorMessage ?? GalroVik.Purchasing.Localization.Strings.Purchase_KeyFailed;
            return;
        }

        if (CheckoutCatalog.IsPlusFamily(_product))
        {
            ActivatedPlusLicenseKey = key;
            PlusActivated = true;
        }
        else
        {
            ActivatedLicenseKey = key;
            StandardActivated = true;
        }

        _completed = true;
        PurchaseCompleted = true;
        PurchaseBootstrap.Host.NotifyLicenseStateChanged();
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Stops any pending poll before the window closes with a false result.
        if (_pollCts is not null && !_pollCts.IsCancellationRequested)
        {
            _pollCts.Cancel();
        }

        DialogResult = false;
        Close();
    }

    /// <summary>
    /// UseShellExecute hands the URL to the shell so it opens in the default browser. A launch
    /// failure is shown in an error box, and the window stays open.
    /// </summary>
    private void TryOpenUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                string.Format(GalroVik.Purchasing.Localization.Strings.Purchase_UnableOpenBrowserFormat, ex.Message),
                GalroVik.Purchasing.Localization.Strings.Purchase_PurchaseTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
