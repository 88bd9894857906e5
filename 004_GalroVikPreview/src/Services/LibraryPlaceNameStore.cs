using System.Globalization;

namespace GalroVik.Preview.Services;

/// <summary>Display names for the grid place tags of photos ("place:48.856,2.352").</summary>
internal sealed class LibraryPlaceNameStore
{
    /// <summary>The nearest city's name, or null for a missing or unreadable tag or no city near.</summary>
    public string? TryGetDisplayName(string? placeTag)
    {
        if (string.IsNullOrWhiteSpace(placeTag) || !placeTag.StartsWith("place:", StringComparison.OrdinalIgnoreCase))
            return null;

        var parts = placeTag["place:".Length..].Split(',');
        if (parts.Length != 2
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon))
        {
            return null;
        }

        return LibraryGazetteer.Default.ResolveDisplayName(lat, lon);
    }
}
