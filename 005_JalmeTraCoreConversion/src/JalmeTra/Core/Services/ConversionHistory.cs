using System.Text.Json;
using JalmeTra.Core.Conversion;

namespace JalmeTra.Core.Services;

/// <summary>One finished conversion run as the history lists it.</summary>
public sealed class ConversionSession
{
    public DateTime Date { get; set; }
    public List<string> Formats { get; set; } = [];
    public int TotalFiles { get; set; }
    public int SuccessCount { get; set; }
    public int FailedCount { get; set; }
    public int SkippedCount { get; set; }
    public double ElapsedSeconds { get; set; }
    public long TotalInputBytes { get; set; }
    public long TotalOutputBytes { get; set; }
    public string? LogFilePath { get; set; }
}

/// <summary>
/// The history of conversion runs: a JSON list in the product's per-user folder, with a copy of the
/// shared conversion log for each run beside it.
/// </summary>
public static class ConversionHistory
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private static string Folder => Path.Combine(UserDataFolder.For(ProductConfigurations.WordPerfect), "history");
    private static string SessionsPath => Path.Combine(Folder, "sessions.json");

    /// <summary>Copies the shared log for this run into the history folder; null when there is no log to copy.</summary>
    public static string? SnapshotLogFile(string logPath)
    {
        try
        {
            if (!File.Exists(logPath))
                return null;
            var logs = Path.Combine(Folder, "logs");
            Directory.CreateDirectory(logs);
            var snapshot = Path.Combine(logs, $"log_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}.txt");
            File.Copy(logPath, snapshot);
            return snapshot;
        }
        catch
        {
            return null;
        }
    }

    public static async Task SaveSessionAsync(ConversionSession session)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var sessions = LoadSessions();
            sessions.Add(session);
            Directory.CreateDirectory(Folder);
            await File.WriteAllTextAsync(SessionsPath, JsonSerializer.Serialize(sessions)).ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>The saved runs, oldest first; empty when none are saved or the file cannot be read.</summary>
    public static List<ConversionSession> LoadSessions()
    {
        try
        {
            return File.Exists(SessionsPath)
                ? JsonSerializer.Deserialize<List<ConversionSession>>(File.ReadAllText(SessionsPath)) ?? []
                : [];
        }
        catch
        {
            return [];
        }
    }
}
