/*
 * Classifies input files for conversion by combining a case-insensitive extension table with
 * content sniffers and special cases, answering four related questions per path: output family,
 * conversion engine, staging extension and a display label. Each answer comes from an ordered
 * chain of checks in which content-based detections (images, PCL, WordPerfect, Ami Draw, media)
 * run before the extension table, so file content can override a misleading extension.
 * Extensionless or unmapped paths fall through to further sniffers and, for family, to raw header
 * and OLE stream-name probes. The family and engine answers then drive the default target format,
 * target compatibility checks and job counting.
 */
using System.IO;
using global::JalmeTra.Core.Conversion.Wpd;
using JalmeTra.Core.Conversion.Sam;
using JalmeTra.Core.Conversion.WordStar;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Maps known filename extensions to a conversion family and engine.
/// </summary>
public static class FormatRegistry
{
    /// <summary>
    /// Built once during type initialization; every extension lookup below goes through this table,
    /// so a duplicate extension keeps only the entry from the last AddRange call in BuildMap.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, FormatEntry> Map = BuildMap();

    /// <summary>
    /// Depends on Map being initialized first, which holds because static field initializers run in
    /// textual order; moving this line above Map would make Map null here.
    /// </summary>
    public static IReadOnlyList<string> AllExtensions { get; } = Map.Keys.OrderBy(static k => k).ToArray();

    private static readonly byte[] OleCompoundHeader =
    {
        0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1
    };

    private static Dictionary<string, FormatEntry> BuildMap()
    {
        // OrdinalIgnoreCase lets ".DOC" and ".doc" hit the same entry, because Path.GetExtension
        // keeps the caller's casing.
        var map = new Dictionary<string, FormatEntry>(StringComparer.OrdinalIgnoreCase);
        void AddRange(IEnumerable<string> exts, OutputFamily family, ConversionEngine engine)
        {
            foreach (var ext in exts)
            {
                // Indexer assignment rather than Add, so an extension repeated in a later list
                // overwrites the earlier entry instead of throwing.
                map[ext] = new FormatEntry(family, engine);
            }
        }

        AddRange(new[]
        {
            ".wpd", ".doc", ".docx", ".rtf", ".odt", ".txt", ".wps", ".wpt", ".sdw", ".lwp", ".hwp", ".602", ".cwk",
            ".dot", ".fodt", ".abw", ".pages", ".epub",
        }, OutputFamily.Document, ConversionEngine.LibreOffice);

        AddRange(new[] { ".sam", ".sm" }, OutputFamily.Document, ConversionEngine.AmiPro);

        // The extension list comes from WordStarParser, so the WordStar entries change with that
        // list rather than here.
        AddRange(WordStarParser.Extensions, OutputFamily.Document, ConversionEngine.WordStar);

        AddRange(new[] { ".xps", ".oxps", }, OutputFamily.Document, ConversionEngine.WindowsXps);

        AddRange(new[] { ".tex", ".ltx", ".latex", ".dvi", }, OutputFamily.Document, ConversionEngine.Latex);

        AddRange(new[]
        {
            ".pcl", ".prn", ".pxl", ".px3", ".hp", ".hp2", ".hp3", ".hpp",
        }, OutputFamily.Document, ConversionEngine.Pcl);

        AddRange(new[]
        {
            ".123", ".wk1", ".wk2", ".wk3", ".wk4", ".wkb", ".wks", ".wku", ".wb", ".wb1", ".wb2", ".wb3", ".qpw", ".wq1", ".wq2",
            ".xls", ".xlsx", ".xlsm", ".ods", ".csv", ".dif", ".slk", ".dbf", ".et", ".fods", ".numbers",
            ".sdc", ".stc", ".sxc",
        }, OutputFamily.Spreadsheet, ConversionEngine.LibreOffice);

        AddRange(new[] { ".ppt", ".pptx", ".odp", ".pps", ".ppsx", ".sxi", ".fodp", ".key", ".shw" }, OutputFamily.Presentation, ConversionEngine.LibreOffice);

        AddRange(new[]
        {
            ".heic", ".heif", ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".psd", ".tga", ".ico",
            ".avif", ".jp2", ".jfif", ".pbm", ".pgm", ".ppm", ".svg", ".svgz",
        }, OutputFamily.Image, ConversionEngine.ImageMagick);

        // Camera raw extensions come from CameraRawFormats and map to the same family and engine
        // as ordinary images.
        AddRange(CameraRawFormats.Extensions, OutputFamily.Image, ConversionEngine.ImageMagick);

        AddRange(new[]
        {
            ".mp4", ".mov", ".m4v", ".avi", ".mkv", ".wmv", ".flv", ".webm", ".mpeg", ".mpg", ".m2ts", ".ts", ".3gp",
        }, OutputFamily.Video, ConversionEngine.Ffmpeg);

        AddRange(new[]
        {
            ".mp3", ".m4a", ".aac", ".wav", ".flac", ".ogg", ".opus", ".wma", ".aiff", ".aif", ".ac3", ".amr", ".mka",
        }, OutputFamily.Audio, ConversionEngine.Ffmpeg);

        AddRange(new[]
        {
            ".wpg", ".wgp", ".vsd", ".vsdx", ".vdx", ".vsdm", ".vstx", ".vss", ".vst", ".cdr", ".cmx", ".pub", ".dxf", ".eps", ".emf",
            ".wmf", ".emz", ".wmz", ".cgm", ".p65", ".pm", ".pm6", ".evtarel", ".qxd", ".qxt", ".zmf", ".fh", ".fh1", ".fh2", ".fh3",
            ".fh4", ".fh5", ".fh6", ".fh7", ".fh8", ".fh9", ".fh10", ".fh11", ".sda", ".sxd",
        }, OutputFamily.Drawing, ConversionEngine.LibreOffice);

        AddRange(new[] { ".str", }, OutputFamily.Database, ConversionEngine.DataPerfect);
        AddRange(new[] { ".nb", }, OutputFamily.Database, ConversionEngine.WordPerfectNotebook);

        return map;
    }

