using System;

namespace GalroVik.Preview;

/// <summary>A recently opened library folder as exposed to the host.</summary>
public sealed record RecentLibraryFolder(
    string DisplayName,
    string FolderPath,
    DateTimeOffset LastOpenedUtc,
    int? FileCount,
    bool IsPinned);
