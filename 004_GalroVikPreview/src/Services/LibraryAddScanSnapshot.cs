/*
 * Holds one fixed set of scan counts and per-category tallies for the UI to read while a scan is
 * still running. Values are set only at construction.
 */
using System.Collections.Generic;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Services;

/// <summary>Read-only snapshot for UI threads while the worker is still scanning.</summary>
internal sealed class LibraryAddScanSnapshot
{
    public bool Listing { get; init; }
    public int FilesFound { get; init; }
    public int Folders { get; init; }
    public int Identified { get; init; }
    public int Searchable { get; init; }
    public int OldFormats { get; init; }
    public int Other { get; init; }
    public long TotalBytes { get; init; }
    public int Photos { get; init; }
    public string? CurrentPath { get; init; }
    /// <summary>
    /// Each tally dictionary defaults to an empty instance, so readers need no null check unless an
    /// initializer sets one to null.
    /// </summary>
    public Dictionary<string, int> SearchableFormats { get; init; } = new();
    public Dictionary<string, int> OldFormatCounts { get; init; } = new();
    public Dictionary<LibraryFileKind, long> KindBytes { get; init; } = new();
    public Dictionary<int, int> FilesByMonth { get; init; } = new();
    public Dictionary<string, int> ConversionTargets { get; init; } = new();
}