    /// <summary>
    /// Accepts iWork document names first, then any path whose extension is in Map; a path without
    /// an extension is never known unless IWorkFormats accepts it.
    /// </summary>
    public static bool IsKnownExtension(string path)
    {
        if (IWorkFormats.IsIWorkDocumentName(path))
        {
            return true;
        }

        var ext = Path.GetExtension(path);
        return !string.IsNullOrEmpty(ext) && Map.ContainsKey(ext);
    }

    /// <summary>
    /// Checks run in priority order and the first match wins, so content sniffing for images and
    /// PCL overrides the extension table; for example a ".doc" file that ImageFormatSniffer
    /// recognizes is reported as Image.
    /// </summary>
    public static OutputFamily GetFamily(string path)
    {
        if (CompanionInputFiles.IsCompanionOnly(path))
        {
            return OutputFamily.Document;
        }

        if (IWorkFormats.TryGetFamily(path, out var iworkFamily))
        {
            return iworkFamily;
        }

        if (LatexDocumentConverter.IsTexProjectArchive(path) || LatexDocumentConverter.IsTexProjectDirectory(path))
        {
            return OutputFamily.Document;
        }

        if (ImageFormatSniffer.TrySniff(path, out _))
        {
            return OutputFamily.Image;
        }

        if (PclDocumentConverter.SniffIsPcl(path))
        {
            return OutputFamily.Document;
        }

        var ext = Path.GetExtension(path);

        // ".ts" and ".m2ts" are mapped to Video in Map, but here a TeXmacs document or an
        // unsniffable file is treated as Document instead. Only a sniffed Audio kind yields Audio;
        // every other sniffed kind yields Video.
        if (ext.Equals(".ts", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".m2ts", StringComparison.OrdinalIgnoreCase))
        {
            if (LegacyContentSignatures.IsTexmacsDocument(path))
            {
                return OutputFamily.Document;
            }

            if (MediaFormatSniffer.TrySniff(path, out var tsMedia))
            {
                return tsMedia is SniffedMediaKind.VideoOrTransportStream
                    ? OutputFamily.Video
                    : tsMedia is SniffedMediaKind.Audio
                        ? OutputFamily.Audio
                        : OutputFamily.Video;
            }

            return OutputFamily.Document;
        }

        // WordPerfect content under a foreign extension, e.g. "budget.xls", is reported as
        // Document before the table would call it Spreadsheet.
        if (WpdParser.SniffIsWpd(path) && IsMislabeledWpdExtension(ext))
        {
            return OutputFamily.Document;
        }

        // Runs before the table so a standalone Ami Draw file under ".sdw", which Map lists as a
        // LibreOffice document, is reported as Drawing.
        if (AmiDrawSdwRasterizer.IsStandaloneAmiDraw(path))
        {
            return OutputFamily.Drawing;
        }

        if (!string.IsNullOrEmpty(ext) && Map.TryGetValue(ext, out var entry))
        {
            return entry.Family;
        }

        // Everything from here on is reached only for empty or unmapped extensions.
        if (MediaFormatSniffer.TrySniff(path, out var media))
        {
            return media is SniffedMediaKind.VideoOrTransportStream
                ? OutputFamily.Video
                : media is SniffedMediaKind.Audio
                    ? OutputFamily.Audio
                    : OutputFamily.Video;
        }

        if (SamnaWordConverter.SniffIsSamnaWord(path))
        {
            return OutputFamily.Document;
        }

        if (SamParser.SniffIsSam(path))
        {
            return OutputFamily.Document;
        }

        if (WpdParser.SniffIsWpd(path))
        {
            return OutputFamily.Document;
        }

        if (WordStarFormatConverter.IsWordStarInput(path))
        {
            return OutputFamily.Document;
        }

        // Last resort reads raw header bytes; when nothing matches, or the file cannot be read,
        // the answer is Document.
        return SniffFamily(path) ?? OutputFamily.Document;
    }

