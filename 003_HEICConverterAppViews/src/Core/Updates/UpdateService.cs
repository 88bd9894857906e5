/*
 * Stores two settings in a small JSON file: whether to check for updates at startup, and the feed
 * address. It also asks the shared update checker about that feed. Every read of a setting reloads
 * the file and the setter rewrites it, so nothing is cached between calls.
 */
using System.IO;
using System.Text.Json;
using HEICConverter.Core.Licensing;
using JalmeTra.Core.Services;

namespace HEICConverter.Core.Updates;

/// <summary>The update check's settings, persisted in the product's per-user folder.</summary>
public static class UpdateCheckSettings
{
    private sealed class Stored
    {
        /// <summary>
        /// These initializers act as defaults both when the file is missing and when a field is
        /// absent from the stored JSON.
        /// </summary>
        public bool CheckOnStartup { get; set; } = true;
        public string FeedUrl { get; set; } = "https://updates.example/api/heic/version";
    }

    private static string FilePath => Path.Combine(HeicProduct.DataFolder, "update-settings.json");

    private static Stored Load()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath)) ?? new() : new();
        }
        catch
        {
            return new();
        }
    }

    public static bool CheckOnStartup
    {
        get => Load().CheckOnStartup;
        set
        {
            // Loads the file first, so the stored feed address is written back unchanged.
            var stored = Load();
            stored.CheckOnStartup = value;
            Directory.CreateDirectory(HeicProduct.DataFolder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(stored));
        }
    }

    /// <summary>The version feed's address.</summary>
    public static string FeedUrl => Load().FeedUrl;
}

/// <summary>Checks the version feed through JalmeTra.Core's UpdateChecker.</summary>
public sealed class UpdateService
{
    public Task<UpdateCheckResult> CheckForUpdateAsync() =>
        UpdateChecker.CheckForUpdateAsync(UpdateCheckSettings.FeedUrl, "HEICConverter-UpdateCheck");
}
