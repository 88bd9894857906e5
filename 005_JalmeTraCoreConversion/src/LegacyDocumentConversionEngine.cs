/*
 * Defines the conversion targets and turns each one into the strings other code needs: a file
 * extension, a chart label, a display name, a filter name and a convert-to token. GetExtension is
 * the base that GetChartLabel, InputAlreadyMatchesTarget, GetConvertToToken and the image and
 * media arms of GetFilterName build on, so changing an extension changes all of them. Filter names
 * and tokens also depend on the OutputFamily passed in, which picks family-specific filters for
 * PDF, HTML, text and image output. Two classes carry init-only snapshots of a parallel
 * conversion's counts, messages and per-thread state.
 */
namespace JalmeTra.Core.Conversion;

/// <summary>
/// Target conversion format. Determines what the legacy file is converted into.
/// </summary>
public enum OutputFormat
{
    /// <summary>
    /// Auto has no extension of its own: GetExtension gives it .docx, GetConvertToToken falls
    /// through to docx, and GetFilterName has no arm for it and throws ArgumentOutOfRangeException.
    /// </summary>
    Auto = 0,
    Docx,
    Pdf,
    Rtf,
    Txt,
    Odt,
    Html,
    Markdown,
    Epub,
    Xlsx,
    Xls,
    Csv,
    Ods,
    Sqlite,
    Pptx,
    Jpg,
    Png,
    Gif,
    Bmp,
    Tiff,
    Webp,
    Mp4,
    M4a,
    Mp3,
    Flac,
    Wav,
    Ogg,
    Webm,
    Mkv,
    Mov,
    /// <summary>
    /// Same maps to an empty extension, filter name and token, so GetChartLabel gives an empty
    /// label for it.
    /// </summary>
    Same
}

/// <summary>
/// Selects among family-specific filters in GetFilterName and GetConvertToToken; in both, Document
/// is the fallback arm, so Video, Audio and Database give the same results as Document, and in
/// GetConvertToToken Presentation does as well.
/// </summary>
public enum OutputFamily
{
    Document,
    Spreadsheet,
    Presentation,
    Drawing,
    Image,
    Video,
    Audio,
    Database
}

public static class OutputFormatExtensions
{
    /// <summary>Short format label for engine chart tooltips (e.g. DOCX, XLSX).</summary>
    public static string GetChartLabel(this OutputFormat format)
    {
        // Example: Xlsx gives .xlsx, trimmed to xlsx, then XLSX.
        return format.GetExtension().TrimStart('.').ToUpperInvariant();
    }

    public static string GetExtension(this OutputFormat format)
    {
        // Every named member has an arm; only an undefined value, such as a cast integer, reaches
        // the discard arm and throws.
        return format switch
        {
            OutputFormat.Auto => ".docx",
            OutputFormat.Docx => ".docx",
            OutputFormat.Pdf => ".pdf",
            OutputFormat.Rtf => ".rtf",
            OutputFormat.Txt => ".txt",
            OutputFormat.Odt => ".odt",
            OutputFormat.Html => ".html",
            OutputFormat.Markdown => ".md",
            OutputFormat.Epub => ".epub",
            OutputFormat.Xlsx => ".xlsx",
            OutputFormat.Xls => ".xls",
            OutputFormat.Csv => ".csv",
            OutputFormat.Ods => ".ods",
            OutputFormat.Sqlite => ".sqlite",
            OutputFormat.Pptx => ".pptx",
            OutputFormat.Jpg => ".jpg",
            OutputFormat.Png => ".png",
            OutputFormat.Gif => ".gif",
            OutputFormat.Bmp => ".bmp",
            OutputFormat.Tiff => ".tiff",
            OutputFormat.Webp => ".webp",
            OutputFormat.Mp4 => ".mp4",
            OutputFormat.M4a => ".m4a",
            OutputFormat.Mp3 => ".mp3",
            OutputFormat.Flac => ".flac",
            OutputFormat.Wav => ".wav",
            OutputFormat.Ogg => ".ogg",
            OutputFormat.Webm => ".webm",
            OutputFormat.Mkv => ".mkv",
            OutputFormat.Mov => ".mov",
            OutputFormat.Same => "",
            _ => throw new ArgumentOutOfRangeException(nameof(format))
        };
    }