    /// <summary>
    /// True when the extension is empty or is not one of the WordPerfect-family extensions (.wpd,
    /// .wpg, .wgp, .shw, and the WordPerfect Notebook's .nb, which carries the same WPC header).
    /// For example "report.doc" with WordPerfect content counts as mislabeled, while "chart.wpg"
    /// does not.
    /// </summary>
    private static bool IsMislabeledWpdExtension(string ext) =>
        string.IsNullOrEmpty(ext) ||
        (!ext.Equals(".wpd", StringComparison.OrdinalIgnoreCase) &&
         !ext.Equals(".wpg", StringComparison.OrdinalIgnoreCase) &&
         !ext.Equals(".wgp", StringComparison.OrdinalIgnoreCase) &&
         !ext.Equals(".shw", StringComparison.OrdinalIgnoreCase) &&
         !ext.Equals(".nb", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Reads at most eight bytes; both checks compare against the count actually read, so short
    /// files simply fall through to null.
    /// </summary>
    private static OutputFamily? SniffFamily(string path)
    {
        try
        {
            Span<byte> head = stackalloc byte[8];
            using (var fs = File.OpenRead(path))
            {
                var read = fs.Read(head);
                // At least six bytes read with the first four equal to 00 00 02 00 is classed as
                // Spreadsheet.
                if (read >= 6 && head[0] == 0 && head[1] == 0 && head[2] == 2 && head[3] == 0)
                {
                    return OutputFamily.Spreadsheet;
                }

                // A match with the eight-byte OleCompoundHeader hands off to SniffOleFamily, which
                // reopens the file to search its stream names.
                if (read >= OleCompoundHeader.Length && head[..OleCompoundHeader.Length].SequenceEqual(OleCompoundHeader))
                {
                    return SniffOleFamily(path);
                }
            }
        }
        catch
        {
        }

        return null;
    }

    private static OutputFamily? SniffOleFamily(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            // Caps the scan at 256 * 1024 = 262144 bytes; an empty file returns null before any
            // buffer is allocated.
            var len = (int)Math.Min(fs.Length, 256 * 1024);
            if (len == 0)
            {
                return null;
            }

            var buffer = new byte[len];
            fs.Read(buffer, 0, len);
            // Latin1 maps each byte to exactly one char, so ASCII names stored in the compound
            // file are found by ordinal Contains regardless of surrounding binary data.
            var chunk = System.Text.Encoding.Latin1.GetString(buffer);

            // Order decides ties: a file containing both "WordDocument" and "Workbook" is classed
            // as Document, since Word is tested before PowerPoint and the spreadsheet markers.
            if (chunk.Contains("WordDocument", StringComparison.Ordinal))
            {
                return OutputFamily.Document;
            }

            if (chunk.Contains("PowerPoint Document", StringComparison.Ordinal))
            {
                return OutputFamily.Presentation;
            }

            if (chunk.Contains("Workbook", StringComparison.Ordinal) ||
                chunk.Contains("Excel.Sheet", StringComparison.Ordinal) ||
                chunk.Contains("Microsoft Excel", StringComparison.Ordinal) ||
                chunk.Contains("Biff5", StringComparison.Ordinal) ||
                chunk.Contains("Biff8", StringComparison.Ordinal) ||
                chunk.Contains("Quattro Pro", StringComparison.Ordinal) ||
                chunk.Contains("QPW Data", StringComparison.Ordinal))
            {
                return OutputFamily.Spreadsheet;
            }
        }
        catch
        {
        }

        return null;
    }

    public static string GetStagingExtension(string path)
    {
        if (IWorkFormats.TryGetPrimaryExtension(path, out var iworkExt))
        {
            return iworkExt;
        }

        if (CameraRawFormats.IsCameraRawExtension(path))
        {
            return CameraRawFormats.GetStagingExtension(path);
        }

        if (ImageFormatSniffer.TrySniff(path, out var image))
        {
            return ImageFormatSniffer.ToStagingExtension(image);
        }

        // Keeps a recognized PCL extension such as ".prn", but PCL content under another name,
        // e.g. "job.bin", or with no extension is staged as ".pcl".
        if (PclDocumentConverter.SniffIsPcl(path))
        {
            var legacyExt = Path.GetExtension(path);
            return string.IsNullOrEmpty(legacyExt) || !PclDocumentConverter.HasPclExtension(path) ? ".pcl" : legacyExt;
        }

        var ext = Path.GetExtension(path);

        // Mislabeled WordPerfect content is staged as ".wpd" so later steps see its real format.
        if (WpdParser.SniffIsWpd(path) && IsMislabeledWpdExtension(ext))
        {
            return ".wpd";
        }

        if (!string.IsNullOrEmpty(ext) && Map.ContainsKey(ext))
        {
            return ext;
        }

        // Any remaining non-empty extension is kept as is, even one absent from Map.
        if (!string.IsNullOrEmpty(ext))
        {
            return ext;
        }

        // From here the path has no extension, so the extension is derived from content sniffers
        // in turn.
        if (MediaFormatSniffer.TrySniff(path, out var media))
        {
            return MediaFormatSniffer.ToStagingExtension(media);
        }

        if (SamnaWordConverter.SniffIsSamnaWord(path))
        {
            return ".sam";
        }

        if (SamParser.SniffIsSam(path))
        {
            return ".sam";
        }

        if (WordStarFormatConverter.SniffIsWordStar(path))
        {
            return ".ws";
        }

        if (XpsDocumentConverter.HasXpsExtension(path))
        {
            return ext;
        }

        if (XpsDocumentConverter.SniffIsXps(path))
        {
            return ".xps";
        }

        // Final fallback derives a representative extension from the family; Database and Document
        // both land on ".doc" through the default arm.
        return GetFamily(path) switch
        {
            OutputFamily.Spreadsheet => ".xls",
            OutputFamily.Presentation => ".ppt",
            OutputFamily.Drawing => ".wpg",
            OutputFamily.Image => ".png",
            OutputFamily.Video => ".mp4",
            OutputFamily.Audio => ".m4a",
            _ => ".doc",
        };
    }

    /// <summary>
    /// Follows the same content-before-extension order as GetFamily but differs in places: Samna
    /// Word and WordStar content is checked before the table, and a strong PCL extension alone
    /// selects Pcl even without PCL content.
    /// </summary>
    public static ConversionEngine GetEngine(string path)
    {
        if (CompanionInputFiles.IsCompanionOnly(path))
        {
            return ConversionEngine.LibreOffice;
        }
        if (IWorkFormats.IsIWorkDocumentName(path))
        {
            return ConversionEngine.LibreOffice;
        }

        if (LatexDocumentConverter.IsTexProjectArchive(path) || LatexDocumentConverter.IsTexProjectDirectory(path))
        {
            return ConversionEngine.Latex;
        }

        if (ImageFormatSniffer.TrySniff(path, out _))
        {
            return ConversionEngine.ImageMagick;
        }

        if (PclDocumentConverter.SniffIsPcl(path) || PclDocumentConverter.HasStrongPclExtension(path))
        {
            return ConversionEngine.Pcl;
        }

        if (SamnaWordConverter.SniffIsSamnaWord(path))
        {
            return ConversionEngine.SamnaWord;
        }

        if (WordStarFormatConverter.IsWordStarInput(path))
        {
            return ConversionEngine.WordStar;
        }

        if (AmiDrawSdwRasterizer.IsStandaloneAmiDraw(path))
        {
            return ConversionEngine.AmiDraw;
        }

        var ext = Path.GetExtension(path);

        // Mislabeled WordPerfect content goes to LibreOffice whatever the extension's table entry
        // says.
        if (WpdParser.SniffIsWpd(path) && IsMislabeledWpdExtension(ext))
        {
            return ConversionEngine.LibreOffice;
        }

        if (ext.Equals(".ts", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".m2ts", StringComparison.OrdinalIgnoreCase))
        {
            if (LegacyContentSignatures.IsTexmacsDocument(path))
            {
                return ConversionEngine.LibreOffice;
            }

            // A ".ts" or ".m2ts" file goes to Ffmpeg only when MediaFormatSniffer recognizes it;
            // otherwise LibreOffice handles it.
            return MediaFormatSniffer.TrySniff(path, out _)
                ? ConversionEngine.Ffmpeg
                : ConversionEngine.LibreOffice;
        }

        if (!string.IsNullOrEmpty(ext) && Map.TryGetValue(ext, out var entry))
        {
            // ".prn" is mapped to Pcl, but a ".prn" file whose content does not sniff as PCL goes
            // to LibreOffice instead.
            if (entry.Engine == ConversionEngine.Pcl &&
                ext.Equals(".prn", StringComparison.OrdinalIgnoreCase) &&
                !PclDocumentConverter.SniffIsPcl(path))
            {
                return ConversionEngine.LibreOffice;
            }

            return entry.Engine;
        }

        if (MediaFormatSniffer.TrySniff(path, out _))
        {
            return ConversionEngine.Ffmpeg;
        }

        if (SamParser.SniffIsSam(path))
        {
            return ConversionEngine.AmiPro;
        }

        if (XpsDocumentConverter.SniffIsXps(path))
        {
            return ConversionEngine.WindowsXps;
        }

        // Unmatched or extensionless inputs default to LibreOffice.
        return ConversionEngine.LibreOffice;
    }

    /// <summary>
    /// True when some content sniffer recognizes the file regardless of its extension;
    /// companion-only files and scan exclusions are rejected before any sniffing. Ami Draw files
    /// count only if they also have drawable ink, and image sniffing is not part of this test.
    /// </summary>
    public static bool MatchesContentSignature(string path)
    {
        if (CompanionInputFiles.IsCompanionOnly(path) || ScanExclusions.ShouldExcludeFile(path))
        {
            return false;
        }

        return WpdParser.SniffIsWpd(path) ||
               SamParser.SniffIsSam(path) ||
               SamnaWordConverter.SniffIsSamnaWord(path) ||
               (AmiDrawSdwRasterizer.IsStandaloneAmiDraw(path) && AmiDrawSdwRasterizer.HasDrawableInk(path)) ||
               WordStarFormatConverter.IsWordStarInput(path) ||
               XpsDocumentConverter.SniffIsXps(path) ||
               PclDocumentConverter.SniffIsPcl(path) ||
               LatexDocumentConverter.IsTexProjectArchive(path) ||
               MediaFormatSniffer.TrySniff(path, out _);
    }

    /// <summary>
    /// Extends IsKnownExtension with TeX project archives and directories, which the extension
    /// table alone does not cover.
    /// </summary>
    public static bool IsKnownInput(string path) =>
        IsKnownExtension(path) ||
        LatexDocumentConverter.IsTexProjectArchive(path) ||
        LatexDocumentConverter.IsTexProjectDirectory(path);

    /// <summary>Default output when the destination is "Same as input".</summary>
    public static OutputFormat DefaultTargetFor(OutputFamily family) =>
        family switch
        {
            OutputFamily.Spreadsheet => OutputFormat.Xlsx,
            OutputFamily.Presentation => OutputFormat.Pptx,
            OutputFamily.Drawing => OutputFormat.Pdf,
            OutputFamily.Image => OutputFormat.Jpg,
            OutputFamily.Video => OutputFormat.Mp4,
            OutputFamily.Audio => OutputFormat.M4a,
            OutputFamily.Document => OutputFormat.Docx,
            OutputFamily.Database => OutputFormat.Xlsx,
            _ => throw new ArgumentOutOfRangeException(nameof(family), family, null),
        };

    /// <summary>
    /// ".dbf" counts as database input here even though Map places it in the Spreadsheet family.
    /// </summary>
    public static bool IsDatabaseInput(string path)
    {
        return GetFamily(path) == OutputFamily.Database ||
               Path.GetExtension(path).Equals(".dbf", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// XPS, PCL and DVI inputs default to PDF whatever their family; all other paths take the
    /// family default from DefaultTargetFor.
    /// </summary>
    public static OutputFormat DefaultTargetForPath(string path)
    {
        if (GetEngine(path) == ConversionEngine.WindowsXps)
        {
            return OutputFormat.Pdf;
        }

        if (GetEngine(path) == ConversionEngine.Pcl)
        {
            return OutputFormat.Pdf;
        }

        if (LatexDocumentConverter.HasDviExtension(path))
        {
            return OutputFormat.Pdf;
        }

        return DefaultTargetFor(GetFamily(path));
    }

    /// <summary>
    /// Auto is accepted for every family. The Document arm accepts any format whose value lies from
    /// Docx to Epub inclusive, so it follows the declaration order of OutputFormat; an undefined
    /// family throws.
    /// </summary>
    public static bool SupportsOutputTarget(OutputFamily family, OutputFormat format) =>
        format == OutputFormat.Auto ||
        family switch
        {
            OutputFamily.Image => format.IsImageFormat() || format == OutputFormat.Pdf,
            OutputFamily.Drawing => format.IsImageFormat() || format is OutputFormat.Pdf or OutputFormat.Html,
            OutputFamily.Presentation => format is OutputFormat.Pdf or OutputFormat.Html or OutputFormat.Pptx ||
                                         format.IsImageFormat(),
            OutputFamily.Spreadsheet => format is OutputFormat.Pdf or OutputFormat.Txt or OutputFormat.Html or
                                        OutputFormat.Markdown or OutputFormat.Xlsx or OutputFormat.Xls or OutputFormat.Csv or
                                        OutputFormat.Ods or OutputFormat.Sqlite,
            OutputFamily.Database => format is OutputFormat.Xlsx or OutputFormat.Csv or OutputFormat.Sqlite,
            OutputFamily.Document => format is >= OutputFormat.Docx and <= OutputFormat.Epub,
            OutputFamily.Video => format.IsMediaFormat(),
            OutputFamily.Audio => format.IsAudioOnlyFormat() || format is OutputFormat.Mp4 or OutputFormat.Mov or OutputFormat.Mkv,
            _ => throw new ArgumentOutOfRangeException(nameof(family), family, null),
        };

    /// <summary>
    /// Adds per-path narrowing on top of the family rule: standalone Ami Draw files use
    /// AmiDrawConverter's own list instead of the family check, and extensionless files pass once
    /// the family check does.
    /// </summary>
    public static bool SupportsOutputTarget(string path, OutputFormat format)
    {
        if (format == OutputFormat.Auto)
        {
            return true;
        }

        if (AmiDrawSdwRasterizer.IsStandaloneAmiDraw(path))
        {
            return AmiDrawConverter.SupportsDirectOutput(format);
        }

        if (!SupportsOutputTarget(GetFamily(path), format))
        {
            return false;
        }

        var ext = Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext))
        {
            return true;
        }

        // XPS inputs reject Markdown, and DVI or PCL inputs reject the text-flow targets listed,
        // although their Document family would otherwise allow them.
        if (format == OutputFormat.Markdown &&
            (ext.Equals(".xps", StringComparison.OrdinalIgnoreCase) || ext.Equals(".oxps", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        if (ext.Equals(".dvi", StringComparison.OrdinalIgnoreCase) &&
            format is OutputFormat.Docx or OutputFormat.Rtf or OutputFormat.Txt or OutputFormat.Odt or
                OutputFormat.Markdown or OutputFormat.Epub)
        {
            return false;
        }

        if (GetEngine(path) == ConversionEngine.Pcl &&
            format is OutputFormat.Docx or OutputFormat.Rtf or OutputFormat.Txt or OutputFormat.Odt or
                OutputFormat.Markdown or OutputFormat.Epub)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds a user-facing message from the format's extension in upper case, e.g. Docx for an
    /// audio input gives "DOCX is not a supported output for audio files." when its extension is
    /// ".docx".
    /// </summary>
    public static string UnsupportedTargetReason(OutputFamily family, OutputFormat format)
    {
        var formatName = format.GetExtension().TrimStart('.').ToUpperInvariant();
        var familyName = family switch
        {
            OutputFamily.Image => "image",
            OutputFamily.Drawing => "drawing",
            OutputFamily.Presentation => "presentation",
            OutputFamily.Spreadsheet => "spreadsheet",
            OutputFamily.Document => "document",
            OutputFamily.Video => "video",
            OutputFamily.Audio => "audio",
            OutputFamily.Database => "database",
            _ => throw new ArgumentOutOfRangeException(nameof(family), family, null),
        };

        return $"{formatName} is not a supported output for {familyName} files.";
    }

    /// <summary>
    /// Stops at the first compatible format; an empty sequence returns false.
    /// </summary>
    public static bool HasAnyCompatibleTarget(string path, IEnumerable<OutputFormat> formats)
    {
        foreach (var format in formats)
        {
            if (format == OutputFormat.Auto || SupportsOutputTarget(path, format))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Counts path-and-format pairs, not distinct paths; e.g. three paths with formats Pdf and
    /// Docx, where two accept Pdf and one accepts Docx, gives 3. Any Auto in the list counts every
    /// path exactly once instead of per format.
    /// </summary>
    public static int CountCompatibleJobs(IEnumerable<string> paths, IReadOnlyList<OutputFormat> formats)
    {
        if (formats.Count == 0)
        {
            return 0;
        }

        if (formats.Contains(OutputFormat.Auto))
        {
            return paths.Count();
        }

        var count = 0;
        // paths is enumerated once per format here, and once more per format inside
        // SupportsOutputTarget checks for each path.
        foreach (var format in formats)
        {
            count += CountCompatibleJobsForFormat(paths, format);
        }

        return count;
    }

    public static int CountCompatibleJobsForFormat(IEnumerable<string> paths, OutputFormat format)
    {
        if (format == OutputFormat.Auto)
        {
            return paths.Count();
        }

        var count = 0;
        foreach (var p in paths)
        {
            if (SupportsOutputTarget(p, format))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Resolution order mirrors the classifiers: iWork, TeX projects, PCL, then extension-based
    /// labels annotated by sniffed content, and for extensionless paths a label chosen from family
    /// and engine.
    /// </summary>
    public static string GetDetectedFormatLabel(string path)
    {
        if (IWorkFormats.TryGetPrimaryExtension(path, out var iworkExt))
        {
            return iworkExt.TrimStart('.').ToUpperInvariant();
        }

        if (LatexDocumentConverter.IsTexProjectArchive(path))
        {
            return "TEX (project archive)";
        }

        if (LatexDocumentConverter.IsTexProjectDirectory(path))
        {
            return "TEX (project folder)";
        }

        // "scan.bin" with PCL content gives "BIN (PCL)", "job.pcl" gives "PCL" and an
        // extensionless PCL file gives "(no ext) PCL".
        if (PclDocumentConverter.SniffIsPcl(path) || PclDocumentConverter.HasPclExtension(path))
        {
            var pclExt = Path.GetExtension(path);
            if (!string.IsNullOrEmpty(pclExt) && !PclDocumentConverter.HasPclExtension(path))
            {
                return $"{pclExt.TrimStart('.').ToUpperInvariant()} (PCL)";
            }

            return !string.IsNullOrEmpty(pclExt) ? pclExt.TrimStart('.').ToUpperInvariant() : "(no ext) PCL";
        }

        var ext = Path.GetExtension(path);
        if (!string.IsNullOrEmpty(ext))
        {
            if (ImageFormatSniffer.TrySniff(path, out _))
            {
                return $"{ext.TrimStart('.').ToUpperInvariant()} (image)";
            }

            if (MediaFormatSniffer.TrySniff(path, out var media))
            {
                var label = ext.TrimStart('.').ToUpperInvariant();
                return media switch
                {
                    SniffedMediaKind.VideoOrTransportStream => $"{label} (video)",
                    SniffedMediaKind.Audio => $"{label} (audio)",
                    _ => label,
                };
            }

            // WordPerfect content under a foreign extension, e.g. "memo.doc", is labelled "DOC
            // (WordPerfect)".
            if (WpdParser.SniffIsWpd(path) && IsMislabeledWpdExtension(ext))
            {
                return $"{ext.TrimStart('.').ToUpperInvariant()} (WordPerfect)";
            }

            if (AmiDrawSdwRasterizer.IsStandaloneAmiDraw(path))
            {
                return "SDW (Ami Draw)";
            }

            return ext.TrimStart('.').ToUpperInvariant();
        }

        // Only extensionless paths reach here; both classifiers run so a Document or Drawing can
        // be labelled by its engine, e.g. Drawing with AmiDraw gives "(no ext) Ami Draw".
        var family = GetFamily(path);
        var engine = GetEngine(path);
        return family switch
        {
            OutputFamily.Document => engine switch
            {
                ConversionEngine.AmiPro => "(no ext) Ami Pro",
                ConversionEngine.SamnaWord => "(no ext) Samna Word",
                ConversionEngine.WordStar => "(no ext) WordStar",
                ConversionEngine.WindowsXps => "(no ext) XPS",
                ConversionEngine.Pcl => "(no ext) PCL",
                _ => "(no ext) document",
            },
            OutputFamily.Drawing when engine == ConversionEngine.AmiDraw => "(no ext) Ami Draw",
            OutputFamily.Drawing => "(no ext) drawing",
            OutputFamily.Spreadsheet => "(no ext) spreadsheet",
            OutputFamily.Presentation => "(no ext) presentation",
            OutputFamily.Image => "(no ext) image",
            OutputFamily.Video => "(no ext) video",
            OutputFamily.Audio => "(no ext) audio",
            _ => "(no ext) document",
        };
    }
}
