using SharpCompress.Common;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Single source of truth for which input file types JalmeTra treats as an archive
/// and should extract on the way through the conversion pipeline.
/// </summary>
public static class ArchiveFormats
{
    /// <summary>Tier 1 extensions.</summary>
    private static readonly HashSet<string> Tier1Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".7z", ".rar", ".tar", ".gz", ".gzip", ".tgz", ".wim",
    };

    /// <summary>Tier 2 extensions.</summary>
    private static readonly HashSet<string> Tier2Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".bz2", ".tbz", ".tbz2", ".xz", ".txz", ".lz", ".tlz", ".lzma", ".zst", ".tzst", ".zstd",
    };

    /// <summary>
    /// Compound names: multi-dot tar variants, matched via EndsWith.
    /// </summary>
    private static readonly string[] CompoundExtensions =
    {
        ".tar.gz", ".tar.bz2", ".tar.xz", ".tar.lz", ".tar.zst", ".tar.zstd",
    };

    /// <summary>
    /// Single-stream compression extensions: peeled off when deriving a name for a
    /// single-stream archive entry that lacks a key.
    /// </summary>
    private static readonly string[] SingleStreamExtensions =
    {
        ".bz2", ".gz", ".gzip", ".xz", ".lzma", ".lz", ".zst", ".zstd",
    };

    /// <summary>
    /// True when the file name carries a known archive extension. iWork documents are never
    /// treated as archives.
    /// </summary>
    public static bool IsArchive(string path)
    {
        // Name-only check: the file is never opened.
        if (string.IsNullOrEmpty(path)) return false;

        // iWork .key/.pages/.numbers is never a real archive for our pipeline — reject
        // before any extension checks.
        if (IWorkFormats.IsIWorkDocumentName(path)) return false;

        // Compound suffixes (.tar.gz, ...) need a string EndsWith — Path.GetExtension
        // returns just the last component ("gz") and would miss them.
        var fileName = Path.GetFileName(path);
        // Compound suffixes come first, because GetExtension on "x.tar.zst" gives only ".zst".
        foreach (var compound in CompoundExtensions)
        {
            if (fileName.EndsWith(compound, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        var ext = Path.GetExtension(path);
        return Tier1Extensions.Contains(ext) || Tier2Extensions.Contains(ext);
    }

    /// <summary>
    /// True when the file should be treated as an archive. Checks both extension and magic-byte sniffing.
    /// </summary>
    public static bool IsArchiveFile(string path)
    {
        // iWork names are rejected before sniffing, since their zip signature would otherwise
        // match.
        if (IWorkFormats.IsIWorkDocumentName(path))
            return false;

        return IsArchive(path) || SniffIsArchive(path);
    }

    /// <summary>
    /// Sniffs the first 8 bytes against known compression/archive signatures.
    /// Useful when the extension is missing or misleading.
    /// </summary>
    public static bool SniffIsArchive(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Six bytes is the longest fixed signature that must be present. Shorter files are
            // never archives, even a two-byte gzip header.
            if (fs.Length < 6) return false;

            Span<byte> magic = stackalloc byte[8];
            var read = fs.Read(magic);
            if (read < 6) return false;

            // ZIP local file header (PK\x03\x04)
            if (magic[..4].SequenceEqual(ZipLocalHeader))
            {
                // A zip signature means a document when the extension or XPS content says so; only
                // other zips count as archives.
                return !LooksLikeOfficeOrXpsPackage(path);
            }

            if (magic[..6].SequenceEqual(SevenZipSignature)) return true;
            if (magic[..6].SequenceEqual(RarSignature)) return true;
            // Needs all eight bytes, since the WIM signature is eight bytes long.
            if (read >= 8 && magic.SequenceEqual(WimSignature)) return true;

            // GZip magic (1F 8B)
            if (magic[..2].SequenceEqual(GzipSignature)) return true;
            // BZip2 magic (BZh)
            if (magic[..3].SequenceEqual(Bzip2Signature)) return true;
            // XZ magic (FD 37 7A 58 5A 00)
            if (read >= 6 && magic[..6].SequenceEqual(XzSignature)) return true;
            // Zstandard magic (28 B5 2F FD)
            if (read >= 4 && magic[..4].SequenceEqual(ZstdSignature)) return true;
            // Lzip magic (LZIP)
            if (read >= 4 && magic[..4].SequenceEqual(LzipSignature)) return true;
            // Tar: "ustar" at offset 257 (a position check, so peek +5 bytes there)
            if (fs.Length > 262)
            {
                // Tar has no magic at the start; a ustar header has the marker at byte 257, and
                // the length check makes sure all five bytes fit.
                fs.Position = 257;
                Span<byte> tarMagic = stackalloc byte[5];
                if (fs.Read(tarMagic) == 5 && tarMagic.SequenceEqual(UstarSignature))
                    return true;
            }

            return false;
        }
        catch
        {
            // An unreadable or locked file is treated as not an archive.
            return false;
        }
    }

    private static bool LooksLikeOfficeOrXpsPackage(string path)
    {
        // Office / ODF / XPS packages are ZIP-based but are documents, not archives.
        if (IWorkFormats.IsIWorkDocumentName(path)) return true;
        var ext = Path.GetExtension(path);
        if (ext.Equals(".docx", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".pptx", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".odt", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".ods", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".odp", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".xps", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".oxps", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".epub", StringComparison.OrdinalIgnoreCase))
            return true;

        // Content check for XPS packages that lack a document extension.
        return XpsDocumentConverter.SniffIsXps(path);
    }

    /// <summary>
    /// Strip the longest known archive extension (handles `.tar.gz`-style double extensions).
    /// </summary>
    public static string GetBaseName(string path)
    {
        var fileName = Path.GetFileName(path);
        foreach (var compound in CompoundExtensions)
        {
            if (fileName.EndsWith(compound, StringComparison.OrdinalIgnoreCase))
                return fileName[..^compound.Length];
        }
        return Path.GetFileNameWithoutExtension(fileName);
    }

    /// <summary>
    /// Name for a single-stream archive entry (one file compressed as `foo.ext.gz` etc.). Peels
    /// the outermost compression extension (e.g. `archive.tar.gz` → `archive.tar`).
    /// </summary>
    public static string GetSingleStreamInnerName(string path)
    {
        var fileName = Path.GetFileName(path);
        foreach (var single in SingleStreamExtensions)
        {
            if (fileName.EndsWith(single, StringComparison.OrdinalIgnoreCase))
            {
                // Only the first matching suffix in SingleStreamExtensions is removed, so
                // "a.tar.gz" gives "a.tar".
                var inner = fileName[..^single.Length];
                return string.IsNullOrWhiteSpace(inner) ? "extracted" : inner;
            }
        }
        // Fall back for paths we don't recognise — caller likely won't reach this.
        var stem = Path.GetFileNameWithoutExtension(fileName);
        return string.IsNullOrWhiteSpace(stem) ? "extracted" : stem;
    }

    /// <summary>True when the file has the `.wim` extension or starts with the Windows
    /// Imaging Format signature.</summary>
    public static bool IsWim(string path)
    {
        // The extension alone is enough; a .wim file that is not really WIM then fails in
        // ExtractWim and ends up in Error.
        if (string.Equals(Path.GetExtension(path), ".wim", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (fs.Length < WimSignature.Length) return false;
            Span<byte> magic = stackalloc byte[WimSignature.Length];
            var read = fs.Read(magic);
            return read == WimSignature.Length && magic.SequenceEqual(WimSignature);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>User-facing display string of the supported archive formats.</summary>
    public const string DisplayList = "ZIP, 7z, RAR, TAR, GZIP, BZ2, XZ, LZIP, Zstandard, WIM";

    private static readonly byte[] ZipLocalHeader        = { 0x50, 0x4B, 0x03, 0x04 };
    private static readonly byte[] SevenZipSignature     = { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C };
    private static readonly byte[] RarSignature          = { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07 };
    private static readonly byte[] WimSignature          = { 0x4D, 0x53, 0x57, 0x49, 0x4D, 0x00, 0x00, 0x00 };
    private static readonly byte[] GzipSignature         = { 0x1F, 0x8B };
    private static readonly byte[] Bzip2Signature        = { 0x42, 0x5A, 0x68 };
    private static readonly byte[] XzSignature           = { 0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00 };
    private static readonly byte[] ZstdSignature         = { 0x28, 0xB5, 0x2F, 0xFD };
    private static readonly byte[] LzipSignature         = { 0x4C, 0x5A, 0x49, 0x50 };
    private static readonly byte[] UstarSignature        = { (byte)'u', (byte)'s', (byte)'t', (byte)'a', (byte)'r' };
}