    public static bool IsImageFormat(this OutputFormat format) =>
        format is OutputFormat.Jpg or OutputFormat.Png or OutputFormat.Gif or OutputFormat.Bmp or OutputFormat.Tiff or OutputFormat.Webp;

    /// <summary>
    /// Covers Mp4, M4a, Mp3, Flac, Wav, Ogg, Webm and Mkv; Mov returns false here.
    /// </summary>
    public static bool IsMediaFormat(this OutputFormat format) =>
        format is OutputFormat.Mp4 or OutputFormat.M4a or OutputFormat.Mp3 or OutputFormat.Flac or OutputFormat.Wav or OutputFormat.Ogg or OutputFormat.Webm or OutputFormat.Mkv;

    /// <summary>
    /// Every format that is true here is also true for IsMediaFormat.
    /// </summary>
    public static bool IsAudioOnlyFormat(this OutputFormat format) =>
        format is OutputFormat.Mp3 or OutputFormat.Flac or OutputFormat.Wav or OutputFormat.Ogg or OutputFormat.M4a;

    /// <summary>True when the source file already uses the same extension as the chosen output.</summary>
    public static bool InputAlreadyMatchesTarget(string? inputPath, OutputFormat target)
    {
        // Extensions compare case-insensitively, and a few aliases also count as matches: .jpeg
        // for Jpg, .tif for Tiff, .aac or .m4b for M4a, .opus for Ogg. Example: photo.JPEG with
        // Jpg returns true at the alias check, while notes.txt with Auto compares .txt with .docx
        // and returns false.
        if (string.IsNullOrEmpty(inputPath))
            return false;
        var inExt = Path.GetExtension(inputPath);
        // A path with no extension never matches, and because Same has an empty extension, no
        // input ever matches Same.
        if (string.IsNullOrEmpty(inExt))
            return false;
        var outExt = target.GetExtension();
        if (string.Equals(inExt, outExt, StringComparison.OrdinalIgnoreCase))
            return true;
        if (target == OutputFormat.Jpg && inExt.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
            return true;
        if (target == OutputFormat.Tiff && inExt.Equals(".tif", StringComparison.OrdinalIgnoreCase))
            return true;
        if (target == OutputFormat.M4a && (inExt.Equals(".aac", StringComparison.OrdinalIgnoreCase) || inExt.Equals(".m4b", StringComparison.OrdinalIgnoreCase)))
            return true;
        if (target == OutputFormat.Ogg && inExt.Equals(".opus", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    /// <summary>
    /// Image targets give draw_&lt;ext&gt;_Export only for the Drawing family, with Tiff written as
    /// tif, so Tiff with Drawing gives draw_tif_Export while Png with Document gives png. Media
    /// targets give the bare extension, and PDF and HTML pick a filter for each family,
    /// Presentation included.
    /// </summary>
    public static string GetFilterName(this OutputFormat format, OutputFamily family)
    {
        return format switch
        {
            OutputFormat.Docx      => "MS Word 2007 XML",
            OutputFormat.Rtf       => "Rich Text Format",
            OutputFormat.Odt       => "writer8",
            OutputFormat.Markdown  => "Markdown",
            OutputFormat.Epub      => "EPUB",
            OutputFormat.Xlsx      => "Calc Office Open XML",
            OutputFormat.Xls       => "MS Excel 97",
            OutputFormat.Csv       => "Text - txt - csv (StarCalc)",
            OutputFormat.Ods       => "calc8",
            OutputFormat.Sqlite    => "SQLite",
            OutputFormat.Pptx      => "Impress MS PowerPoint 2007 XML",
            OutputFormat.Jpg or OutputFormat.Png or OutputFormat.Gif or OutputFormat.Bmp or OutputFormat.Tiff or OutputFormat.Webp =>
                family == OutputFamily.Drawing
                    ? $"draw_{(format == OutputFormat.Tiff ? "tif" : format.GetExtension().TrimStart('.'))}_Export"
                    : format.GetExtension().TrimStart('.'),
            OutputFormat.Mp4 or OutputFormat.M4a or OutputFormat.Mp3 or OutputFormat.Flac or OutputFormat.Wav or OutputFormat.Ogg or OutputFormat.Webm or OutputFormat.Mkv or OutputFormat.Mov =>
                format.GetExtension().TrimStart('.'),
            OutputFormat.Same      => "",
            OutputFormat.Pdf       => family switch
            {
                OutputFamily.Spreadsheet => "calc_pdf_Export",
                OutputFamily.Presentation => "impress_pdf_Export",
                OutputFamily.Drawing => "draw_pdf_Export",
                _ => "writer_pdf_Export"
            },
            OutputFormat.Html      => family switch
            {
                OutputFamily.Spreadsheet => "HTML (StarCalc)",
                OutputFamily.Presentation => "impress_html_Export",
                OutputFamily.Drawing => "draw_html_Export",
                _ => "HTML (StarWriter)"
            },
            OutputFormat.Txt       => family == OutputFamily.Spreadsheet ? "Text - txt - csv (StarCalc)" : "Text",
            _                      => throw new ArgumentOutOfRangeException(nameof(format))
        };
    }

    /// <summary>LibreOffice-style filter id for the document family; prefer the family overload.</summary>
    public static string GetFilterName(this OutputFormat format) =>
        format.GetFilterName(OutputFamily.Document);

    /// <summary>
    /// Every named member has a label, Auto and Same included; only undefined values throw.
    /// </summary>
    public static string GetDisplayName(this OutputFormat format)
    {
        return format switch
        {
            OutputFormat.Auto     => "Modern equivalent (Smart)",
            OutputFormat.Docx     => "Microsoft Word (.docx)",
            OutputFormat.Pdf      => "PDF Document (.pdf)",
            OutputFormat.Rtf      => "Rich Text Format (.rtf)",
            OutputFormat.Txt      => "Plain Text (.txt)",
            OutputFormat.Odt      => "OpenDocument Text (.odt)",
            OutputFormat.Html     => "HTML Document (.html)",
            OutputFormat.Markdown => "Markdown (.md)",
            OutputFormat.Epub     => "EPUB E-book (.epub)",
            OutputFormat.Xlsx     => "Microsoft Excel (.xlsx)",
            OutputFormat.Xls      => "Excel 97-2003 (.xls)",
            OutputFormat.Csv      => "Comma-Separated Values (.csv)",
            OutputFormat.Ods      => "OpenDocument Spreadsheet (.ods)",
            OutputFormat.Sqlite   => "SQLite Database (.sqlite)",
            OutputFormat.Pptx     => "PowerPoint (.pptx)",
            OutputFormat.Jpg      => "JPEG Image (.jpg)",
            OutputFormat.Png      => "PNG Image (.png)",
            OutputFormat.Gif      => "GIF Image (.gif)",
            OutputFormat.Bmp      => "Bitmap Image (.bmp)",
            OutputFormat.Tiff     => "TIFF Image (.tiff)",
            OutputFormat.Webp     => "WebP Image (.webp)",
            OutputFormat.Mp4      => "MP4 Video (.mp4)",
            OutputFormat.M4a      => "AAC Audio (.m4a)",
            OutputFormat.Mp3      => "MP3 Audio (.mp3)",
            OutputFormat.Flac     => "FLAC Audio (.flac)",
            OutputFormat.Wav      => "WAV Audio (.wav)",
            OutputFormat.Ogg      => "Ogg Opus Audio (.ogg)",
            OutputFormat.Webm     => "WebM Video (.webm)",
            OutputFormat.Mkv      => "Matroska Video (.mkv)",
            OutputFormat.Mov      => "QuickTime Video (.mov)",
            OutputFormat.Same     => "Same as input",
            _                     => throw new ArgumentOutOfRangeException(nameof(format))
        };
    }

    /// <summary>
    /// Builds an ext:filter token where a family needs a specific filter, and otherwise the bare
    /// lowercase extension. Example: Png with Drawing gives png:draw_png_Export, and Png with
    /// Document gives png. Markdown from a spreadsheet becomes a csv token, Csv always names the
    /// StarCalc text filter, and Presentation gets plain pdf and html.
    /// </summary>
    public static string GetConvertToToken(this OutputFormat format, OutputFamily family)
    {
        // The discard arm covers every other member, so Auto yields docx, Same yields an empty
        // token, and Mov yields mov; only an undefined value throws, from inside GetExtension.
        return format switch
        {
            OutputFormat.Markdown => family == OutputFamily.Spreadsheet ? "csv:Text - txt - csv (StarCalc)" : "md:Markdown",
            OutputFormat.Epub     => "epub:EPUB",
            OutputFormat.Csv      => "csv:Text - txt - csv (StarCalc)",
            OutputFormat.Pdf      => family == OutputFamily.Spreadsheet ? "pdf:calc_pdf_Export" : (family == OutputFamily.Drawing ? "pdf:draw_pdf_Export" : format.GetExtension().TrimStart('.').ToLowerInvariant()),
            OutputFormat.Html     => family == OutputFamily.Spreadsheet ? "html:HTML (StarCalc)" : (family == OutputFamily.Drawing ? "html:draw_html_Export" : format.GetExtension().TrimStart('.').ToLowerInvariant()),
            OutputFormat.Jpg      => family == OutputFamily.Drawing ? "jpg:draw_jpg_Export" : format.GetExtension().TrimStart('.').ToLowerInvariant(),
            OutputFormat.Png      => family == OutputFamily.Drawing ? "png:draw_png_Export" : format.GetExtension().TrimStart('.').ToLowerInvariant(),
            OutputFormat.Gif      => family == OutputFamily.Drawing ? "gif:draw_gif_Export" : format.GetExtension().TrimStart('.').ToLowerInvariant(),
            OutputFormat.Bmp      => family == OutputFamily.Drawing ? "bmp:draw_bmp_Export" : format.GetExtension().TrimStart('.').ToLowerInvariant(),
            OutputFormat.Tiff     => family == OutputFamily.Drawing ? "tiff:draw_tif_Export" : format.GetExtension().TrimStart('.').ToLowerInvariant(),
            OutputFormat.Webp     => family == OutputFamily.Drawing ? "webp:draw_webp_Export" : format.GetExtension().TrimStart('.').ToLowerInvariant(),
            OutputFormat.Txt      => family == OutputFamily.Spreadsheet ? "txt:Text - txt - csv (StarCalc)" : format.GetExtension().TrimStart('.').ToLowerInvariant(),
            OutputFormat.Mp4      => format.GetExtension().TrimStart('.').ToLowerInvariant(),
            OutputFormat.M4a      => format.GetExtension().TrimStart('.').ToLowerInvariant(),
            OutputFormat.Mp3      => format.GetExtension().TrimStart('.').ToLowerInvariant(),
            OutputFormat.Flac     => format.GetExtension().TrimStart('.').ToLowerInvariant(),
            OutputFormat.Wav      => format.GetExtension().TrimStart('.').ToLowerInvariant(),
            OutputFormat.Ogg      => format.GetExtension().TrimStart('.').ToLowerInvariant(),
            OutputFormat.Webm     => format.GetExtension().TrimStart('.').ToLowerInvariant(),
            OutputFormat.Mkv      => format.GetExtension().TrimStart('.').ToLowerInvariant(),
            _                     => format.GetExtension().TrimStart('.').ToLowerInvariant()
        };
    }
}

/// <summary>
/// All properties are init-only, so each report is a new snapshot; if they are not set,
/// ThreadStatuses starts as an empty array and both messages start as empty strings.
/// </summary>
public class ParallelConversionProgress
{
    public int CompletedCount { get; init; }
    public int TotalFiles { get; init; }
    public int PercentComplete { get; init; }
    public int CompletedJobs { get; init; }
    public int TotalJobs { get; init; }
    public int FormatCount { get; init; }
    public int ActiveFileFormatsCompleted { get; init; }
    public int ActiveFileFormatsTotal { get; init; }
    public string? LastCompletedSourcePath { get; init; }
    public ThreadStatus[] ThreadStatuses { get; init; } = Array.Empty<ThreadStatus>();
    public ConversionChartSnapshot? Charts { get; init; }
    public string StatusMessage { get; init; } = "";
    public string ActivityMessage { get; init; } = "";
}

public class ThreadStatus
{
    public int ThreadIndex { get; init; }
    public WorkerThreadState State { get; init; }
    public string? CurrentFile { get; init; }
}
