/*
 * Tests purchasing against a local StoreServer that serves pricing, checkout sessions and session
 * status. Each test gets a new server and a new options object, which are then handed to
 * PurchaseBootstrap.Configure. Several tests change _options after Configure and expect the client
 * to see the change, so the client is expected to read this same instance. Pricing refresh writes
 * into those options and notifies the static PricingApplied hook, which Dispose clears. Checkout
 * tests create sessions, mark them paid or failed on the server, and wait for license keys.
 */
using System.Globalization;
using System.Net;
using System.Reflection;
using GalroVik.Purchasing;
using GalroVik.Purchasing.Localization;
using Stubs;
using Xunit;

namespace Program.Tests.Purchasing;

public sealed class PurchasingTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new test instance per test, so each test gets its own server and base URL.
    /// </summary>
    private readonly StoreServer _store = new();
    private readonly PurchaseProductOptions _options;

    public PurchasingTests()
    {
        _options = new PurchaseProductOptions { ApiBaseUrl = _store.BaseUrl, LicensePriceDisplay = "$39.95" };
        // The host serves only the checkout windows, which these tests do not open.
        PurchaseBootstrap.Configure(null!, _options);
    }

    public void Dispose()
    {
        // The hook is static, so it is cleared to keep one test's handler from firing in a later
        // one.
        RemotePricing.PricingApplied = null;
        _store.Dispose();
    }

    [Fact]
    public async Task Server_pricing_is_applied_to_the_options_and_announced()
    {
        await PurchaseBootstrap.RefreshPricingAsync(); // no pricing served: nothing thrown, nothing changed
        Assert.Equal("$39.95", _options.LicensePriceDisplay);

        // Pricing now served that changes the price, adds a bundle payment link and sets a trial
        // file limit.
        _store.PricingJson = """{"licensePriceDisplay":"$44.95","stripePlusBundlePaymentLink":"https://buy.stripe.com/b","trialFileLimit":7}""";
        RemotePricingResponse? announced = null;
        RemotePricing.PricingApplied = pricing => announced = pricing;
        await PurchaseBootstrap.RefreshPricingAsync(force: true);

        Assert.Equal("$44.95", _options.LicensePriceDisplay);
        Assert.Equal("https://buy.stripe.com/b", _options.PlusBundleStripePaymentLink);
        Assert.Equal(7, announced?.TrialFileLimit);
        // The button text is built from the updated price.
        Assert.Equal("Purchase Standard ($44.95)", PurchaseFlow.UpgradeButtonTextWithPrice);
    }

    [Fact]
    public async Task A_checkout_session_is_created_for_each_product()
    {
        var standard = await StoreCheckoutClient.CreateSessionAsync(CheckoutProduct.Standard);
        var bundle = await StoreCheckoutClient.CreateSessionAsync(CheckoutProduct.PlusBundleCommercial);

        // The server records each session's product under its wire name.
        Assert.Equal("standard", _store.SessionProducts[standard.SessionId]);
        Assert.Equal("plus_bundle_commercial", _store.SessionProducts[bundle.SessionId]);
        Assert.EndsWith("stripe.com", new Uri(bundle.Url).Host);
    }

    [Fact]
    public async Task Polling_returns_the_keys_once_the_session_is_paid()
    {
        var bundle = await StoreCheckoutClient.CreateSessionAsync(CheckoutProduct.PlusBundle);
        var addon = await StoreCheckoutClient.CreateSessionAsync(CheckoutProduct.PlusAddon);

        // With waitForBothKeys the wait keeps polling until the session is paid with both keys.
        var wait = StoreCheckoutClient.WaitForLicenseKeysAsync(bundle.SessionId, default, waitForBothKeys: true);
        // After 300 ms the session is still unpaid, so the wait must still be pending.
        await Task.Delay(300);
        Assert.False(wait.IsCompleted); // still pending
        _store.MarkPaid(bundle.SessionId, standardKey: "WPDC-TEST-STANDARD", plusKey: "WPDP-TEST-PLUS");
        Assert.Equal(("WPDC-TEST-STANDARD", "WPDP-TEST-PLUS"), await wait);

        // A lone key goes where its prefix says.
        _store.MarkPaid(addon.SessionId, licenseKey: "WPDP-TEST-PLUS");
        // Called with only a session id, the wait gets by with a single key and fills only the
        // second slot.
        Assert.Equal((null, "WPDP-TEST-PLUS"), await StoreCheckoutClient.WaitForLicenseKeysAsync(addon.SessionId));
    }

    [Fact]
    public async Task A_failed_session_stops_the_wait()
    {
        var session = await StoreCheckoutClient.CreateSessionAsync();
        _store.MarkFailed(session.SessionId);
        // The timeout only bounds the test: a failed session is expected to end the wait with no
        // keys well before it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        Assert.Equal((null, null), await StoreCheckoutClient.WaitForLicenseKeysAsync(session.SessionId, timeout.Token));
    }

    [Fact]
    public async Task Client_errors_are_reported_with_their_code()
    {
        // Status lookup for an unknown session is expected to surface the server's 404 as an
        // HttpRequestException.
        var status = await Assert.ThrowsAsync<HttpRequestException>(() => StoreCheckoutClient.GetStatusAsync("cs_unknown"));
        Assert.Equal(HttpStatusCode.NotFound, status.StatusCode);

        _options.CreateCheckoutPath = "/api/checkout/missing";
        // Session creation reports a failed status differently, as an InvalidOperationException
        // naming the code.
        var create = await Assert.ThrowsAsync<InvalidOperationException>(() => StoreCheckoutClient.CreateSessionAsync());
        Assert.Contains("returned 404", create.Message);
    }

    [Fact]
    public void Checkout_return_urls_are_told_apart()
    {
        // Extra path fragments that also count as success once a session_id is present.
        _options.AdditionalCheckoutSuccessPathContains = new[] { "/thanks" };
        Assert.True(StoreCheckoutClient.IsCheckoutSuccessUrl(_store.BaseUrl + "/app/purchase/success"));
        Assert.True(StoreCheckoutClient.IsCheckoutSuccessUrl("https://shop.example/thank-you/"));
        // A completion path counts only with a session_id query, as the bare path is rejected
        // below; the same holds for the extra /thanks fragment.
        Assert.True(StoreCheckoutClient.IsCheckoutSuccessUrl("https://shop.example/app/purchase/complete?session_id=cs_1"));
        Assert.True(StoreCheckoutClient.IsCheckoutSuccessUrl("https://shop.example/thanks?session_id=cs_1"));
        Assert.False(StoreCheckoutClient.IsCheckoutSuccessUrl("https://shop.example/app/purchase/complete"));
        Assert.False(StoreCheckoutClient.IsCheckoutSuccessUrl("https://shop.example/thanks"));
        // A checkout page counts as success only through IsStripeCheckoutSuccessUrl, and only with
        // redirect_status=succeeded.
        Assert.False(StoreCheckoutClient.IsCheckoutSuccessUrl("https://checkout.stripe.com/c/pay/cs_1"));
        Assert.True(StoreCheckoutClient.IsStripeCheckoutSuccessUrl("https://checkout.stripe.com/c/pay/cs_1?redirect_status=succeeded"));
        Assert.False(StoreCheckoutClient.IsStripeCheckoutSuccessUrl("https://checkout.stripe.com/c/pay/cs_1"));

        // Cancel URLs under the store's base start with CancelUrlPrefix; the checkout page does
        // not contain it.
        Assert.StartsWith(_options.CancelUrlPrefix, _store.BaseUrl + "/app/purchase/cancel?session_id=cs_1");
        Assert.DoesNotContain(_options.CancelUrlPrefix, "https://checkout.stripe.com/c/pay/cs_1");

        // The session_id value is percent-decoded, so %20 becomes a space; a key with no value
        // yields null.
        Assert.Equal("cs 1", StoreCheckoutClient.TryExtractSessionId("https://shop.example/done?a=1&session_id=cs%201"));
        Assert.Null(StoreCheckoutClient.TryExtractSessionId("https://shop.example/done?session_id"));
    }

    [Fact]
    public void Every_designer_string_resolves_from_the_embedded_resource()
    {
        var keys = typeof(Strings).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(string)).Select(p => p.Name).ToList();
        // The count pins the designer class at 97 string properties, so adding or removing a
        // resource string means updating it.
        Assert.Equal(97, keys.Count);
        // Each key must resolve to a non-empty string under the invariant culture.
        Assert.All(keys, key => Assert.False(
            string.IsNullOrEmpty(Strings.ResourceManager.GetString(key, CultureInfo.InvariantCulture)), key));
    }
}
