/*
 * Reads image metadata through MetadataExtractor and turns it into coarse search tokens and a
 * colour-profile label for a library index. TryRead filters by extension and existence, then reads
 * every metadata directory once. From that list it derives a grid-rounded GPS place, a year-month
 * capture date, a camera label, pixel size, orientation and colour profile. These are packed into
 * a result record whose SearchText holds one token per line. BuildIndexContent puts that text
 * after a title to form indexable content, and ToDisplayText swaps the invariant no-profile
 * sentinel for a localized string only when it is shown.
 */
using System.IO;
using System.Text;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Jpeg;
using ExifDir = MetadataExtractor.Directory;
using ExifMeta = MetadataExtractor.ImageMetadataReader;

namespace GalroVik.Preview.Services;

/// <summary>
/// Stateless, so its members can be called in any order; each works only on a path, a directory
/// list or strings.
/// </summary>
internal static class LibraryImageMetadata
{
    /// <summary>
    /// Entries carry the leading dot and match case-insensitively, and IsImage normalizes its
    /// input, so "JPG" and ".jpg" both match.
    /// </summary>
    public static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jfif", ".png", ".gif", ".bmp", ".tif", ".tiff", ".webp",
        ".heic", ".heif", ".avif", ".ico"
    };

    // Trois décimales ≈ 100 m en latitude (≈ 70 m en longitude à ~50°N).
    public const double PlaceGridDegrees = 0.001;

    /// <summary>Message affiché quand aucun profil ICC n'est détecté.</summary>
    public const string NoEmbeddedIccProfile = "No embedded ICC profile";

    /// <summary>
    /// Read next to TagTagDesc in ReadIccProfileDescription and used only when the standard
    /// description is missing or fails cleaning.
    /// </summary>
    private const int IccTagDscm = 0x6473636D;

    /// <summary>
    /// A blank extension normalizes to an empty string, which is not in the set, so files without
    /// an extension are never treated as images.
    /// </summary>
    public static bool IsImage(string extension)
        => ImageExtensions.Contains(NormalizeExtension(extension));

    /// <summary>
    /// Returns null for non-image or missing paths, unreadable metadata, any exception during
    /// extraction, or when nothing useful was found. Otherwise each value it could derive is
    /// filled, and the rest stay null or 0.
    /// </summary>
    public static LibraryImageMetadataResult? TryRead(string absolutePath)
    {
        if (!IsImage(Path.GetExtension(absolutePath)) || !File.Exists(absolutePath))
        {
            return null;
        }

        try
        {
            IReadOnlyList<ExifDir> directories;
            try
            {
                // Read once; every later lookup filters this list by directory type and takes the
                // first match.
                directories = ExifMeta.ReadMetadata(absolutePath);
            }
            catch
            {
                return null;
            }

            string? place = null;
            string? taken = null;
            string? camera = null;
            int width = 0;
            int height = 0;
            string? orientation = null;
            double? latitude = null;
            double? longitude = null;

            var gps = directories.OfType<GpsDirectory>().FirstOrDefault()?.GetGeoLocation();
            // A fix at exactly 0,0 counts as absent. Exact coordinates go into Latitude and
            // Longitude, while the tag uses grid-rounded values so that nearby photos share one
            // token.
            if (gps is not null && !gps.IsZero)
            {
                latitude = gps.Latitude;
                longitude = gps.Longitude;
                // Example: 48.85837 is 48858.37 grid cells, which rounds to 48858 and back to
                // 48.858. With a longitude of -122.41942 the tag reads place:48.858,-122.419.
                // Invariant formatting keeps the dot as the decimal separator.
                var lat = RoundGrid(gps.Latitude);
                var lon = RoundGrid(gps.Longitude);
                place = FormattableString.Invariant(
                    $"place:{lat:0.000},{lon:0.000}");
            }

            var subIfd = directories.OfType<ExifSubIfdDirectory>().FirstOrDefault();
            var ifd0 = directories.OfType<ExifIfd0Directory>().FirstOrDefault();
            if (TryGetDateTaken(subIfd, ifd0, out var takenAt))
            {
                // Only year and month are kept, so every photo taken in the same month shares one
                // tag.
                taken = $"taken:{takenAt:yyyy-MM}";
            }

            // CleanToken caps each part at 80 characters, so an over-long make or model becomes
            // null and drops out of the label.
            var makeRaw = CleanToken(ifd0?.GetDescription(ExifDirectoryBase.TagMake));
            var modelRaw = CleanToken(ifd0?.GetDescription(ExifDirectoryBase.TagModel));
            var cameraLabel = CombineCamera(makeRaw, modelRaw);
            if (!string.IsNullOrWhiteSpace(cameraLabel))
            {
                camera = $"camera:{cameraLabel}";
            }

            // Fallback chain: the Exif sub-IFD pixel size, then the IFD0 image size, then the JPEG
            // frame header, and finally 0, meaning unknown.
            width = ReadInt(subIfd, ExifDirectoryBase.TagExifImageWidth)
                    ?? ReadInt(ifd0, ExifIfd0Directory.TagImageWidth)
                    ?? ReadJpegDimension(directories, isWidth: true) ?? 0;
            height = ReadInt(subIfd, ExifDirectoryBase.TagExifImageHeight)
                     ?? ReadInt(ifd0, ExifIfd0Directory.TagImageHeight)
                     ?? ReadJpegDimension(directories, isWidth: false) ?? 0;

            orientation = CleanToken(ifd0?.GetDescription(ExifIfd0Directory.TagOrientation));

            var iccDescription = ReadIccProfileDescription(directories);
            var exifColorSpace = ReadExifColorSpace(subIfd, ifd0);
            var colorProfileDisplay = FormatColorProfileDisplay(iccDescription, exifColorSpace);

            // Tags hold only place, taken and camera, in that order; dimensions, orientation and
            // ICC go only into the search text.
            var tags = new List<string>(3);
            if (place is not null)
            {
                tags.Add(place);
            }

            if (taken is not null)
            {
                tags.Add(taken);
            }

            if (camera is not null)
            {
                tags.Add(camera);
            }

            var searchText = new StringBuilder();
            if (place is not null)
            {
                searchText.AppendLine(place);
            }

            if (taken is not null)
            {
                searchText.AppendLine(taken);
            }

            if (camera is not null)
            {
                searchText.AppendLine(camera);
            }

            if (width > 0 && height > 0)
            {
                searchText.AppendLine(FormattableString.Invariant($"dimensions:{width}x{height}"));
            }

            if (!string.IsNullOrWhiteSpace(orientation))
            {
                searchText.AppendLine($"orientation:{orientation}");
            }

            if (!string.IsNullOrWhiteSpace(iccDescription))
            {
                searchText.AppendLine($"icc:{iccDescription}");
            }

            var result = searchText.ToString().Trim();
            // A file whose only metadata is a useful EXIF colour space still yields a result,
            // because its display label differs from the sentinel. An ICC description already
            // makes the search text non-empty.
            if (tags.Count == 0 && string.IsNullOrWhiteSpace(result) &&
                string.Equals(colorProfileDisplay, NoEmbeddedIccProfile, StringComparison.Ordinal))
            {
                return null;
            }

            return new LibraryImageMetadataResult(
                tags,
                result,
                place,
                taken,
                camera,
                width,
                height,
                Latitude: latitude,
                Longitude: longitude,
                IccProfileDescription: iccDescription,
                ExifColorSpace: exifColorSpace,
                ColorProfileDisplay: colorProfileDisplay);
        }
        catch
        {
            // Any failure after the read, including in the helpers, yields null rather than a
            // partial result.
            return null;
        }
    }

    /// <summary>Lecture légère du profil couleur.</summary>
    public static string ReadColorProfileDisplay(string absolutePath)
    {
        // Unlike TryRead, every failure path here returns the sentinel instead of null, so the
        // caller gets a label in all cases.
        try
        {
            if (!File.Exists(absolutePath) || !IsImage(Path.GetExtension(absolutePath)))
            {
                return NoEmbeddedIccProfile;
            }

            IReadOnlyList<ExifDir> directories;
            try
            {
                directories = ExifMeta.ReadMetadata(absolutePath);
            }
            catch
            {
                return NoEmbeddedIccProfile;
            }

            var subIfd = directories.OfType<ExifSubIfdDirectory>().FirstOrDefault();
            var ifd0 = directories.OfType<ExifIfd0Directory>().FirstOrDefault();
            var icc = ReadIccProfileDescription(directories);
            var exif = ReadExifColorSpace(subIfd, ifd0);
            return FormatColorProfileDisplay(icc, exif);
        }
        catch
        {
            return NoEmbeddedIccProfile;
        }
    }

    /// <summary>Texte à afficher pour le profil couleur, sinon message localisé par défaut.</summary>
    public static string ToDisplayText(string? colorProfileDisplay)
    {
        // Blank input and the invariant sentinel both map to the localized message. The sentinel
        // can therefore be stored and compared ordinally while users see translated text.
        if (!string.IsNullOrWhiteSpace(colorProfileDisplay) &&
            !string.Equals(colorProfileDisplay, NoEmbeddedIccProfile, StringComparison.Ordinal))
        {
            return colorProfileDisplay;
        }

        return GalroVik.Preview.Localization.LibraryStrings.Common_NoEmbeddedIccProfile;
    }

    /// <summary>
    /// ICC d'abord ; sinon EXIF utile ; si « Uncalibrated », inconnu ou absent → message par défaut.
    /// </summary>
    public static string FormatColorProfileDisplay(string? iccDescription, string? exifColorSpace)
    {
        // ICC wins even when EXIF also names a space. Example: with ICC null, EXIF "Adobe RGB"
        // gives "EXIF: Adobe RGB", while EXIF "Uncalibrated" gives the sentinel.
        if (!string.IsNullOrWhiteSpace(iccDescription))
        {
            return iccDescription.Trim();
        }

        if (IsUsefulExifColorSpace(exifColorSpace))
        {
            return $"EXIF: {exifColorSpace!.Trim()}";
        }

        return NoEmbeddedIccProfile;
    }

    internal static string? ReadIccProfileDescription(IReadOnlyList<ExifDir> directories)
    {
        // Scans every ICC directory and returns the first one whose standard description, or
        // failing that its IccTagDscm value, survives cleaning.
        foreach (var dir in directories.OfType<MetadataExtractor.Formats.Icc.IccDirectory>())
        {
            var desc = dir.GetDescription(MetadataExtractor.Formats.Icc.IccDirectory.TagTagDesc);
            var localizedDesc = dir.GetDescription(IccTagDscm);
            var clean = CleanProfileToken(desc) ?? CleanProfileToken(localizedDesc);
            if (clean is not null)
            {
                return clean;
            }
        }

        return null;
    }

    internal static string? ReadExifColorSpace(ExifSubIfdDirectory? subIfd, ExifIfd0Directory? ifd0)
    {
        // The sub-IFD value is preferred; IFD0 is read only when the sub-IFD value is missing or
        // cleans to null.
        var value = CleanProfileToken(subIfd?.GetDescription(ExifDirectoryBase.TagColorSpace));
        value ??= CleanProfileToken(ifd0?.GetDescription(ExifDirectoryBase.TagColorSpace));
        return value;
    }

    private static bool IsUsefulExifColorSpace(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // These are substring matches ignoring case, so any description containing either word is
        // rejected.
        if (value.Contains("Uncalibrated", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (value.Contains("Unknown", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    private static string? CleanProfileToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var t = value.Trim().Trim('\0');
        var sb = new StringBuilder(t.Length);
        var lastSpace = false;
        // Control characters, tab and newline among them, are dropped before the whitespace check,
        // so they vanish rather than become spaces: "sRGB\tIEC" becomes "sRGBIEC". Remaining
        // whitespace runs collapse to one space.
        foreach (var ch in t)
        {
            if (char.IsControl(ch))
            {
                continue;
            }

            if (char.IsWhiteSpace(ch))
            {
                if (!lastSpace)
                {
                    sb.Append(' ');
                    lastSpace = true;
                }

                continue;
            }

            lastSpace = false;
            sb.Append(ch);
        }

        var result = sb.ToString().Trim();
        // Descriptions longer than 160 characters after cleaning are discarded entirely, not
        // truncated.
        return result.Length is > 0 and <= 160 ? result : null;
    }

    public static string BuildIndexContent(
        string title,
        LibraryImageMetadataResult? meta)
    {
        // Without search text the content is just the title; otherwise the metadata lines follow
        // it after a newline.
        if (meta is null || string.IsNullOrWhiteSpace(meta.SearchText))
        {
            return title;
        }

        return title + "\n" + meta.SearchText;
    }

    private static double RoundGrid(double degrees)
        => Math.Round(degrees / PlaceGridDegrees, MidpointRounding.AwayFromZero) * PlaceGridDegrees;

    private static bool TryGetDateTaken(
        ExifSubIfdDirectory? subIfd,
        ExifIfd0Directory? ifd0,
        out DateTime taken)
    {
        // Priority: DateTimeOriginal, then DateTimeDigitized from the sub-IFD, then the IFD0
        // DateTime.
        taken = default;
        if (subIfd is not null &&
            subIfd.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out taken))
        {
            return true;
        }

        if (subIfd is not null &&
            subIfd.TryGetDateTime(ExifDirectoryBase.TagDateTimeDigitized, out taken))
        {
            return true;
        }

        if (ifd0 is not null &&
            ifd0.TryGetDateTime(ExifIfd0Directory.TagDateTime, out taken))
        {
            return true;
        }

        return false;
    }

    private static int? ReadInt(ExifDirectoryBase? dir, int tag)
    {
        // ContainsTag skips absent tags; the try still covers stored values that cannot be read as
        // Int32.
        if (dir is null || !dir.ContainsTag(tag))
        {
            return null;
        }

        try
        {
            return dir.GetInt32(tag);
        }
        catch
        {
            return null;
        }
    }

    private static int? ReadJpegDimension(
        IReadOnlyList<ExifDir> directories,
        bool isWidth)
    {
        // Only the first JPEG directory is used; files without one return null here.
        var jpeg = directories.OfType<JpegDirectory>().FirstOrDefault();
        if (jpeg is null)
        {
            return null;
        }

        try
        {
            return isWidth ? jpeg.GetImageWidth() : jpeg.GetImageHeight();
        }
        catch
        {
            return null;
        }
    }

    private static string? CleanToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Same cleaning as CleanProfileToken but capped at 80 characters; it is applied to make,
        // model and orientation.
        var t = value.Trim().Trim('\0');
        var sb = new StringBuilder(t.Length);
        var lastSpace = false;
        foreach (var ch in t)
        {
            if (char.IsControl(ch))
            {
                continue;
            }

            if (char.IsWhiteSpace(ch))
            {
                if (!lastSpace)
                {
                    sb.Append(' ');
                    lastSpace = true;
                }

                continue;
            }

            lastSpace = false;
            sb.Append(ch);
        }

        var result = sb.ToString().Trim();
        return result.Length is > 0 and <= 80 ? result : null;
    }

    private static string? CombineCamera(string? make, string? model)
    {
        if (string.IsNullOrWhiteSpace(make) && string.IsNullOrWhiteSpace(model))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(make))
        {
            return model;
        }

        if (string.IsNullOrWhiteSpace(model))
        {
            return make;
        }

        // Avoids a doubled brand: make "Canon" with model "Canon EOS R5" gives "Canon EOS R5". The
        // whole make must be the prefix, so "NIKON CORPORATION" with "NIKON D750" gives "NIKON
        // CORPORATION NIKON D750".
        if (model.StartsWith(make, StringComparison.OrdinalIgnoreCase))
        {
            return model;
        }

        return $"{make} {model}";
    }

    private static string NormalizeExtension(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
        {
            return "";
        }

        // Adds a dot when missing so bare extensions such as "png" match the set.
        return extension.StartsWith('.') ? extension : "." + extension;
    }
}

