namespace GalroVik.Preview.Services;

/// <summary>
/// Records what happens to a library (opened, indexed, a conversion batch, a saved search run) in
/// the saved-library registry and the history.
/// </summary>
internal static class LibraryLibrarySession
{
    public static void RememberConversionBatch(ConversionCompleteSummary summary)
    {
        if (string.IsNullOrWhiteSpace(summary.OutputFolder))
            return;

        var entry = LibrarySavedLibraryStore.Upsert(summary.OutputFolder, lastOpenedUtc: DateTimeOffset.UtcNow);
        LibraryHistoryStore.Append(
            LibraryHistoryEventType.ConversionBatchReceived,
            entry.FolderPath,
            entry.Id,
            fileCount: summary.TotalCount,
            successCount: summary.SuccessCount,
            failureCount: summary.FailureCount,
            skippedCount: summary.SkippedCount);
    }

    public static SavedLibraryEntry RememberOpenedLibrary(string libraryRoot, int cachedFileCount)
    {
        var entry = LibrarySavedLibraryStore.Upsert(libraryRoot, lastOpenedUtc: DateTimeOffset.UtcNow, fileCount: cachedFileCount);
        LibraryHistoryStore.Append(LibraryHistoryEventType.OpenedLibrary, entry.FolderPath, entry.Id, fileCount: cachedFileCount);
        return entry;
    }

    public static void RememberSavedSearchRun(string libraryRoot, string name, string? libraryId)
        => LibraryHistoryStore.Append(LibraryHistoryEventType.SavedSearchRun, libraryRoot, libraryId, displayMessage: name);

    public static void RememberIndexed(string libraryRoot, int indexedCount, string? libraryId)
    {
        var entry = LibrarySavedLibraryStore.Upsert(libraryRoot, lastIndexedUtc: DateTimeOffset.UtcNow, fileCount: indexedCount);
        LibraryHistoryStore.Append(LibraryHistoryEventType.Indexed, entry.FolderPath, libraryId ?? entry.Id, fileCount: indexedCount);
    }
}
