/*
 * Internal enums for raw view modes, library load phases and milestones, index open modes, tag
 * enrichment state and graph density, history events, FTS5 token join modes and tag occurrence
 * sources; they hold no logic.
 */
namespace GalroVik.Preview.Services;

internal enum RawFileViewMode
{
    Text,
    Hex,
}

internal enum LibraryLoadPhase { ScanningFolders, PreparingIndex, Indexing, KnowledgeMap, BuildingFileTree }

internal enum LibraryLoadMilestone { None, UsingCachedIndex, RebuildingIndex, CatchingUpIndex, BackfillingIndex, IndexingSearchIndex_Start, IndexingSearchIndex_EmbeddingProgress, IndexingSearchIndex_Ready }

internal enum LibraryIndexOpenMode { None, Cached, IncrementalCatchUp, FullRebuild }

internal enum LibraryTagEnrichmentState { None, InProgress, Completed, Failed }

/// <summary>
/// Sparse is an alias with Standard's value, so the two compare equal and cannot be told apart once
/// stored.
/// </summary>
internal enum LibraryTagGraphDensity { Standard, Sparse = Standard, Dense, Full }

internal enum LibraryHistoryEventType
{
    OpenedLibrary = 0,
    Indexed = 1,
    ConversionBatchReceived = 2,
    ExportedReviewPack = 3,
    SavedSearchRun = 4
}

/// <summary>SQLite FTS5 MATCH join mode for query tokens.</summary>
internal enum LibraryFtsMatchMode
{
    And,
    Or,
}

internal enum TagOccurrenceSource
{
    Deterministic,
    Llm,
    Frontmatter,
}
