/*
 * Decides whether a scanned folder or file is left out of conversion. ShouldExcludeDirectory
 * matches a path against a list of folder fragments. GetExclusionReason runs a fixed chain of
 * checks on a file and returns the first matching reason, or null when none applies, and
 * ShouldExcludeFile reduces that to a yes or no. Name and extension lookups run first, then the
 * same folder fragments, then calls into other classes' content sniffers and converter
 * availability flags. Because the first hit returns, a file that fits several rules reports only
 * the earliest reason.
 */
namespace JalmeTra.Core.Conversion;

/// <summary>
/// Skips OS thumbnail caches and iOS/mobile backup folders that are not user documents.
/// </summary>
public static class ScanExclusions
{
    /// <summary>
    /// Whole file names, matched case-insensitively against Path.GetFileName. Each one has its own
    /// reason text in ExcludedFileReason.
    /// </summary>
    private static readonly HashSet<string> ExcludedFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Thumbs.db",
        "ehthumbs.db",
        "ehthumbs_vista.db",
        "desktop.ini",
        ".DS_Store",
        "Folder.jpg",
        "AlbumArtSmall.jpg",
        "layout-cache",
    };

    /// <summary>
    /// Extensions as Path.GetExtension returns them, with the leading dot. Every entry has a
    /// matching arm in ExcludedExtensionReason, so an entry added here without an arm gets the
    /// generic reason.
    /// </summary>
    private static readonly HashSet<string> ExcludedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".wpm",
        ".rmgb",
        ".cl4",
        ".opd",
        ".shw",
        ".sdd",
        ".qxd",
        ".qxt",
        ".tpl",
        ".tws",
        ".vbe",
        ".jse",
        ".epub",
        ".btm",
        ".dp",
        ".fw3",
        ".hlp",
    };

    /// <summary>
    /// Folder fragments are matched as case-insensitive substrings of the normalized path, not as
    /// whole path segments. Entries containing a backslash span two folder levels, and
    /// NormalizePath lets them match paths written with forward slashes too.
    /// </summary>
    private static readonly string[] ExcludedDirectorySegments =
    [
        "IOS Backup",
        "Dr.Fone",
        "Wondershare Dr.Fone",
        "MobileSync\\Backup",
        "iTunes\\Mobile Backups",
        "Apple Computer\\MobileSync",
        "$Recycle.Bin",
        "System Volume Information",
    ];

    /// <summary>
    /// Null, empty or whitespace input is not excluded. A match needs only the fragment text
    /// somewhere in the path. For example, D:/Data/MobileSync/Backup/ normalizes to
    /// D:\Data\MobileSync\Backup, which contains MobileSync\Backup.
    /// </summary>
    public static bool ShouldExcludeDirectory(string directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            return false;
        }

        var normalized = NormalizePath(directoryPath);
        foreach (var segment in ExcludedDirectorySegments)
        {
            if (normalized.Contains(NormalizePath(segment), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Runs the full GetExclusionReason chain, including any content sniffing, and discards the
    /// reason text.
    /// </summary>
    public static bool ShouldExcludeFile(string filePath) => GetExclusionReason(filePath) is not null;

    /// <summary>
    /// Returns a human-readable reason why a file is excluded from conversion,
    /// or null if the file should not be excluded.
    /// </summary>
    public static string? GetExclusionReason(string filePath)
    {
        // Blank input yields null, meaning not excluded, rather than an error.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        var normalized = NormalizePath(filePath);
        var fileName = Path.GetFileName(filePath);

        // This is an exact name match, so a file whose name merely contains Thumbs.db is not
        // caught here.
        if (!string.IsNullOrEmpty(fileName) && ExcludedFileNames.Contains(fileName))
        {
            return ExcludedFileReason(fileName);
        }

        // vbaProject.bin is matched by name alone, before the extension table is consulted.
        if (string.Equals(fileName, "vbaProject.bin", StringComparison.OrdinalIgnoreCase))
        {
            return "Excluded: Excel VBA project binary (vbaProject.bin) is not a convertible document";
        }

        // For a path with no extension, GetExtension returns an empty string. That skips this
        // lookup and keeps the later string comparisons and the StartsWith call on extension
        // non-null.
        var extension = Path.GetExtension(filePath);
        if (!string.IsNullOrEmpty(extension) && ExcludedExtensions.Contains(extension))
        {
            return ExcludedExtensionReason(extension);
        }

        // Requires the AlbumArt_ prefix plus a .jpg suffix, e.g. AlbumArt_Large.jpg.
        // AlbumArtSmall.jpg has no underscore and is already caught by the name set above.
        if (!string.IsNullOrEmpty(fileName) &&
            fileName.StartsWith("AlbumArt_", StringComparison.OrdinalIgnoreCase) &&
            fileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
        {
            return "Excluded: Windows Media Player album-art cache";
        }

        // Applies the same fragment test as ShouldExcludeDirectory to the file path. A file under
        // an excluded folder is therefore caught even when the caller never pruned that folder.
        foreach (var segment in ExcludedDirectorySegments)
        {
            var normalizedSegment = NormalizePath(segment);
            if (normalized.Contains(normalizedSegment, StringComparison.OrdinalIgnoreCase))
            {
                return "Excluded: iOS/mobile backup or system folder";
            }
        }

        // From here on, the checks call other classes' sniffers. Each returns on its first hit, so
        // their order decides which reason is reported.
        if (SpreadsheetFormatSniffer.IsMislabeledSpreadsheetExtension(filePath))
        {
            return "Excluded: plain-text file with spreadsheet extension (not a real Excel/Lotus workbook)";
        }

        if (LotusFreelanceMetafileSniffer.IsLotusFreelanceMetafile(filePath))
        {
            return "Excluded: Lotus Freelance chart metafile (.cgm) is not a convertible drawing";
        }

        if (string.Equals(extension, ".gif", StringComparison.OrdinalIgnoreCase) &&
            !ImageFormatSniffer.TrySniff(filePath, out _))
        {
            return "Excluded: not a valid GIF image (extension-only match; corrupt or proprietary format)";
        }

        if (LegacyContentSignatures.IsScriptEncoded(filePath))
        {
            return "Excluded: Microsoft Script Encoder payload (VBScript/JScript Encoded) cannot be decoded for conversion";
        }

        if (LegacyContentSignatures.IsTexmacsDocument(filePath))
        {
            return "Excluded: GNU TeXmacs document is not supported";
        }

        // DVI and LaTeX sources are excluded only while the matching tool flag is false. When the
        // flag is true they fall through to the later checks.
        if (LatexDocumentConverter.HasDviExtension(filePath) && !LatexDocumentConverter.CanConvertDvi)
        {
            return "Excluded: DVI conversion requires MiKTeX (dvipdfmx/dvipdfm) — not available in this install";
        }

        if (LatexDocumentConverter.HasLatexExtension(filePath) && !LatexDocumentConverter.CanCompileLatex)
        {
            return "Excluded: LaTeX conversion requires MiKTeX (pdflatex) — not available in this install";
        }

        // A PCL stream is recognised either by a strong extension or by its content. It is
        // excluded only when PCL conversion is unavailable.
        if ((PclDocumentConverter.HasStrongPclExtension(filePath) || PclDocumentConverter.SniffIsPcl(filePath)) &&
            !PclDocumentConverter.CanConvert)
        {
            return "Excluded: PCL/HP print stream requires GhostPCL (gpcl6) — not available in this install";
        }

        // Both helpers return a ready reason string or null. Null means they raise no objection
        // and the chain continues.
        var legacyReason = LegacyContentSignatures.TryGetNonConvertibleLegacyReason(filePath);
        if (legacyReason is not null)
        {
            return legacyReason;
        }

        var contentReason = DocumentFormatContentSniffer.TryGetUnsupportedReason(filePath);
        if (contentReason is not null)
        {
            return contentReason;
        }

        // The .oft_ prefix also covers extensions such as .oft_2.
        if (string.Equals(extension, ".msg", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(extension, ".oft", StringComparison.OrdinalIgnoreCase) ||
            extension.StartsWith(".oft_", StringComparison.OrdinalIgnoreCase))
        {
            return "Excluded: Outlook message/template (.msg/.oft) is not a supported convertible document";
        }

        // Audio extensions need a successful media sniff, and this branch rejects files the
        // sniffer cannot recognise.
        if (IsClaimedAudioExtension(extension) && !MediaFormatSniffer.TrySniff(filePath, out _))
        {
            return "Excluded: not a valid audio file (extension-only match; unreadable or non-MPEG payload)";
        }

        // Reached for an audio extension only when the sniff succeeded, so this rejects content
        // recognised as a kind other than audio.
        if (IsClaimedAudioExtension(extension) && MediaFormatSniffer.TrySniff(filePath, out var media) &&
            media != SniffedMediaKind.Audio)
        {
            return "Excluded: not a valid audio file (content is video/other media)";
        }

        // Null means none of the checks applied and the file may go on to conversion.
        return null;
    }

    /// <summary>
    /// The extension must include the leading dot. An empty extension matches nothing.
    /// </summary>
    private static bool IsClaimedAudioExtension(string extension) =>
        extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".m4a", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".aac", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".wma", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".flac", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".ogg", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".opus", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".wav", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".aiff", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".aif", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".ac3", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".amr", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".mka", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lowercases first so the case-insensitive set lookup and this case-sensitive switch agree,
    /// e.g. .QXD gives the QuarkXPress layout text.
    /// </summary>
    private static string ExcludedExtensionReason(string extension) =>
        extension.ToLowerInvariant() switch
        {
            ".wpm" => "Excluded: WordPerfect macro (.wpm) is not a convertible document",
            ".rmgb" => "Excluded: unsupported RealMedia bundle (.rmgb)",
            ".cl4" => "Excluded: Easy CD Creator layout (.cl4) is not a document",
            ".opd" => "Excluded: proprietary layout/OCR format (.opd) is not supported",
            ".shw" => "Excluded: WordPerfect Show (.shw) is not supported by LibreOffice Impress",
            ".sdd" => "Excluded: StarOffice Draw/Impress (.sdd) is not reliably convertible by the bundled LibreOffice",
            ".qxd" => "Excluded: QuarkXPress layout (.qxd) is not supported by LibreOffice Draw",
            ".qxt" => "Excluded: QuarkXPress template (.qxt) is not supported by LibreOffice Draw",
            ".tpl" => "Excluded: template file (.tpl) is not a convertible document",
            ".tws" => "Excluded: Helios TextPad workspace (.tws) is not a convertible document",
            ".vbe" => "Excluded: VBScript Encoded (.vbe) is not a convertible document",
            ".jse" => "Excluded: JScript Encoded (.jse) is not a convertible document",
            ".epub" => "Excluded: EPUB import is not supported by the bundled LibreOffice (export-only)",
            ".btm" => "Excluded: BatchToMemory 4DOS encrypted batch (.btm) is not a convertible document",
            ".dp" => "Excluded: Common Ground desktop publishing document is not supported",
            ".fw3" => "Excluded: Framework III document (.fw3) is not supported",
            ".hlp" => "Excluded: Windows/Borland help file (.hlp) is not a convertible document",
            _ => "Excluded: unsupported file type",
        };

    /// <summary>
    /// Uppercases the name to match the arms, e.g. thumbs.DB gives the thumbnail-cache text. The
    /// default arm only serves a name added to the set without its own arm.
    /// </summary>
    private static string ExcludedFileReason(string fileName) =>
        fileName.ToUpperInvariant() switch
        {
            "THUMBS.DB" or "EHTHUMBS.DB" or "EHTHUMBS_VISTA.DB" => "Excluded: Windows thumbnail cache",
            "DESKTOP.INI" => "Excluded: Windows folder customization file",
            ".DS_STORE" => "Excluded: macOS folder metadata",
            "ALBUMARTSMALL.JPG" or "FOLDER.JPG" => "Excluded: media library thumbnail",
            "LAYOUT-CACHE" => "Excluded: archive or LibreOffice layout cache (not a convertible document)",
            _ => "Excluded: system file",
        };

    /// <summary>
    /// Turns forward slashes into backslashes and drops trailing backslashes, e.g. a/b/ becomes
    /// a\b. This puts stored fragments and scanned paths in one form for comparison.
    /// </summary>
    private static string NormalizePath(string path) =>
        path.Replace('/', '\\').TrimEnd('\\');
}
