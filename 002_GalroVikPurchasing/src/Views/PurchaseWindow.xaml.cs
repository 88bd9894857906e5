/*
 * Runs an in-app purchase dialog that shows a checkout page in an embedded WebView2 and activates
 * the license keys the purchase returns. On load it creates the WebView2 environment, tags its
 * user agent and hooks navigation events. It then either shows an in-page chooser whose web
 * message picks personal or commercial use, or creates a Stripe checkout session directly. When a
 * navigation lands on a success page, it waits a short delay, fetches the keys for the session and
 * activates them through the host. If a step fails, it falls back to the site's payment link, a
 * failure panel, or a manual key-entry panel. Flag fields keep the overlapping event handlers from
 * running completion twice, and the outcome is read afterwards from DialogResult and the public
 * properties.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using GalroVik.Purchasing;

namespace GalroVik.Purchasing.Views;

public partial class PurchaseWindow : Window
{
    /// <summary>
    /// Not readonly because the chooser replaces it through CheckoutCatalog.ForAudience. It drives
    /// the title, the session, the payment link, the number of keys awaited and the activate-button
    /// label.
    /// </summary>
    private CheckoutProduct _product;
    private readonly bool _promptForLicenseUse;
    /// <summary>
    /// True while the chooser page is showing. NavigationCompleted then skips success detection,
    /// and Chooser_WebMessageReceived accepts a pick only while it is true.
    /// </summary>
    private bool _awaitingAudience;
    private bool _completed;
    /// <summary>
    /// Set by BeginCompletion or ShowManualActivateAfterPayment and never cleared here. After that,
    /// success reloads are cancelled in NavigationStarting and later completions are ignored.
    /// </summary>
    private bool _completionStarted;
    /// <summary>
    /// Set once the analytics delay has been scheduled, so a second success navigation cannot queue
    /// another completion.
    /// </summary>
    private bool _pendingAnalyticsCompletion;
    /// <summary>
    /// Set from the created Stripe session. It is used when the success URL carries no session id,
    /// and stays null if only the payment-link fallback was loaded.
    /// </summary>
    private string? _activeSessionId;
    /// <summary>
    /// Token source for the key wait. Cancel_Click cancels it, and CompletePurchaseAsync disposes
    /// and nulls it when the wait ends.
    /// </summary>
    private CancellationTokenSource? _activationCts;

    /// <summary>Let Stripe finish GTM/Ads tags before WebView2 leaves the success page.</summary>
    private static readonly TimeSpan AnalyticsSettleDelay = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// True only after at least one key was activated, either automatically or through the manual
    /// panel.
    /// </summary>
    public bool PurchaseCompleted { get; private set; }

    /// <summary>Standard license key saved this session.</summary>
    public string? ActivatedLicenseKey { get; private set; }

    /// <summary>Plus license key saved this session when a paid bundle was purchased.</summary>
    public string? ActivatedPlusLicenseKey { get; private set; }

    /// <summary>
    /// Holds the host's activation result for the standard key, so it can be false even when
    /// ActivatedLicenseKey is set.
    /// </summary>
    public bool StandardActivated { get; private set; }

    public bool PlusActivated { get; private set; }

    public PurchaseWindow(
        Window owner,
        CheckoutProduct product = CheckoutProduct.Standard,
        bool promptForLicenseUse = false)
    {
        InitializeComponent();
        Owner = owner;
        _product = product;
        _promptForLicenseUse = promptForLicenseUse;
        Title = CheckoutCatalog.WindowTitle(product);
        // Must run before the next line uses Host and before Loaded reads Options.
        PurchaseBootstrap.EnsureConfigured();
        PurchaseBootstrap.Host.ApplyDialogChrome(this);
        // WebView2 setup is asynchronous, so it waits for Loaded instead of running in the
        // constructor.
        Loaded += PurchaseWindow_Loaded;
        Activated += (_, _) => FocusCheckoutWebView();
    }

    /// <summary>
    /// An async void handler, so every exception must be caught here or it reaches the dispatcher.
    /// </summary>
    private async void PurchaseWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            ShowLoading(Localization.Strings.Purchase_Connecting);
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the control
            // access below needs.
            await EnsureCheckoutWebViewAsync().ConfigureAwait(true);

            // Attached only after EnsureCheckoutWebViewAsync, because CoreWebView2 is null until
            // then. These handlers stay attached for the window's lifetime.
            CheckoutWebView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
            CheckoutWebView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;

            if (_promptForLicenseUse)
                ShowAudienceChooser();
            else
                await BeginStripeCheckoutAsync();
        }
        catch (Exception ex)
        {
            // Fall back to the site's checkout page inside the embedded browser so the user can
            // still pay; only show the failure panel if that is not possible either.
            if (TryNavigateToPaymentLink(Localization.Strings.Purchase_SecureCheckoutLoaded))
                return;

            ShowFailure(string.Format(Localization.Strings.Purchase_CouldNotStartFormat, ex.Message), Localization.Strings.Purchase_CheckoutUnavailable);
        }
    }

    /// <summary>
    /// Show the in-page "use" chooser instead of jumping straight into Stripe. The user picks
    /// personal or commercial here; the choice comes back as a WebView2 web message.
    /// </summary>
    private void ShowAudienceChooser()
    {
        // Set before navigating, so the NavigationCompleted for the chooser page hides the loading
        // panel instead of being treated as checkout.
        _awaitingAudience = true;
        CheckoutWebView.CoreWebView2.WebMessageReceived += Chooser_WebMessageReceived;
        CheckoutWebView.NavigateToString(LicenseUsePage.Build(_product));
        LoadingPanel.Visibility = Visibility.Collapsed;
        LoadingPanel.IsHitTestVisible = false;
        StatusText.Text = Localization.Strings.LicenseUse_ChooseStatus;
        FocusCheckoutWebView();
    }

    /// <summary>
    /// Receives the chooser's audience pick, then starts the Stripe checkout session for the
    /// effective product.
    /// </summary>
    private async void Chooser_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Drops messages that arrive after a valid pick has been handled.
        if (!_awaitingAudience)
            return;

        string raw;
        try
        {
            // WebView2 throws ArgumentException when the posted message is not a plain string,
            // such as a posted object. Such messages are ignored and the chooser keeps waiting.
            raw = e.TryGetWebMessageAsString();
        }
        catch (ArgumentException)
        {
            return;
        }

        if (!TryReadAudience(raw, out var commercial))
            return;

        // Cleared and detached before the await below, so a second click during session creation
        // is dropped.
        _awaitingAudience = false;
        CheckoutWebView.CoreWebView2.WebMessageReceived -= Chooser_WebMessageReceived;
        _product = CheckoutCatalog.ForAudience(_product, commercial);
        Title = CheckoutCatalog.WindowTitle(_product);

        try
        {
            ShowLoading(Localization.Strings.Purchase_Connecting);
            await BeginStripeCheckoutAsync();
        }
        catch (Exception ex)
        {
            // Same checkout-only fallback as the initial load.
            if (TryNavigateToPaymentLink(Localization.Strings.Purchase_SecureCheckoutLoaded))
                return;

            ShowFailure(string.Format(Localization.Strings.Purchase_CouldNotStartFormat, ex.Message), Localization.Strings.Purchase_CheckoutUnavailable);
        }
    }

    /// <summary>
    /// Expects a JSON string such as {"audience":"Commercial"}, which sets commercial to true and
    /// returns true; matching ignores case. Invalid JSON, a missing property or any other value
    /// returns false with commercial left false.
    /// </summary>
    private static bool TryReadAudience(string raw, out bool commercial)
    {
        commercial = false;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            if (!doc.RootElement.TryGetProperty("audience", out var aud))
                return false;

            var value = aud.GetString();
            if (string.Equals(value, "personal", StringComparison.OrdinalIgnoreCase))
            {
                commercial = false;
                return true;
            }

            if (string.Equals(value, "commercial", StringComparison.OrdinalIgnoreCase))
            {
                commercial = true;
                return true;
            }
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Catches its own failures, so callers' catch blocks see only exceptions thrown before this
    /// call. On success, setting Source hands control to the navigation handlers.
    /// </summary>
    private async Task BeginStripeCheckoutAsync()
    {
        try
        {
            await PurchaseBootstrap.RefreshPricingAsync().ConfigureAwait(true);
            var session = await StoreCheckoutClient.CreateSessionAsync(_product).ConfigureAwait(true);
            _activeSessionId = session.SessionId;
            CheckoutWebView.Source = new Uri(session.Url);
        }
        catch (Exception ex)
        {
            // The secure session could not be set up. Rather than leaving the customer at a dead
            // end, show the site's checkout page for the product inside the embedded browser; the
            // same success detection picks up the thank-you page.
            if (TryNavigateToPaymentLink(Localization.Strings.Purchase_SecureCheckoutLoaded))
                return;

            ShowFailure(string.Format(Localization.Strings.Purchase_CouldNotStartFormat, ex.Message), Localization.Strings.Purchase_CheckoutUnavailable);
        }
    }

    /// <summary>
    /// Load the site's checkout page for the current product in the embedded WebView2.
    /// Returns false if the link is unavailable or the navigation itself fails, in which case
    /// the caller shows its own failure panel instead.
    /// </summary>
    private bool TryNavigateToPaymentLink(string? statusText = null)
    {
        // Appends UTM parameters before validating. An empty or non-absolute result returns false
        // without touching the UI.
        var link = PurchaseFlow.GetPaymentLink(_product);
        link = StoreCheckoutClient.AppendInAppCheckoutUtmParams(link);
        if (string.IsNullOrWhiteSpace(link) || !Uri.TryCreate(link, UriKind.Absolute, out var uri))
            return false;

        try
        {
            // The status text, the Source assignment and the panel changes share one try block, so
            // a failing navigation returns false and the caller shows its failure panel.
            StatusText.Text = statusText ?? Localization.Strings.Purchase_CompleteBelow;
            CheckoutWebView.Source = uri;
            LoadingPanel.Visibility = Visibility.Collapsed;
            LoadingPanel.IsHitTestVisible = false;
            FocusCheckoutWebView();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private async Task EnsureCheckoutWebViewAsync()
    {
        // The user data folder lives under LocalApplicationData, in a folder named by the
        // configured option.
        var env = await WebView2RuntimeLocator.CreateEnvironmentAsync(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                PurchaseBootstrap.Options.WebView2UserDataFolderName));
        await CheckoutWebView.EnsureCoreWebView2Async(env);
        // Runs after EnsureCoreWebView2Async, since Settings exists only on the initialized core.
        MarkWebViewAsInAppCheckout();
    }

    /// <summary>Marker appended to the WebView2 user agent so the website can recognize the
    /// embedded in-app checkout.</summary>
    private const string InAppUserAgentMarker = "EVTARELInAppCheckout/1";

    /// <summary>
    /// Tag the embedded checkout WebView2 so the website knows the purchase happens inside the
    /// desktop app. Only the embedded browser is changed.
    /// </summary>
    private void MarkWebViewAsInAppCheckout()
    {
        var settings = CheckoutWebView.CoreWebView2.Settings;
        var userAgent = settings.UserAgent ?? string.Empty;
        // The Contains check keeps the marker from being appended twice when the agent already
        // carries it.
        if (userAgent.Contains(InAppUserAgentMarker, StringComparison.Ordinal))
            return;

        // An empty agent becomes just the marker; otherwise the marker is added after one space.
        settings.UserAgent = string.IsNullOrEmpty(userAgent)
            ? InAppUserAgentMarker
            : userAgent + " " + InAppUserAgentMarker;
    }

    private void CoreWebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // The chooser page is local HTML, so its completion only needs the overlay hidden and
        // focus restored.
        if (_awaitingAudience)
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            LoadingPanel.IsHitTestVisible = false;
            StatusText.Text = Localization.Strings.LicenseUse_ChooseStatus;
            FocusCheckoutWebView();
            return;
        }

        // Once completion is pending or running, later loads such as success-page redirects are
        // ignored.
        if (_completionStarted || _pendingAnalyticsCompletion)
            return;

        // A failed load collapses the WebView and shows the failure panel with the WebView2 error
        // status.
        if (!e.IsSuccess)
        {
            ShowFailure(string.Format(Localization.Strings.Purchase_PageLoadFailedFormat, e.WebErrorStatus), Localization.Strings.Purchase_CheckoutUnavailable);
            return;
        }

        if (CheckoutWebView.Source is null)
            return;

        // Reads the control's current Source rather than the event arguments, so the final URL
        // after redirects is what gets checked.
        var url = CheckoutWebView.Source.AbsoluteUri;

        if (IsPurchaseSuccessNavigation(url))
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            LoadingPanel.IsHitTestVisible = false;
            StatusText.Text = Localization.Strings.Purchase_PaymentFinishing;

            // Give GTM/Ads time to queue events before completing the purchase.
            _ = CompleteAfterAnalyticsDelayAsync(StoreCheckoutClient.TryExtractSessionId(url) ?? _activeSessionId);
            return;
        }

        // about: pages keep whatever overlay is showing.
        if (url.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
            return;

        LoadingPanel.Visibility = Visibility.Collapsed;
        LoadingPanel.IsHitTestVisible = false;
        StatusText.Text = Localization.Strings.Purchase_CompleteBelow;
        FocusCheckoutWebView();
    }

    /// <summary>
    /// Waits 1500 ms, then completes unless the window was closed or completion already began
    /// meanwhile.
    /// </summary>
    private async Task CompleteAfterAnalyticsDelayAsync(string? sessionId)
    {
        if (_completionStarted || _pendingAnalyticsCompletion)
            return;

        _pendingAnalyticsCompletion = true;
        try
        {
            await Task.Delay(AnalyticsSettleDelay).ConfigureAwait(true);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        if (_completionStarted || !IsLoaded)
            return;

        BeginCompletion(sessionId);
    }

    /// <summary>
    /// Defers focus through FocusCheckoutWebView's dispatcher queue, so WebView2 finishes its own
    /// mouse-down handling first.
    /// </summary>
    private void CheckoutWebView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // WebView2 completes its own child-HWND focus during mouse-down, so focusing is deferred.
        FocusCheckoutWebView();
    }

    private void FocusCheckoutWebView()
    {
        if (CheckoutWebView.Visibility != Visibility.Visible)
            return;

        // Let embedded Stripe keep its own input routing unless an overlay panel is on top.
        if (LoadingPanel.Visibility == Visibility.Visible
            || FailurePanel.Visibility == Visibility.Visible
            || ActivatePanel.Visibility == Visibility.Visible)
            return;

        // Queued at Input priority. Visibility is checked again because a panel may have collapsed
        // the WebView before the callback runs.
        Dispatcher.BeginInvoke(() =>
        {
            if (CheckoutWebView.Visibility != Visibility.Visible)
                return;

            CheckoutWebView.Focus();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void CoreWebView2_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // After completion begins, only success-page loads are cancelled; other navigations
        // proceed.
        if (_completionStarted)
        {
            // Stop duplicate thank-you reloads once completion is under way.
            if (IsPurchaseSuccessNavigation(e.Uri))
                e.Cancel = true;
            return;
        }

        // The cancel page never loads; the dialog closes with a false result. Setting DialogResult
        // in WPF requires a window shown with ShowDialog.
        if (e.Uri.StartsWith(PurchaseBootstrap.Options.CancelUrlPrefix, StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
            StatusText.Text = Localization.Strings.Purchase_CheckoutCancelled;
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// True when WebView2 has arrived at a post-payment page so we can finish gracefully.
    /// </summary>
    private static bool IsPurchaseSuccessNavigation(string uri)
    {
        // Any one of the three success URL checks counts as success.
        return StoreCheckoutClient.IsCheckoutSuccessUrl(uri)
               || StoreCheckoutClient.IsStripeCheckoutSuccessUrl(uri)
               || StoreCheckoutClient.IsWebsiteThankYouUrl(uri);
    }

    private void BeginCompletion(string? sessionId)
    {
        if (_completionStarted)
            return;

        // Without a session id, the keys cannot be fetched, so the manual panel asks for a pasted
        // key. That panel also sets _completionStarted.
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            ShowManualActivateAfterPayment(Localization.Strings.Purchase_PaymentCompletedEnterKey);
            return;
        }

        _completionStarted = true;
        // Any earlier token source is cancelled and disposed before a new one replaces it.
        _activationCts?.Cancel();
        _activationCts?.Dispose();
        _activationCts = new CancellationTokenSource();
        // Lets the user stop the key wait. Cancel_Click cancels the token instead of closing while
        // the wait runs.
        CancelButton.IsEnabled = true;

        _ = CompletePurchaseAsync(sessionId, _activationCts.Token);
    }

    private async Task CompletePurchaseAsync(string sessionId, CancellationToken cancellationToken)
    {
        // _completed is set only after a successful activation, so this guards against a second
        // run after success.
        if (_completed)
            return;

        ShowLoading(Localization.Strings.Purchase_PaymentActivating);
        StatusText.Text = Localization.Strings.Purchase_PaymentActivating;

        try
        {
            // Tells the client whether to wait for both a standard and a plus key for this
            // product.
            var issueBothKeys = CheckoutCatalog.IssuesBothKeys(_product);
            var (standardKey, plusKey) = await StoreCheckoutClient
                .WaitForLicenseKeysAsync(sessionId, cancellationToken, issueBothKeys)
                .ConfigureAwait(true);

            if (string.IsNullOrWhiteSpace(standardKey) && string.IsNullOrWhiteSpace(plusKey))
            {
                ShowManualActivateAfterPayment(Localization.Strings.Purchase_PaidPasteHint);
                return;
            }

            string? error = null;
            var anyActivated = false;

            // Each key is activated on its own, and error keeps the last failure message. For
            // example, if the standard key succeeds and the plus key fails, anyActivated is true,
            // the dialog closes with true and PlusActivated is false.
            if (!string.IsNullOrWhiteSpace(standardKey))
            {
                ActivatedLicenseKey = standardKey;
                var standard = PurchaseBootstrap.Host.ActivateLicense(standardKey);
                StandardActivated = standard.Success;
                if (standard.Success)
                    anyActivated = true;
                else
                    error = standard.ErrorMessage;
            }

            if (!string.IsNullOrWhiteSpace(plusKey))
            {
                ActivatedPlusLicenseKey = plusKey;
                var plus = PurchaseBootstrap.Host.ActivateLicense(plusKey);
                PlusActivated = plus.Success;
                if (plus.Success)
                    anyActivated = true;
                else
                    error = plus.ErrorMessage;
            }

            // Reached only when every returned key failed to activate. The panel shows the last
            // host error, or a paste hint if there was none.
            if (!anyActivated)
            {
                ShowManualActivateAfterPayment(error ?? Localization.Strings.Purchase_PaidPasteHint);
                return;
            }

            // Flags are set before the host is notified, so the closing dialog reports success.
            _completed = true;
            PurchaseCompleted = true;
            PurchaseBootstrap.Host.NotifyLicenseStateChanged();
            DialogResult = true;
            Close();
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = Localization.Strings.Purchase_ActivationCancelled;
            DialogResult = false;
            Close();
        }
        catch (Exception ex)
        {
            ShowManualActivateAfterPayment(string.Format(Localization.Strings.Purchase_ProcessingFormat, ex.Message));
        }
        finally
        {
            // Runs on every exit path. A later Cancel_Click then finds no token and closes the
            // window.
            _activationCts?.Dispose();
            _activationCts = null;
        }
    }

    /// <summary>
    /// Hides the other panels but does not restore the WebView's visibility.
    /// </summary>
    private void ShowLoading(string message)
    {
        FailurePanel.Visibility = Visibility.Collapsed;
        ActivatePanel.Visibility = Visibility.Collapsed;
        LoadingPanel.IsHitTestVisible = true;
        LoadingPanel.Visibility = Visibility.Visible;
        LoadingText.Text = message;
    }

    /// <summary>
    /// Hides the WebView and the Cancel button, leaving the failure panel's close handler as the
    /// way out. The title defaults to the payment-received text.
    /// </summary>
    private void ShowFailure(string message, string? title = null)
    {
        CollapseCheckoutWebView();
        LoadingPanel.Visibility = Visibility.Collapsed;
        ActivatePanel.Visibility = Visibility.Collapsed;
        FailurePanel.Visibility = Visibility.Visible;
        FailureTitleText.Text = title ?? Localization.Strings.Purchase_PaymentReceived;
        FailureMessageText.Text = message;
        StatusText.Text = message;
        CancelButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Payment finished but no key was activated automatically (session id missing, webhook lag,
    /// or API error). Never show "payment received" without an obvious next step.
    /// </summary>
    private void ShowManualActivateAfterPayment(string message)
    {
        // Marking completion as started stops later success reloads and loads from reopening the
        // automatic path.
        _completionStarted = true;
        CollapseCheckoutWebView();
        LoadingPanel.Visibility = Visibility.Collapsed;
        FailurePanel.Visibility = Visibility.Collapsed;
        ActivatePanel.Visibility = Visibility.Visible;
        ActivateMessageText.Text = message;
        // The button label follows the product family, not the key that will be pasted.
        ActivateButton.Content = ActivateButtonLabel(_product);
        StatusText.Text = Localization.Strings.Purchase_PaymentActivateToFinish;
        CancelButton.Content = Localization.Strings.Close;
        CancelButton.IsEnabled = true;
        LicenseKeyBox.Focus();
    }

    private static string ActivateButtonLabel(CheckoutProduct product)
        => CheckoutCatalog.IsPlusFamily(product)
            ? Localization.Strings.License_ActivatePlus
            : Localization.Strings.License_ActivateStandard;

    private void CollapseCheckoutWebView()
        => CheckoutWebView.Visibility = Visibility.Collapsed;

    /// <summary>
    /// The trimmed key is activated through the host. A success is recorded as plus or standard by
    /// the product family, whatever the key itself is.
    /// </summary>
    private void ActivatePaidLicense_Click(object sender, RoutedEventArgs e)
    {
        var key = LicenseKeyBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            ActivateStatusText.Text = Localization.Strings.Purchase_PasteKeyShort;
            return;
        }

        var result = PurchaseBootstrap.Host.ActivateLicense(key);
        if (!result.Success)
        {
            ActivateStatusText.Text = result.ErrorMessage ?? Localization.Strings.Purchase_KeyFailed;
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

    private void FailureClose_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// While a key wait is running, the first click only cancels it and CompletePurchaseAsync then
    /// closes the window. Any other click closes the window directly with a false result.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_completionStarted && _activationCts is not null && !_activationCts.IsCancellationRequested)
        {
            _activationCts.Cancel();
            return;
        }

        DialogResult = false;
        Close();
    }
}
