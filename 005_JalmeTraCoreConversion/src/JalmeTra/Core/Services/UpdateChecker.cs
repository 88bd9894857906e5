using System.Reflection;
using System.Text.Json;

namespace JalmeTra.Core.Services;

public sealed class UpdateCheckResult
{
    public bool IsUpdateAvailable { get; init; }
    public string? DownloadUrl { get; init; }
    public string? LatestVersion { get; init; }
    public string CurrentVersion { get; init; } = "";
}

/// <summary>
/// Asks a version feed for the latest release. The feed answers JSON with "version" and
/// "downloadUrl"; an update is available when that version is newer than the running one.
/// </summary>
public static class UpdateChecker
{
    public static async Task<UpdateCheckResult> CheckForUpdateAsync(string url, string userAgent)
    {
        var current = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
        using var http = new HttpClient();
        http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        using var doc = JsonDocument.Parse(await http.GetStringAsync(url).ConfigureAwait(false));
        var latest = doc.RootElement.GetProperty("version").GetString();
        var download = doc.RootElement.TryGetProperty("downloadUrl", out var d) ? d.GetString() : null;
        return new UpdateCheckResult
        {
            IsUpdateAvailable = Version.TryParse(latest, out var latestVersion) && latestVersion > current,
            DownloadUrl = download,
            LatestVersion = latest,
            CurrentVersion = current.ToString()
        };
    }
}