/// <summary>
/// Width and Height are 0 when unknown. The three tag properties hold full prefixed tokens such as
/// "camera:...", and ColorProfileDisplay defaults to the invariant sentinel.
/// </summary>
internal sealed record LibraryImageMetadataResult(
    IReadOnlyList<string> Tags,
    string? SearchText,
    string? PlaceTag,
    string? TakenTag,
    string? CameraTag,
    int Width,
    int Height,
    double? Latitude = null,
    double? Longitude = null,
    /// <summary>ICC « Profile Description » (ex. sRGB IEC61966-2.1), souvent null.</summary>
    string? IccProfileDescription = null,
    /// <summary>EXIF ColorSpace (Adobe RGB, …), souvent null si absent ou non calibré.</summary>
    string? ExifColorSpace = null,
    /// <summary>Texte affiché : ICC, sinon EXIF utile, sinon message par défaut.</summary>
    string? ColorProfileDisplay = LibraryImageMetadata.NoEmbeddedIccProfile);

/// <summary>État de l'index de la bibliothèque.</summary>
public sealed class LibraryIndexHealthInfo
{
    public string? FolderPath { get; init; }
    public int DocumentCount { get; init; }
    public int IndexedCount { get; init; }
    public DateTimeOffset? LastSyncedUtc { get; init; }
    public int LastPrunedCount { get; init; }
    public int LastBackfilledCount { get; init; }

    /// <summary>
    /// Checks the file system on every read, so it turns false if the folder is removed after this
    /// object was built.
    /// </summary>
    public bool HasFolder => !string.IsNullOrWhiteSpace(FolderPath) && System.IO.Directory.Exists(FolderPath);
}

/// <summary>
/// Describes one library file for indexing; SizeBytes is 0 when it is not supplied.
/// </summary>
internal sealed record LibraryIndexDocument(
    string RelativePath,
    string AbsolutePath,
    string Title,
    string Extension,
    DateTimeOffset LastWriteUtc,
    long SizeBytes = 0);
