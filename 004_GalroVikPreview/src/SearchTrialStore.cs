using System.IO;
using System.Text.Json;
using GalroVik.Preview.Services;

namespace GalroVik.Preview;

/// <summary>
/// Searches spent from the library's search trial, in <c>library-search-trial.json</c> beside the
/// other library stores.
/// </summary>
internal static class SearchTrialStore
{
    private static readonly object Gate = new();

    /// <summary>Raised after the count changes.</summary>
    public static event Action? Changed;

    internal static string GetStorePath(string storageBaseName)
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(appData, storageBaseName, "library-search-trial.json");
    }

    public static int LoadUsed(string storageBaseName)
    {
        lock (Gate)
        {
            try
            {
                var path = GetStorePath(storageBaseName);
                if (!File.Exists(path))
                    return 0;

                return Math.Max(0, (JsonSerializer.Deserialize<SearchTrialState>(File.ReadAllText(path)) ?? throw new JsonException()).Used);
            }
            catch
            {
                // More than any limit allows, with room left to count on without overflowing.
                return int.MaxValue / 2;
            }
        }
    }

    /// <summary>Counts one search and returns the new number used.</summary>
    public static int Increment(string storageBaseName)
    {
        int used;
        lock (Gate)
        {
            used = LoadUsed(storageBaseName) + 1;
            var path = GetStorePath(storageBaseName);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(new SearchTrialState { Used = used }));
        }

        Changed?.Invoke();
        return used;
    }

    private sealed class SearchTrialState
    {
        public int Used { get; set; }
    }
}

/// <summary>When a library search under the trial runs, and whether it spends a search.</summary>
internal static class SearchTrialRules
{
    /// <summary>
    /// The same words, filters and modes give the same key, whatever the case or spacing.
    /// </summary>
    public static string NormalizeQueryKey(LibrarySearchQuery query)
    {
        static string Norm(string? s) =>
            string.Join(' ', (s ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

        return string.Join('\u001f',
            Norm(query.Text),
            query.MatchMode.ToString(),
            query.TitleOnly ? "title" : "all",
            Norm(query.Extension),
            Norm(query.RelativePathPrefix));
    }

    /// <summary>
    /// Repeating the last debited query runs free; any other query runs and spends one search while
    /// searches remain, and is blocked once <paramref name="used"/> reaches <paramref name="limit"/>.
    /// </summary>
    public static SearchTrialDecision Decide(int used, int limit, string? lastDebitedKey, string queryKey)
    {
        if (lastDebitedKey != null && string.Equals(lastDebitedKey, queryKey, StringComparison.Ordinal))
            return SearchTrialDecision.RunWithoutDebit;

        return used >= limit ? SearchTrialDecision.Block : SearchTrialDecision.RunAndDebit;
    }

    /// <summary>The trial is offered to a viewer who is not entitled when a positive limit is set.</summary>
    public static bool IsOffered(int limit, bool isEntitled) => limit > 0 && !isEntitled;
}
