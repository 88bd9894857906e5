namespace GalroVik.Preview.Services;

/// <summary>Distances between GPS points and the tags that name a photo's place.</summary>
internal static class LibraryPlaceGrid
{
    private const double EarthRadiusKm = 6371.0088;

    /// <summary>Great-circle (haversine) distance in kilometres.</summary>
    public static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
    {
        static double Rad(double degrees) => degrees * Math.PI / 180d;
        var dLat = Rad(lat2 - lat1);
        var dLon = Rad(lon2 - lon1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * EarthRadiusKm * Math.Asin(Math.Min(1d, Math.Sqrt(a)));
    }

    /// <summary>"Lyon, FR" becomes the tag "place-name:Lyon, FR", the line the index reads back.</summary>
    public static string FormatPlaceNameTag(string placeName) => "place-name:" + placeName.Trim();
}
