/*
 * Drives desktop checkout against the product web API. CreateSessionAsync posts the product,
 * install channel and optional locale to get a hosted Stripe checkout URL. IsCheckoutSuccessUrl
 * and TryExtractSessionId recognise the redirect that carries the session id, which GetStatusAsync
 * and WaitForLicenseKeysAsync then poll until license keys appear. Every API call first runs
 * PurchaseBootstrap.EnsureConfigured and reads endpoints from PurchaseBootstrap.Options, so that
 * configuration must be valid before any request. AppendInAppCheckoutUtmParams separately tags
 * website URLs for campaign attribution.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace GalroVik.Purchasing;

/// <summary>Product Web API client — Stripe keys stay server-side.</summary>
public static class StoreCheckoutClient
{
    /// <summary>Custom user-agent token so the website can hide checkout / promo UI inside the desktop app.</summary>
    public const string InAppCheckoutUserAgentToken = "EVTARELInAppCheckout/1";

    /// <summary>
    /// One shared client serves every request in this class, so repeated status polls reuse it; the
    /// 60-second timeout applies to each request on its own, including each poll.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public static async Task<CheckoutSessionResponse> CreateSessionAsync(
        CheckoutProduct product = CheckoutProduct.Standard,
        CancellationToken cancellationToken = default)
    {
        PurchaseBootstrap.EnsureConfigured();
        var options = PurchaseBootstrap.Options;
        // TrimEnd stops a base URL ending in "/" from producing a double slash when joined to a
        // path that starts with "/".
        var url = options.ApiBaseUrl.TrimEnd('/') + options.CreateCheckoutPath;
        var productToken = CheckoutCatalog.ApiToken(product);
        var requestBody = new Dictionary<string, string>
        {
            ["source"] = "desktop",
            ["channel"] = InstallChannel.Current,
            ["product"] = productToken,
        };
        try
        {
            // The locale callback is optional and may throw; any exception or blank result just
            // leaves the locale field out of the request body.
            var locale = options.CheckoutUiLocale?.Invoke();
            if (!string.IsNullOrWhiteSpace(locale))
                requestBody["locale"] = locale.Trim();
        }
        catch
        {
            // Ignore optional locale hint failures — checkout still works with browser default.
        }

        using var response = await Http.PostAsJsonAsync(url, requestBody, cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // The response body is read only to enrich the exception message, after TrimApiError
            // flattens and shortens it.
            var detail = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new InvalidOperationException(
                $"Checkout API returned {(int)response.StatusCode} from {url}. {TrimApiError(detail)}");
        }

        var payload = await response.Content.ReadFromJsonAsync<CheckoutSessionResponse>(cancellationToken)
            .ConfigureAwait(false);
        if (payload == null || string.IsNullOrWhiteSpace(payload.Url))
            throw new InvalidOperationException("Checkout API returned an invalid response.");

        // Even a 2xx payload is rejected unless its URL is absolute and its host contains
        // stripe.com.
        if (!Uri.TryCreate(payload.Url, UriKind.Absolute, out var checkoutUri)
            || !checkoutUri.Host.Contains("stripe.com", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Checkout API did not return a Stripe checkout URL.");
        }

        return payload;
    }

    private static string TrimApiError(string detail)
    {
        // An empty body gets a setup hint instead; any other body is flattened to one line and cut
        // to 240 characters plus "...", so a 1000-character error page becomes 243 characters.
        if (string.IsNullOrWhiteSpace(detail))
            return "Deploy the product website with /api/checkout/create and Stripe env vars.";
        var trimmed = detail.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return trimmed.Length > 240 ? trimmed[..240] + "..." : trimmed;
    }

    public static async Task<CheckoutStatusResponse> GetStatusAsync(
        string sessionId,
        CancellationToken cancellationToken = default)
    {
        PurchaseBootstrap.EnsureConfigured();
        var options = PurchaseBootstrap.Options;
        var url = options.ApiBaseUrl.TrimEnd('/') + options.CheckoutStatusPath
                  + "?session_id=" + Uri.EscapeDataString(sessionId);
        using var response = await Http.GetAsync(url, cancellationToken).ConfigureAwait(false);
        // Any 5xx is reported as "processing" rather than thrown, so a server failure keeps
        // WaitForLicenseKeysAsync polling; 4xx responses still throw through
        // EnsureSuccessStatusCode.
        if ((int)response.StatusCode >= 500)
            return new CheckoutStatusResponse("processing", null, null, null);

        response.EnsureSuccessStatusCode();
        var status = await response.Content.ReadFromJsonAsync<CheckoutStatusResponse>(cancellationToken)
            .ConfigureAwait(false);
        // A JSON null body is treated as "pending".
        return status ?? new CheckoutStatusResponse("pending", null, null, null);
    }

    /// <summary>
    /// Paid response may arrive before product server finishes issuing keys.
    /// Keep polling briefly after first key shows up so split Standard/Plus metadata can fill in.
    /// </summary>
    public static async Task<(string? StandardKey, string? PlusKey)> WaitForLicenseKeysAsync(
        string sessionId,
        CancellationToken cancellationToken = default,
        bool waitForBothKeys = false)
    {
        // Holds the latest non-empty key pair, so a timeout or a failed or expired session still
        // returns whatever was found.
        var last = (StandardKey: (string?)null, PlusKey: (string?)null);
        DateTimeOffset? firstKeyAt = null;
        // Up to 90 polls with a 1-second delay after each one, so roughly 90 seconds plus request
        // time before giving up.
        for (var attempt = 0; attempt < 90; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var status = await GetStatusAsync(sessionId, cancellationToken).ConfigureAwait(false);
            if (status.Status == "paid")
            {
                // Explicit per-product fields win; the generic LicenseKey fills a slot only when
                // its prefix matches that product, and it becomes the Standard key if it matches
                // neither list.
                var standard = status.StandardLicenseKey
                               ?? (LooksLikeStandardKey(status.LicenseKey) ? status.LicenseKey : null);
                var plus = status.PlusLicenseKey
                           ?? (LooksLikePlusKey(status.LicenseKey) ? status.LicenseKey : null);
                if (standard == null && plus == null && !string.IsNullOrWhiteSpace(status.LicenseKey))
                    standard = status.LicenseKey;

                if (!string.IsNullOrWhiteSpace(standard) || !string.IsNullOrWhiteSpace(plus))
                {
                    last = (standard, plus);
                    var complete = !string.IsNullOrWhiteSpace(standard) && !string.IsNullOrWhiteSpace(plus);
                    // Without waitForBothKeys the first key found returns at once; with it,
                    // polling goes on until both keys are present or 15 seconds have passed since
                    // the first key.
                    if (!waitForBothKeys || complete)
                        return (standard, plus);

                    // Set only once, on the first poll that yields any key, so the 15-second
                    // window is never restarted.
                    firstKeyAt ??= DateTimeOffset.UtcNow;
                    if (DateTimeOffset.UtcNow - firstKeyAt.Value >= TimeSpan.FromSeconds(15))
                        return last;
                }
            }
            else if (status.Status is "failed" or "expired")
            {
                // Terminal states stop polling at once; statuses such as "pending" or "processing"
                // fall through to the delay.
                return last;
            }

            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
        }

        return last;
    }

    public static async Task<string?> WaitForLicenseKeyAsync(
        string sessionId,
        CancellationToken cancellationToken = default)
    {
        var (standard, plus) = await WaitForLicenseKeysAsync(sessionId, cancellationToken).ConfigureAwait(false);
        // Uses the single-key wait and prefers the Standard key over Plus.
        return standard ?? plus;
    }

    private static bool LooksLikePlusKey(string? key)
    {
        // The Plus and Standard lists hold distinct four-character prefixes, so a key matches at
        // most one list; matching ignores case.
        return StartsWithPrefix(key, "WPDP", "WRKP", "LFCP", "LOTP", "QPRP", "HEIP", "AMPP");
    }

    private static bool LooksLikeStandardKey(string? key)
    {
        return StartsWithPrefix(key, "WPDC", "WRKS", "LFCV", "LOTC", "QPRO", "HEIC", "AMIP");
    }

    private static bool StartsWithPrefix(string? key, params string[] prefixes)
    {
        // Null or blank keys match nothing.
        if (string.IsNullOrWhiteSpace(key))
            return false;
        foreach (var prefix in prefixes)
        {
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>Extracts Stripe session_id from success redirect URL (in-app or optional website fallback).</summary>
    public static string? TryExtractSessionId(string? uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed))
            return null;

        // Splits the raw query by hand: only the first '=' separates name from value, a pair
        // without '=' is skipped, and the first session_id pair wins.
        foreach (var pair in parsed.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            if (kv.Length == 2 && kv[0].Equals("session_id", StringComparison.OrdinalIgnoreCase))
                return Uri.UnescapeDataString(kv[1]);
        }

        return null;
    }

    public static bool IsCheckoutSuccessUrl(string? uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
            return false;

        PurchaseBootstrap.EnsureConfigured();
        var options = PurchaseBootstrap.Options;
        var successPrefix = options.SuccessUrlPrefix;
        // Checks run from most to least specific: the configured success prefix, the website
        // thank-you page, the in-app completion path with a session id, then configured markers.
        if (uri.StartsWith(successPrefix, StringComparison.OrdinalIgnoreCase))
            return true;

        if (IsWebsiteThankYouUrl(uri))
            return true;

        if (uri.Contains("/app/purchase/complete", StringComparison.OrdinalIgnoreCase)
            && TryExtractSessionId(uri) != null)
            return true;

        // Configured markers count only when a session_id is present, so a marker match alone
        // returns false.
        if (TryExtractSessionId(uri) == null)
            return false;

        // Blank markers are ignored.
        foreach (var marker in options.AdditionalCheckoutSuccessPathContains)
        {
            if (!string.IsNullOrWhiteSpace(marker)
                && uri.Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsWebsiteThankYouUrl(string? uri)
    {
        if (string.IsNullOrWhiteSpace(uri) || !Uri.TryCreate(uri, UriKind.Absolute, out var parsed))
            return false;

        // The trailing slash is dropped so "/thank-you/" also matches; host and query are not
        // checked.
        var path = parsed.AbsolutePath.TrimEnd('/');
        return path.Equals("/thank-you", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Stripe hosted confirmation page often shows "return to merchant" links (often broken).</summary>
    public static bool IsStripeCheckoutSuccessUrl(string? uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
            return false;
        // Requires the checkout host text anywhere in the string, then either a "/success" segment
        // or a succeeded redirect status.
        if (!uri.Contains("checkout.stripe.com", StringComparison.OrdinalIgnoreCase))
            return false;

        return uri.Contains("/success", StringComparison.OrdinalIgnoreCase)
               || uri.Contains("redirect_status=succeeded", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds UTM params for website campaign attribution. Desktop completion is wired separately via session_id redirect.
    /// </summary>
    public static string AppendInAppCheckoutUtmParams(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return url;

        var queryParts = uri.Query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .ToList();

        // Names are compared ignoring case, so an existing UTM_SOURCE keeps its own value.
        bool HasParam(string name) => queryParts.Any(part => part.Split('=', 2)[0].Equals(name, StringComparison.OrdinalIgnoreCase));

        void AddIfMissing(string name, string value)
        {
            if (HasParam(name))
                return;
            // Only values are escaped; the parameter names are fixed ASCII.
            queryParts.Add(name + "=" + Uri.EscapeDataString(value));
        }

        AddIfMissing("utm_source", "desktop_app");
        AddIfMissing("utm_medium", "in_app");
        AddIfMissing("utm_campaign", "in_app_purchase");

        // Rebuilding through UriBuilder keeps scheme, host, path and fragment; blank or relative
        // input was already returned unchanged above.
        return new UriBuilder(uri) { Query = string.Join("&", queryParts) }.Uri.AbsoluteUri;
    }
}
