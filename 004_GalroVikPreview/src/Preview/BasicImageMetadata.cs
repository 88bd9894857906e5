/*
 * Holds basic facts about one image file: its name, byte size, pixel dimensions, an optional date
 * taken, and a colour-profile label that defaults to a no-profile message.
 */
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using GalroVik.Preview.Localization;

namespace GalroVik.Preview.Preview;

public sealed class BasicImageMetadata
{
    public string FileName { get; set; } = "";
    public long FileSize { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string? DateTaken { get; set; }
    public string ColorProfileDisplay { get; set; } = "No embedded ICC profile";
}
