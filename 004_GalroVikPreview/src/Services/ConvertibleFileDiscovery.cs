/*
 * Walks a directory tree on a background thread, labels each regular file by its leading bytes or,
 * failing that, its extension, and tallies how many files fall under each label. ScanAsync pops
 * directories from an explicit stack and passes each file to IdentifyFile. IdentifyFile reads a
 * header and, for OLE or ZIP containers only, a larger probe, then calls Identify. Identify tries
 * IdentifyHeader's ordered signature checks before ExtensionLabel. The running counters and label
 * dictionary are local to one scan, and Snapshot copies them into a fresh result for progress
 * reports and the final return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GalroVik.Preview.Services;

public static class ConvertibleFileDiscovery
{
    /// <summary>
    /// Cancellation is checked before each directory and each entry, so a cancelled scan ends with
    /// OperationCanceledException rather than a partial result. Progress is reported from the
    /// worker thread, not the caller's context.
    /// </summary>
    public static async Task<ConvertibleDiscoveryResult> ScanAsync(
        string root,
        IProgress<ConvertibleDiscoveryResult>? progress,
        CancellationToken cancellationToken)
    {
        // Label to file count, built only from non-null labels; Snapshot turns it into the sorted
        // breakdown.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        ConvertibleDiscoveryResult result = new();
        // An explicit stack keeps deep trees from growing the call stack and gives a depth-first
        // walk in which the most recently found subdirectory is visited next.
        var pending = new Stack<string>();
        pending.Push(root);

        // The pending stack, counters and dictionary are touched only inside this lambda until it
        // completes, so the final Snapshot sees every update.
        await Task.Run(() =>
        {
            while (pending.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string directory = pending.Pop();

                IEnumerable<string> entries;
                try
                {
                    entries = Directory.EnumerateFileSystemEntries(directory);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A directory that cannot be listed is skipped silently and adds nothing to
                    // Unreadable, which counts files only.
                    continue;
                }

                foreach (string entry in entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    FileAttributes attributes;
                    try
                    {
                        attributes = File.GetAttributes(entry);
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                        // An entry whose attributes cannot be read is dropped before FilesSeen is
                        // incremented.
                        continue;
                    }

                    // Reparse points are skipped whether they are files or directories, so linked
                    // directories are never followed and the walk cannot loop back into folders it
                    // has already visited.
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }

                    if ((attributes & FileAttributes.Directory) != 0)
                    {
                        string name = Path.GetFileName(entry);
                        // These two folder names are excluded at any depth and compared
                        // case-insensitively; matching folders and their contents are never
                        // entered.
                        if (!name.Equals(@"$Recycle.Bin", StringComparison.OrdinalIgnoreCase) &&
                            !name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase))
                        {
                            pending.Push(entry);
                        }

                        continue;
                    }

                    // Skipped names are not counted in FilesSeen, so they never show up in any
                    // total.
                    if (IsSkippedFileName(Path.GetFileName(entry)))
                    {
                        continue;
                    }

                    // FilesSeen is incremented before identification, so it includes unreadable
                    // files too. For example, 10 files with 2 failing and 5 labelled give
                    // FilesSeen 10, Unreadable 2 and Convertible 5.
                    result.FilesSeen++;
                    string? label;
                    try
                    {
                        label = IdentifyFile(entry);
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                        result.Unreadable++;
                        label = null;
                    }

                    if (label is not null)
                    {
                        // GetValueOrDefault yields 0 for a label seen for the first time, so the
                        // first hit stores 1.
                        counts[label] = counts.GetValueOrDefault(label) + 1;
                        result.Convertible++;
                    }

                    // Reports go out at 100, 200 and so on. A count that is not a multiple of 100
                    // reaches the caller only through the returned result.
                    if (result.FilesSeen % 100 == 0)
                    {
                        progress?.Report(Snapshot(result, counts));
                    }
                }
            }
        }, cancellationToken).ConfigureAwait(true);

        return Snapshot(result, counts);
    }

    /// <summary>
    /// Classifies a file from its leading bytes, with container-level probes for formats
    /// that share a signature (OLE and ZIP).
    /// </summary>
    public static string? Identify(
        string path,
        ReadOnlySpan<byte> header,
        ReadOnlySpan<byte> probe)
    {
        // Content wins over the name. A file named x.doc that starts with %PDF is labelled "PDF",
        // and the extension is consulted only when no signature check produces a label.
        string? label = IdentifyHeader(path, header, probe);
        if (label is not null)
        {
            return label;
        }

        return ExtensionLabel(Path.GetExtension(path));
    }

    /// <summary>
    /// Unlike ScanAsync, this does not catch open or read failures, so they reach the caller.
    /// </summary>
    public static string? IdentifyPath(string path)
    {
        return IdentifyFile(path);
    }

    /// <summary>
    /// FileShare.ReadWrite lets the file be opened while another process has it open for writing.
    /// </summary>
    private static string? IdentifyFile(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // A zero-length file has no bytes to inspect, so only its extension can label it.
        if (stream.Length == 0)
        {
            return ExtensionLabel(Path.GetExtension(path));
        }

        // The header is at most 4096 bytes, so the cast to int cannot overflow.
        int headerLength = (int)Math.Min(stream.Length, 4096);
        byte[] headerBuffer = new byte[headerLength];
        int headerRead = stream.Read(headerBuffer, 0, headerLength);
        // The span is trimmed to the bytes actually read, so later checks never see unfilled
        // zeros.
        ReadOnlySpan<byte> header = headerBuffer.AsSpan(0, headerRead);

        ReadOnlySpan<byte> probe = default;
        byte[]? probeBuffer = null;
        // Only container formats need the larger probe. For every other file the probe stays empty
        // and is ignored.
        if (StartsWith(header, OleHeader) || IsZip(header))
        {
            // Rewinding makes the probe start at byte 0, overlapping the header. It reads up to
            // 262144 bytes, so container entry names beyond that window are not seen.
            stream.Position = 0;
            int probeLength = (int)Math.Min(stream.Length, 256 * 1024);
            probeBuffer = new byte[probeLength];
            int probeRead = stream.Read(probeBuffer, 0, probeLength);
            probe = probeBuffer.AsSpan(0, probeRead);
        }

        return Identify(path, header, probe);
    }

    /// <summary>
    /// Checks run in order and the first match wins, so specific signatures must come before
    /// broader ones. A header beginning 00 00 02 00 04 04 05 54 returns "Microsoft Works
    /// spreadsheet" at the earlier check, before the shorter Lotus prefix 00 00 02 00 04 04 could
    /// match it.
    /// </summary>
    private static string? IdentifyHeader(string path, ReadOnlySpan<byte> header, ReadOnlySpan<byte> probe)
    {
        if (header.Length == 0)
        {
            return null;
        }

        if (StartsWithAscii(header, "%PDF"))
        {
            return "PDF";
        }

        if (StartsWith(header, new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A }))
        {
            return "PNG";
        }

        if (StartsWith(header, new byte[] { 0xFF, 0xD8, 0xFF }))
        {
            return "JPEG";
        }

        if (StartsWithAscii(header, "GIF87a") || StartsWithAscii(header, "GIF89a"))
        {
            return "GIF";
        }

        if (StartsWith(header, new byte[] { 0x49, 0x49, 0x2A, 0x00 }) ||
            StartsWith(header, new byte[] { 0x4D, 0x4D, 0x00, 0x2A }))
        {
            return "TIFF";
        }

        // The 12-byte minimum covers the four-byte marker read at offset 8.
        if (header.Length >= 12 && StartsWithAscii(header, "RIFF") && AsciiAt(header, 8, "WEBP"))
        {
            return "WebP";
        }

        string? heif = HeifBrand(header);
        if (heif is not null)
        {
            return heif;
        }

        if (StartsWith(header, new byte[] { 0xFF, 0x57, 0x50, 0x43 }))
        {
            return "WordPerfect";
        }

        if (StartsWithAscii(header, "[ver]") ||
            StartsWith(header, new byte[] { 0x53, 0x5A, 0x44, 0x44, 0x88, 0xF0, 0x27, 0x33 }))
        {
            return "Ami Pro";
        }

        if (StartsWith(header, new byte[] { 0x1A, 0x53, 0x00, 0x00 }))
        {
            return "Samna Word";
        }

        if (StartsWith(header, new byte[] { 0x53, 0x4D, 0x02, 0x01 }))
        {
            return "Ami Draw";
        }

        // ContainsAscii searches anywhere in the header, not just at its start.
        if (StartsWith(header, new byte[] { 0x7F, 0x20, 0x57, 0x53, 0x32, 0x30, 0x30, 0x30 }) ||
            ContainsAscii(header, "# VV #"))
        {
            return "WordStar";
        }

        if (IsWordStarDocumentHeader(header))
        {
            return "WordStar";
        }

        if (StartsWith(header, new byte[] { 0x00, 0x00, 0x02, 0x00, 0x04, 0x04, 0x05, 0x54 }) ||
            StartsWith(header, new byte[] { 0xFF, 0x00, 0x02, 0x00, 0x04, 0x04, 0x05, 0x54 }) ||
            StartsWith(header, new byte[] { 0x0E, 0x57, 0x4B, 0x53 }))
        {
            return "Microsoft Works spreadsheet";
        }

        if (StartsWith(header, new byte[] { 0x20, 0x54, 0x02, 0x00, 0x00, 0x00, 0x05, 0x54, 0x02, 0x00 }))
        {
            return "Microsoft Works database";
        }

        // This two-byte prefix counts only when the extension is empty or one of the listed ones.
        // Otherwise checking continues down the list.
        if (StartsWith(header, new byte[] { 0x01, 0xFE }) && IsWorksDocumentName(path))
        {
            return "Microsoft Works document";
        }

        if (StartsWith(header, new byte[] { 0x00, 0x00, 0x02, 0x00, 0x20, 0x51 }) ||
            StartsWith(header, new byte[] { 0x00, 0x00, 0x02, 0x00, 0x02, 0x10 }))
        {
            return "Quattro Pro";
        }

        if (StartsWith(header, new byte[] { 0x00, 0x00, 0x02, 0x00, 0x04, 0x04 }) ||
            StartsWith(header, new byte[] { 0x00, 0x00, 0x02, 0x00, 0x05, 0x04 }) ||
            StartsWith(header, new byte[] { 0x00, 0x00, 0x02, 0x00, 0x06, 0x04 }) ||
            StartsWith(header, new byte[] { 0x00, 0x00, 0x02, 0x00, 0x07, 0x04 }) ||
            StartsWith(header, new byte[] { 0x00, 0x00, 0x1A, 0x00, 0x00, 0x10 }) ||
            StartsWith(header, new byte[] { 0x00, 0x00, 0x1A, 0x00, 0x02, 0x10 }) ||
            StartsWith(header, new byte[] { 0x00, 0x00, 0x1A, 0x00, 0x03, 0x10 }) ||
            StartsWith(header, new byte[] { 0x00, 0x00, 0x1A, 0x00, 0x05, 0x10 }))
        {
            return "Lotus 1-2-3";
        }

        // This is a catch-all for the shared prefixes left over after the more specific Works,
        // Quattro Pro and Lotus checks above.
        if (StartsWith(header, new byte[] { 0x00, 0x00, 0x02, 0x00 }) ||
            StartsWith(header, new byte[] { 0x00, 0x00, 0x1A, 0x00 }))
        {
            return "Spreadsheet (Lotus 1-2-3 / Quattro Pro)";
        }

        if (StartsWithAscii(header, @"{\rtf"))
        {
            return "Rich Text";
        }

        // OLE and ZIP are checked last because their labels depend on searching the probe rather
        // than the header.
        if (StartsWith(header, OleHeader))
        {
            return IdentifyOle(probe);
        }

        if (IsZip(header))
        {
            return IdentifyZip(probe);
        }

        return null;
    }

    /// <summary>
    /// This method never returns null, so an OLE file is never labelled by its extension. When the
    /// probe is empty, as when Identify is called with a default probe, the generic container label
    /// is returned. Checks run in order, so a probe holding both "WordDocument" and "Workbook" is
    /// labelled Word.
    /// </summary>
    private static string IdentifyOle(ReadOnlySpan<byte> probe)
    {
        if (probe.IsEmpty)
        {
            return "OLE compound document";
        }

        // Latin1 maps each byte to exactly one char, so any byte sequence decodes and ASCII stream
        // names can be searched as text.
        string text = Encoding.Latin1.GetString(probe);
        if (text.Contains("WordDocument", StringComparison.Ordinal))
        {
            return "Microsoft Word";
        }

        if (text.Contains("PowerPoint Document", StringComparison.Ordinal))
        {
            return "Microsoft PowerPoint";
        }

        if (text.Contains("Quattro Pro", StringComparison.Ordinal) ||
            text.Contains("QPW Data", StringComparison.Ordinal))
        {
            return "Quattro Pro";
        }

        if (text.Contains("Microsoft Works", StringComparison.Ordinal) ||
            text.Contains("MSWorks", StringComparison.Ordinal))
        {
            return "Microsoft Works";
        }

        if (text.Contains("Workbook", StringComparison.Ordinal) ||
            text.Contains("Excel.Sheet", StringComparison.Ordinal) ||
            text.Contains("Microsoft Excel", StringComparison.Ordinal) ||
            text.Contains("Biff5", StringComparison.Ordinal) ||
            text.Contains("Biff8", StringComparison.Ordinal))
        {
            return "Microsoft Excel";
        }

        if (text.Contains("Lotus", StringComparison.Ordinal))
        {
            return "Lotus 1-2-3";
        }

        return "OLE compound document";
    }

    /// <summary>
    /// Returns null when no marker is found, which lets Identify fall back to the extension. The
    /// folder prefixes are matched against entry names in the probe, and word/ is tested before xl/
    /// and ppt/.
    /// </summary>
    private static string? IdentifyZip(ReadOnlySpan<byte> probe)
    {
        if (probe.IsEmpty)
        {
            return null;
        }

        string text = Encoding.Latin1.GetString(probe);
        if (text.Contains("word/", StringComparison.Ordinal))
        {
            return "Microsoft Word";
        }

        if (text.Contains("xl/", StringComparison.Ordinal))
        {
            return "Microsoft Excel";
        }

        if (text.Contains("ppt/", StringComparison.Ordinal))
        {
            return "Microsoft PowerPoint";
        }

        // "mimetype" is matched case-insensitively, while "content.xml" must match exactly.
        if (text.Contains("content.xml", StringComparison.Ordinal) ||
            text.Contains("mimetype", StringComparison.OrdinalIgnoreCase))
        {
            return "OpenDocument";
        }

        return null;
    }

    /// <summary>
    /// This expects the four ASCII bytes "ftyp" at offset 4 and takes the brand from bytes 8 to 11.
    /// For example, a brand of "avif" gives "AVIF" and "heic" gives "HEIC / HEIF". Any other brand
    /// gives null, so checking continues.
    /// </summary>
    private static string? HeifBrand(ReadOnlySpan<byte> header)
    {
        if (header.Length < 12 || !AsciiAt(header, 4, "ftyp"))
        {
            return null;
        }

        string brand = Encoding.ASCII.GetString(header.Slice(8, 4));
        if (brand.StartsWith("avi", StringComparison.OrdinalIgnoreCase))
        {
            return "AVIF";
        }

        if (brand.StartsWith("hei", StringComparison.OrdinalIgnoreCase) ||
            brand.StartsWith("mif", StringComparison.OrdinalIgnoreCase) ||
            brand.Equals("hevc", StringComparison.OrdinalIgnoreCase))
        {
            return "HEIC / HEIF";
        }

        return null;
    }

    /// <summary>
    /// At least 128 bytes are required because the last three bytes checked sit at offsets 125 to
    /// 127.
    /// </summary>
    private static bool IsWordStarDocumentHeader(ReadOnlySpan<byte> header)
    {
        return header.Length >= 128 &&
               header[0] == 0x1D &&
               header[1] == 0x7D &&
               header[2] == 0x00 &&
               header[3] == 0x00 &&
               header[125] == 0x7D &&
               header[126] == 0x00 &&
               header[127] == 0x1D;
    }

    /// <summary>
    /// Path.GetExtension includes the leading dot. Lower-casing with the invariant culture makes
    /// ".PDF" match ".pdf". A null, empty or unlisted extension yields null, so the file gets no
    /// label.
    /// </summary>
    private static string? ExtensionLabel(string? extension)
    {
        if (string.IsNullOrEmpty(extension))
        {
            return null;
        }

        return extension.ToLowerInvariant() switch
        {
            ".wpd" => "WordPerfect",
            ".wpg" or ".wgp" or ".shw" => "WordPerfect graphic",
            ".123" or ".wk1" or ".wk2" or ".wk3" or ".wk4" or ".wkb" or ".wks" or ".wku" => "Lotus 1-2-3",
            ".qpw" or ".wq1" or ".wq2" or ".wb" or ".wb1" or ".wb2" or ".wb3" => "Quattro Pro",
            ".sam" or ".sm" or ".sdw" => "Ami Pro",
            ".ws" or ".ws2" or ".wsd" or ".wst" or ".ws3" or ".ws4" or ".ws5" or ".ws6" or ".ws7" or ".ws8" => "WordStar",
            ".wps" or ".wpt" or ".wp" => "Microsoft Works document",
            ".ks" or ".xlr" => "Microsoft Works spreadsheet",
            ".wdb" => "Microsoft Works database",
            ".doc" or ".docx" or ".dot" or ".odt" or ".lwp" or ".hwp" or ".602" or ".cwk" or ".fodt" or ".abw" or ".pages" => "Word document",
            ".rtf" => "Rich Text",
            ".xls" or ".xlsx" or ".xlsm" or ".ods" or ".dif" or ".slk" or ".et" or ".fods" or ".numbers" or ".sdc" or ".stc" or ".sxc" => "Spreadsheet",
            ".csv" or ".dbf" => "CSV / database table",
            ".ppt" or ".pptx" or ".odp" or ".pps" or ".ppsx" or ".sxi" or ".fodp" or ".key" => "PowerPoint / presentation",
            ".pdf" => "PDF",
            ".txt" or ".log" or ".tex" or ".ltx" or ".latex" => "Plain text",
            ".html" or ".htm" => "HTML",
            ".jpg" or ".jpeg" or ".jfif" => "JPEG",
            ".png" => "PNG",
            ".gif" => "GIF",
            ".bmp" => "BMP",
            ".tif" or ".tiff" => "TIFF",
            ".webp" => "WebP",
            ".heic" or ".heif" => "HEIC / HEIF",
            ".avif" => "AVIF",
            ".psd" or ".tga" or ".ico" or ".jp2" or ".pbm" or ".pgm" or ".ppm" or ".svg" or ".svgz" => "Image",
            ".cr2" or ".cr3" or ".nef" or ".arw" or ".dng" or ".raf" or ".orf" or ".rw2" or ".pef" or ".srw" or ".raw" => "Camera RAW",
            ".mp3" or ".m4a" or ".aac" or ".wav" or ".flac" or ".ogg" or ".opus" or ".wma" or ".aiff" or ".aif" or ".ac3" or ".amr" or ".mka" => "Audio",
            ".mp4" or ".mov" or ".m4v" or ".avi" or ".mkv" or ".wmv" or ".flv" or ".webm" or ".mpeg" or ".mpg" or ".m2ts" or ".ts" or ".3gp" => "Video",
            ".vsd" or ".vsdx" or ".vdx" or ".vsdm" or ".vstx" or ".vss" or ".vst" or ".cdr" or ".cmx" or ".pub" or ".dxf" or ".eps" or ".emf" or ".wmf" or ".emz" or ".wmz" or ".cgm" or ".p65" or ".pm" or ".pm6" or ".evtarel" or ".qxd" or ".qxt" or ".zmf" or ".fh" or ".fh1" or ".fh2" or ".fh3" or ".fh4" or ".fh5" or ".fh6" or ".fh7" or ".fh8" or ".fh9" or ".fh10" or ".fh11" or ".sda" or ".sxd" => "Drawing",
            ".xps" or ".oxps" => "XPS",
            ".pcl" or ".prn" or ".pxl" or ".px3" or ".hp" or ".hp2" or ".hp3" or ".hpp" => "PCL print stream",
            ".dvi" => "TeX DVI",
            ".str" => "DataPerfect",
            ".nb" => "WordPerfect Notebook",
            _ => null
        };
    }

    /// <summary>
    /// This signature is shared by IdentifyFile, which uses it to decide whether to read the probe,
    /// and by IdentifyHeader, which uses it to route to IdentifyOle.
    /// </summary>
    private static readonly byte[] OleHeader = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

    /// <summary>
    /// Returns a new object with a new list, so a reported result does not change as the scan
    /// continues. The breakdown is sorted by count descending, then by label ignoring case. For
    /// example, counts {PDF:3, JPEG:3, Word:5} give Word 5, JPEG 3, PDF 3.
    /// </summary>
    private static ConvertibleDiscoveryResult Snapshot(
        ConvertibleDiscoveryResult result,
        Dictionary<string, int> counts)
    {
        return new ConvertibleDiscoveryResult
        {
            FilesSeen = result.FilesSeen,
            Unreadable = result.Unreadable,
            Convertible = result.Convertible,
            Breakdown = counts
                .OrderByDescending(pair => pair.Value)
                .ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .Select(pair => new ConvertibleFileCount(pair.Key, pair.Value))
                .ToList()
        };
    }

    /// <summary>
    /// A missing extension also qualifies, so an extensionless file with the matching prefix is
    /// still labelled a Works document.
    /// </summary>
    private static bool IsWorksDocumentName(string path)
    {
        string extension = Path.GetExtension(path);
        return string.IsNullOrEmpty(extension) ||
               extension.Equals(".wps", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".wpt", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".wp", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".doc", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSkippedFileName(string name)
    {
        return name.Equals("thumbs.db", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("ehthumbs.db", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Three ZIP record signatures are accepted, each starting with the same two bytes.
    /// </summary>
    private static bool IsZip(ReadOnlySpan<byte> header)
    {
        return StartsWith(header, new byte[] { 0x50, 0x4B, 0x03, 0x04 }) ||
               StartsWith(header, new byte[] { 0x50, 0x4B, 0x05, 0x06 }) ||
               StartsWith(header, new byte[] { 0x50, 0x4B, 0x07, 0x08 });
    }

    /// <summary>
    /// A header shorter than the prefix returns false instead of slicing out of range.
    /// </summary>
    private static bool StartsWith(ReadOnlySpan<byte> header, ReadOnlySpan<byte> prefix)
    {
        return header.Length >= prefix.Length && header.Slice(0, prefix.Length).SequenceEqual(prefix);
    }

    private static bool StartsWithAscii(ReadOnlySpan<byte> header, string text)
    {
        return AsciiAt(header, 0, text);
    }

    /// <summary>
    /// Each char is cast to a byte and compared by position. The length guard first makes a short
    /// header return false.
    /// </summary>
    private static bool AsciiAt(ReadOnlySpan<byte> header, int offset, string text)
    {
        if (header.Length < offset + text.Length)
        {
            return false;
        }

        for (int index = 0; index < text.Length; index++)
        {
            if (header[offset + index] != (byte)text[index])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The text is converted to bytes on every call and found with a span search over the whole
    /// header.
    /// </summary>
    private static bool ContainsAscii(ReadOnlySpan<byte> header, string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        return header.IndexOf(bytes) >= 0;
    }
}
