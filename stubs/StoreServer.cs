// Stand-in for the product website's checkout API (POST /api/checkout/create, GET
// /api/checkout/status, GET /api/pricing, with Stripe behind it), which cannot be reached here.
// Tests host it on 127.0.0.1 and configure PurchaseBootstrap with its address. It makes no licence
// key: a session answers "pending" until the test's own call marks it paid, with the key strings
// that call gives, or failed; pricing answers with what the test set.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Stubs;

public sealed class StoreServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, Session> _sessions = new();

    public StoreServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    /// <summary>The JSON GET /api/pricing answers with; while null it answers 404.</summary>
    public string? PricingJson { get; set; }

    /// <summary>The product token each session was created for, by session id.</summary>
    public IReadOnlyDictionary<string, string> SessionProducts =>
        _sessions.ToDictionary(s => s.Key, s => s.Value.Product);

    public void MarkPaid(string sessionId, string? licenseKey = null, string? standardKey = null, string? plusKey = null) =>
        _sessions[sessionId] = _sessions[sessionId] with
        {
            Status = "paid", LicenseKey = licenseKey, StandardLicenseKey = standardKey, PlusLicenseKey = plusKey,
        };

    public void MarkFailed(string sessionId) =>
        _sessions[sessionId] = _sessions[sessionId] with { Status = "failed" };

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            var request = context.Request;
            var (code, body) = (request.HttpMethod, request.Url!.AbsolutePath) switch
            {
                ("POST", "/api/checkout/create") => Create(request),
                ("GET", "/api/checkout/status") => Status(request.QueryString["session_id"]),
                ("GET", "/api/pricing") when PricingJson is not null => (200, PricingJson),
                _ => (404, ""),
            };
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = code;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }

    private (int, string) Create(HttpListenerRequest request)
    {
        using var json = JsonDocument.Parse(request.InputStream);
        if (!json.RootElement.TryGetProperty("product", out var product) || product.GetString() is not { Length: > 0 } token)
            return (400, """{"error":"product is required"}""");

        var id = "cs_test_" + Guid.NewGuid().ToString("N");
        _sessions[id] = new Session(token);
        return (200, JsonSerializer.Serialize(new { url = "https://checkout.stripe.com/c/pay/" + id, sessionId = id }));
    }

    private (int, string) Status(string? sessionId) =>
        sessionId is not null && _sessions.TryGetValue(sessionId, out var s)
            ? (200, JsonSerializer.Serialize(new
            {
                status = s.Status, licenseKey = s.LicenseKey,
                standardLicenseKey = s.StandardLicenseKey, plusLicenseKey = s.PlusLicenseKey,
            }))
            : (404, """{"error":"no such session"}""");

    private sealed record Session(
        string Product,
        string Status = "pending",
        string? LicenseKey = null,
        string? StandardLicenseKey = null,
        string? PlusLicenseKey = null);
}
