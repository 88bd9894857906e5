namespace GalroVik.Preview.Services;

/// <summary>A library root in <c>library-saved-libraries.json</c> (LibrarySavedLibraryStore).</summary>
internal sealed class SavedLibraryEntry
{
    /// <summary>
    /// A new id is 32 hex digits with no hyphens. A deserialized entry that has an Id overwrites
    /// this default.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string FolderPath { get; set; } = "";

    public string DisplayName { get; set; } = "";

    public DateTimeOffset LastOpenedUtc { get; set; }

    /// <summary>
    /// A null value means no index time or file count has been recorded for this library.
    /// </summary>
    public DateTimeOffset? LastIndexedUtc { get; set; }

    public int? FileCount { get; set; }

    public bool IsPinned { get; set; }
}

/// <summary>One event in <c>library-history.json</c> (LibraryHistoryStore).</summary>
internal sealed class LibraryHistoryEntry
{
    public LibraryHistoryEventType EventType { get; set; }

    public string FolderPath { get; set; } = "";

    public string? LibraryId { get; set; }

    public string? DisplayMessage { get; set; }

    public int? FileCount { get; set; }

    public int? SuccessCount { get; set; }

    public int? FailureCount { get; set; }

    public int? SkippedCount { get; set; }

    public DateTimeOffset TimestampUtc { get; set; }
}

/// <summary>A named search of one library (LibrarySavedSearchStore).</summary>
internal sealed class SavedSearchEntry
{
    /// <summary>
    /// A new id has the same form as SavedLibraryEntry.Id: 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = "";

    public string Query { get; set; } = "";

    public List<string> TagNames { get; set; } = new();

    public string? Extension { get; set; }

    public string? PathPrefix { get; set; }

    /// <summary>"And" or "Or" (LibraryFtsMatchMode).</summary>
    public string MatchMode { get; set; } = "And";

    public bool TitleOnly { get; set; }

    public DateTimeOffset? LastUsedUtc { get; set; }
}

/// <summary>The saved searches of one library root.</summary>
internal sealed class LibrarySavedSearchLibraryState
{
    public List<SavedSearchEntry> Searches { get; set; } = new();
}
