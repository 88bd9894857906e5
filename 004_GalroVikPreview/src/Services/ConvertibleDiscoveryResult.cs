using System.Collections.Generic;

namespace GalroVik.Preview.Services;

/// <summary>
/// Result of a pre-scan of a source folder: how many recognised source files there are,
/// how many of them are readable/convertible, and a per-extension breakdown.
/// </summary>
public sealed class ConvertibleDiscoveryResult
{
    /// <summary>Count of recognised source files seen.</summary>
    public int FilesSeen { get; set; }

    /// <summary>Count of seen files that are NOT readable/convertible.</summary>
    public int Unreadable { get; set; }

    /// <summary>Count of seen files that are readable/convertible.</summary>
    public int Convertible { get; set; }

    /// <summary>Per-extension (or category) counts.</summary>
    public List<ConvertibleFileCount> Breakdown { get; set; } = new();
}
