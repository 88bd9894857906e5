/*
 * Maps GPS coordinates to a short place label without network access. A list of places is loaded
 * once, from a bundled JSON file or an embedded resource, and bucketed into one-degree
 * latitude/longitude cells. FindNearest checks the cells around a point and falls back to a scan
 * of every place when those cells are empty. The nearest place is returned only within a distance
 * limit, and its DisplayName supplies the label.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace GalroVik.Preview.Services;

/// <summary>One populated place for offline GPS → "City, State" / "City, Country" labels.</summary>
internal sealed class LibraryGazetteerEntry
{
    public required string Name { get; init; }

    /// <summary>Country code.</summary>
    public required string Country { get; init; }

    /// <summary>US state code, or null for non-US.</summary>
    public string? Admin { get; init; }

    public double Latitude { get; init; }

    public double Longitude { get; init; }

    /// <summary>
    /// A US place with a state gives 'Name, State' and any other place with a country gives 'Name,
    /// Country'; a US place without a state, or a place with an empty country, gives just the name.
    /// </summary>
    public string DisplayName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Admin) && string.Equals(Country, "US", StringComparison.OrdinalIgnoreCase))
            {
                return Name + ", " + Admin;
            }

            if (!string.IsNullOrWhiteSpace(Country) && !string.Equals(Country, "US", StringComparison.OrdinalIgnoreCase))
            {
                return Name + ", " + Country;
            }

            return Name;
        }
    }
}

/// <summary>
/// Offline nearest-city lookup for GPS coordinates; the gazetteer supplies display names only.
/// </summary>
internal sealed class LibraryGazetteer
{
    /// <summary>
    /// Radius in kilometres beyond which FindNearest returns no place.
    /// </summary>
    public const double DefaultMaxDistanceKm = 50;

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Lazy defers loading the default data until Default is first read and then reuses it; with
    /// its default thread-safety mode, concurrent first reads still load only once.
    /// </summary>
    private static readonly Lazy<LibraryGazetteer> Shared = new(LoadDefault);

    private readonly IReadOnlyList<LibraryGazetteerEntry> _entries;
    /// <summary>
    /// Maps each one-degree cell to the indexes, within _entries, of the places that fall inside
    /// it.
    /// </summary>
    private readonly Dictionary<(int LatCell, int LonCell), List<int>> _cells = new();

    /// <summary>
    /// The cell index is built once here while the list is kept by reference, so the list must not
    /// change afterwards or the cells would no longer match it.
    /// </summary>
    public LibraryGazetteer(IReadOnlyList<LibraryGazetteerEntry> entries)
    {
        _entries = entries;
        for (var i = 0; i < _entries.Count; i++)
        {
            var key = CellKey(_entries[i].Latitude, _entries[i].Longitude);
            if (!_cells.TryGetValue(key, out var list))
            {
                list = new List<int>();
                _cells[key] = list;
            }

            list.Add(i);
        }
    }

    public static LibraryGazetteer Default => Shared.Value;

    public int Count => _entries.Count;

    public LibraryGazetteerEntry? FindNearest(double latitude, double longitude, double maxDistanceKm = DefaultMaxDistanceKm)
    {
        LibraryGazetteerEntry? best = null;
        var bestKm = double.MaxValue;
        // For example, 47.6, -122.3 falls in cell (47, -123) because Math.Floor rounds negatives
        // down; the loops then read latitude cells 45..49 and longitude cells -125..-121.
        var centerCell = CellKey(latitude, longitude);

        for (var latOffset = -2; latOffset <= 2; latOffset++)
        {
            for (var lonOffset = -2; lonOffset <= 2; lonOffset++)
            {
                var key = (centerCell.LatCell + latOffset, centerCell.LonCell + lonOffset);
                if (!_cells.TryGetValue(key, out var indices))
                {
                    continue;
                }

                foreach (var index in indices)
                {
                    var entry = _entries[index];
                    // The strict less-than keeps the first of several equally distant places.
                    var km = LibraryPlaceGrid.DistanceKm(latitude, longitude, entry.Latitude, entry.Longitude);
                    if (km < bestKm)
                    {
                        bestKm = km;
                        best = entry;
                    }
                }
            }
        }

        // Every entry is scanned only when the 5 by 5 block holds no place at all; a block with
        // any place, however far away, skips this scan.
        if (best == null)
        {
            foreach (var entry in _entries)
            {
                var km = LibraryPlaceGrid.DistanceKm(latitude, longitude, entry.Latitude, entry.Longitude);
                if (km < bestKm)
                {
                    bestKm = km;
                    best = entry;
                }
            }
        }

        // The limit is applied last, so an empty gazetteer (bestKm still MaxValue) and a nearest
        // place beyond maxDistanceKm both give null.
        return bestKm <= maxDistanceKm ? best : null;
    }

    public string? ResolveDisplayName(double latitude, double longitude, double maxDistanceKm = DefaultMaxDistanceKm)
        => FindNearest(latitude, longitude, maxDistanceKm)?.DisplayName;

    /// <summary>
    /// Looks on disk next to the application first, then for an embedded resource whose name ends
    /// in cities-compact.json. If neither exists, it returns an empty gazetteer, so lookups give
    /// null instead of failing. Parse errors are not caught here.
    /// </summary>
    public static LibraryGazetteer LoadDefault()
    {
        var path = ResolveBundledPath();
        if (path != null && File.Exists(path))
        {
            return LoadFromJsonFile(path);
        }

        var assembly = Assembly.GetExecutingAssembly();
        var resource = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("cities-compact.json", StringComparison.OrdinalIgnoreCase));
        if (resource != null)
        {
            using var stream = assembly.GetManifestResourceStream(resource);
            if (stream != null)
            {
                return LoadFromStream(stream);
            }
        }

        return new LibraryGazetteer(Array.Empty<LibraryGazetteerEntry>());
    }

    public static LibraryGazetteer LoadFromJsonFile(string path)
    {
        using var stream = File.OpenRead(path);
        return LoadFromStream(stream);
    }

    public static LibraryGazetteer LoadFromJson(string json)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
        return LoadFromStream(stream);
    }

    private static LibraryGazetteer LoadFromStream(Stream stream)
    {
        // Property names match ignoring case; a JSON null gives no entries, while malformed JSON
        // throws to the caller.
        var rows = JsonSerializer.Deserialize<List<CompactCity>>(stream, JsonOptions) ?? new List<CompactCity>();
        var entries = new List<LibraryGazetteerEntry>(rows.Count);
        foreach (var row in rows)
        {
            // Rows without a name are skipped. A missing country becomes an empty string and a
            // blank state becomes null, which is what DisplayName tests for.
            if (string.IsNullOrWhiteSpace(row.N))
            {
                continue;
            }

            entries.Add(new LibraryGazetteerEntry
            {
                Name = row.N.Trim(),
                Country = (row.C ?? "").Trim(),
                Admin = string.IsNullOrWhiteSpace(row.A) ? null : row.A.Trim(),
                Latitude = row.Lat,
                Longitude = row.Lon
            });
        }

        return new LibraryGazetteer(entries);
    }

    private static string? ResolveBundledPath()
    {
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Assets", "Gazetteer", "cities-compact.json"),
            Path.Combine(AppContext.BaseDirectory, "cities-compact.json")
        };

        // The Assets/Gazetteer location wins over the base folder when both files exist.
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Uses Floor rather than a plain cast, so -0.5 lands in cell -1, not 0, and each cell spans
    /// exactly one degree.
    /// </summary>
    private static (int LatCell, int LonCell) CellKey(double lat, double lon)
        => ((int)Math.Floor(lat), (int)Math.Floor(lon));

    /// <summary>
    /// Row shape of the compact JSON; LoadFromStream maps N to Name, C to Country and A to Admin,
    /// and copies Lat and Lon unchanged.
    /// </summary>
    private sealed class CompactCity
    {
        public string? N { get; set; }
        public string? C { get; set; }
        public string? A { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
    }
}
