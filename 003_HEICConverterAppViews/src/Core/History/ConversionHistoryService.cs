/*
 * Keeps a history of finished conversion runs in one JSON file under the product's per-user
 * folder; each run is a session with its counts and per-file records. Adding a session reads the
 * whole list, appends the session and rewrites the file, so sessions stay in the order they were
 * added.
 */
using System.IO;
using System.Text.Json;
using HEICConverter.Core.Licensing;

namespace HEICConverter.Core.History;

public sealed class ConversionFileRecord
{
    public string SourcePath { get; set; } = "";
    public string SourceFileName { get; set; } = "";
    public string? OutputPath { get; set; }
    public long InputSize { get; set; }
    public long OutputSize { get; set; }
    public string Status { get; set; } = "";
    public string? Error { get; set; }
}

public sealed class ConversionSession
{
    public DateTime Date { get; set; } = DateTime.Now;
    public List<string> Formats { get; set; } = [];
    public string? InputDirectory { get; set; }
    public string? OutputDirectory { get; set; }
    public string OutputMode { get; set; } = "";
    public int TotalFiles { get; set; }
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    public int SkippedCount { get; set; }
    public double ElapsedSeconds { get; set; }
    public List<ConversionFileRecord> Files { get; set; } = [];
}

/// <summary>The conversion history, a JSON list in the product's per-user folder.</summary>
public sealed class ConversionHistoryService
{
    /// <summary>
    /// The lock is static, so service objects within the process take turns when writing.
    /// </summary>
    private static readonly object Gate = new();
    private static string FilePath => Path.Combine(HeicProduct.DataFolder, "history.json");

    public void AddSession(ConversionSession session)
    {
        lock (Gate)
        {
            var sessions = GetSessions();
            sessions.Add(session);
            // Creates the folder on the first save and does nothing when it already exists.
            Directory.CreateDirectory(HeicProduct.DataFolder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(sessions));
        }
    }

    /// <summary>The saved sessions, oldest first; empty when none are saved or the file cannot be read.</summary>
    public List<ConversionSession> GetSessions()
    {
        try
        {
            // A JSON null deserializes to null, which also falls back to an empty list.
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<List<ConversionSession>>(File.ReadAllText(FilePath)) ?? [] : [];
        }
        catch
        {
            return [];
        }
    }
}
