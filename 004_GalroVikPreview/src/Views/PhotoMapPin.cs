using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalroVik.Preview.Views;

/// <summary>One photo with GPS data, as consumed by the photo map.</summary>
/// <param name="Id">Photo identifier.</param>
/// <param name="Title">Display name.</param>
/// <param name="Lat">Decimal degrees, -90 to 90. North positive.</param>
/// <param name="Lon">Decimal degrees, -180 to 180. East positive.</param>
/// <param name="RelativePath">Relative path of the photo.</param>
/// <param name="PlaceName">Optional human label.</param>
/// <param name="ThumbRelativeUrl">Optional thumbnail path.</param>
internal sealed record PhotoMapPin(
    string Id,
    string Title,
    double Lat,
    double Lon,
    string RelativePath,
    string? PlaceName = null,
    string? ThumbRelativeUrl = null);
