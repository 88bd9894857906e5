/*
 * Writes image keywords, an optional title and a place name as an XMP packet. The packet always
 * goes to a sidecar file next to the image and, for JPEG files, also inside the image. Write picks
 * a strategy from the extension with GetStrategy, builds the packet with BuildXmpXml, and saves
 * the sidecar first. It then tries TryEmbedJpegXmp when the strategy allows embedding. Errors come
 * back in the result object instead of being thrown, and WriteMany runs Write over many files in
 * order, with progress and cancellation.
 */
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace GalroVik.Preview.Services;

/// <summary>
/// Input for one image: PlaceName is added both as a keyword and as its own element, and Title
/// becomes the XMP title.
/// </summary>
internal sealed class LibraryImageTagWriteRequest
{
    public required string AbsolutePath { get; init; }

    public required string RelativePath { get; init; }

    public string? PlaceName { get; init; }

    public string? Title { get; init; }

    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
}

internal sealed class LibraryImageTagWriteResult
{
    public required string AbsolutePath { get; init; }

    public string? SidecarPath { get; init; }

    public bool Embedded { get; init; }

    public LibraryTagWriteStrategy Strategy { get; init; }

    public string? Error { get; init; }

    /// <summary>
    /// True only when there is no error and there is either a sidecar path or an embedded packet;
    /// Write sets SidecarPath only on its success path.
    /// </summary>
    public bool Succeeded => Error == null && (SidecarPath != null || Embedded);
}

/// <summary>
/// Writes XMP tags. Library policy: <b>never</b> embed into HEIC/HEIF/AVIF;
/// default all image types to the <c>.xmp</c> sidecar. Only JPEG and TIFF get optional embed + sidecar.
/// </summary>
internal static class LibraryImageTagWriter
{
    /// <summary>
    /// HEIC, HEIF and AVIF are checked first, so they can never reach the embed branch; an
    /// extension without a dot, such as 'jpg', is normalized first.
    /// </summary>
    public static LibraryTagWriteStrategy GetStrategy(string extension)
    {
        var ext = NormalizeExtension(extension);
        if (NeverEmbedExtensions.Contains(ext))
        {
            return LibraryTagWriteStrategy.SidecarOnly;
        }

        if (EmbedSafeExtensions.Contains(ext))
        {
            return LibraryTagWriteStrategy.EmbedAndSidecar;
        }

        return LibraryTagWriteStrategy.SidecarOnly;
    }

    /// <summary>
    /// Descriptive text only; the actual behaviour comes from GetStrategy and TryEmbedJpegXmp.
    /// </summary>
    public static string DescribeFormatPolicy() =>
        "Sidecar .xmp (default): HEIC/HEIF/AVIF, PNG, GIF, BMP, WEBP, ICO, and unknown formats. " +
        "Embed + sidecar: JPEG/JFIF and TIFF. HEIC is never modified in-place.";

    public static string BuildXmpXml(LibraryImageTagWriteRequest request)
    {
        // The place name is merged into the keyword bag, so it appears both as a subject tag and
        // as placeName.
        var tags = NormalizeTags(request.Tags, request.PlaceName);
        var bag = new XElement(Rdf + "Bag");
        foreach (var tag in tags)
        {
            bag.Add(new XElement(Rdf + "li", tag));
        }

        // The empty rdf:about marks the packet as describing its own file. MetadataDate is the UTC
        // write time in round-trip format, so each write produces a different packet even when the
        // tags are the same.
        var description = new XElement(Rdf + "Description",
            new XAttribute(Rdf + "about", ""),
            new XAttribute(XNamespace.Xmlns + "dc", Dc.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "xmp", Xmp.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "evtarel", Evtarel.NamespaceName),
            new XElement(Dc + "subject", bag),
            new XElement(Xmp + "MetadataDate", DateTimeOffset.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture)),
            new XElement(Evtarel + "source", "Filecite"));

        if (!string.IsNullOrWhiteSpace(request.Title))
        {
            // The title is stored as a language alternative tagged x-default, the form XMP uses
            // for dc:title.
            description.Add(new XElement(Dc + "title",
                new XElement(Rdf + "Alt",
                    new XElement(Rdf + "li", new XAttribute(XNamespace.Xml + "lang", "x-default"), request.Title.Trim()))));
        }

        if (!string.IsNullOrWhiteSpace(request.PlaceName))
        {
            description.Add(new XElement(Evtarel + "placeName", request.PlaceName.Trim()));
        }

        var root = new XElement(X + "xmpmeta",
            new XAttribute(XNamespace.Xmlns + "x", X.NamespaceName),
            new XAttribute(X + "xmptk", "Filecite"),
            new XElement(Rdf + "RDF",
                new XAttribute(XNamespace.Xmlns + "rdf", Rdf.NamespaceName),
                description));

        var document = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            root);

        var sb = new StringBuilder();
        // The xpacket wrapper lines surround the XML, and the begin attribute holds the U+FEFF
        // character; formatting is disabled so the XML itself is one line between the wrapper
        // lines.
        sb.AppendLine("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>");
        sb.Append(document.ToString(SaveOptions.DisableFormatting));
        sb.AppendLine();
        sb.Append("<?xpacket end=\"w\"?>");
        return sb.ToString();
    }

    public static LibraryImageTagWriteResult Write(LibraryImageTagWriteRequest request, bool preferSidecarOnly = false)
    {
        // A missing file yields an error result without writing any sidecar.
        if (string.IsNullOrWhiteSpace(request.AbsolutePath) || !File.Exists(request.AbsolutePath))
        {
            return new LibraryImageTagWriteResult
            {
                AbsolutePath = request.AbsolutePath ?? "",
                Strategy = LibraryTagWriteStrategy.SidecarOnly,
                Error = "File not found."
            };
        }

        var extension = Path.GetExtension(request.AbsolutePath);
        // preferSidecarOnly overrides the extension policy for the file.
        var strategy = preferSidecarOnly
            ? LibraryTagWriteStrategy.SidecarOnly
            : GetStrategy(extension);

        try
        {
            var xmp = BuildXmpXml(request);
            var sidecarPath = GetSidecarPath(request.AbsolutePath);
            // The sidecar is written before any embed attempt, replacing an existing one, as UTF-8
            // without a byte order mark.
            File.WriteAllText(sidecarPath, xmp, new UTF8Encoding(false));

            var embedded = false;
            if (strategy == LibraryTagWriteStrategy.EmbedAndSidecar)
            {
                // For TIFF the strategy allows embedding but TryEmbedJpegXmp returns false, so
                // Embedded stays false and only the sidecar holds the tags.
                embedded = TryEmbedJpegXmp(request.AbsolutePath, xmp);
            }

            return new LibraryImageTagWriteResult
            {
                AbsolutePath = request.AbsolutePath,
                SidecarPath = sidecarPath,
                Embedded = embedded,
                Strategy = strategy
            };
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown while embedding after the sidecar was saved,
            // gives a result with no SidecarPath, so Succeeded is false even if a sidecar exists
            // on disk.
            return new LibraryImageTagWriteResult
            {
                AbsolutePath = request.AbsolutePath,
                Strategy = strategy,
                Error = ex.Message
            };
        }
    }

    public static IReadOnlyList<LibraryImageTagWriteResult> WriteMany(
        IEnumerable<LibraryImageTagWriteRequest> requests,
        bool preferSidecarOnly,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var list = requests.ToList();
        var results = new List<LibraryImageTagWriteResult>(list.Count);
        for (var i = 0; i < list.Count; i++)
        {
            // Cancellation is checked before each file, and the throw discards the results
            // gathered so far, since the list is never returned.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report($"Writing tags… {i + 1}/{list.Count}");
            results.Add(Write(list[i], preferSidecarOnly));
        }

        return results;
    }

    /// <summary>
    /// Appends rather than replaces the extension: photo.jpg becomes photo.jpg.xmp, so photo.jpg
    /// and photo.png get separate sidecars.
    /// </summary>
    public static string GetSidecarPath(string absolutePath) => absolutePath + ".xmp";

    internal static bool TryEmbedJpegXmp(string absolutePath, string xmpXml)
    {
        var ext = NormalizeExtension(Path.GetExtension(absolutePath)).ToLowerInvariant();
        if (ext != ".jpg" && ext != ".jpeg" && ext != ".jfif")
        {
            return false;
        }

        var bytes = File.ReadAllBytes(absolutePath);
        // Requires the JPEG start-of-image marker FF D8 at the very front.
        if (bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8)
        {
            return false;
        }

        // If the XMP identifier occurs anywhere in the file, nothing is embedded, so an existing
        // packet is neither replaced nor duplicated.
        if (ContainsXmpApp1(bytes))
        {
            return false;
        }

        // The APP1 payload is the XMP namespace identifier, a NUL byte, then the packet as UTF-8.
        var header = Encoding.UTF8.GetBytes("http://ns.adobe.com/xap/1.0/\0" + xmpXml);
        // The two-byte segment length counts itself plus the payload and cannot exceed 65535, so
        // larger packets stay in the sidecar only.
        if (header.Length + 2 > 65535)
        {
            return false;
        }

        var segment = new byte[4 + header.Length];
        segment[0] = 0xFF;
        segment[1] = 0xE1;
        // The length is stored big-endian: a 1000-byte payload gives 1002 = 0x03EA, written as 03
        // then EA.
        var length = header.Length + 2;
        segment[2] = (byte)(length >> 8);
        segment[3] = (byte)(length & 0xFF);
        Buffer.BlockCopy(header, 0, segment, 4, header.Length);

        // The new segment goes right after the start-of-image marker, ahead of every existing
        // segment; the rest of the file is copied unchanged.
        var output = new byte[bytes.Length + segment.Length];
        output[0] = 0xFF;
        output[1] = 0xD8;
        Buffer.BlockCopy(segment, 0, output, 2, segment.Length);
        Buffer.BlockCopy(bytes, 2, output, 2 + segment.Length, bytes.Length - 2);

        // The image is overwritten in place with the whole new byte array.
        File.WriteAllBytes(absolutePath, output);
        return true;
    }

    private static bool ContainsXmpApp1(byte[] jpeg)
    {
        var marker = Encoding.ASCII.GetBytes("http://ns.adobe.com/xap/1.0/");
        // Scans every byte of the file, image data included, not just the header segments.
        return IndexOf(jpeg, marker) >= 0;
    }

    private static int IndexOf(byte[] haystack, byte[] needle)
    {
        // Plain byte-by-byte search that returns the first match offset, or -1, including when the
        // needle is longer than the haystack.
        for (var i = 0; i <= haystack.Length - needle.Length; i++)
        {
            var match = true;
            for (var j = 0; j < needle.Length; j++)
            {
                if (haystack[i + j] != needle[j])
                {
                    match = false;
                    break;
                }
            }

            if (match)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Tags are trimmed and cut to 64 characters, then trimmed again, and blanks are dropped.
    /// Case-insensitive duplicates collapse to the first spelling. The place name is added without
    /// the 64-character cut, and the result is sorted ignoring case.
    /// </summary>
    private static List<string> NormalizeTags(IReadOnlyList<string> tags, string? placeName)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var tag in tags)
        {
            if (!string.IsNullOrWhiteSpace(tag))
            {
                var trimmed = tag.Trim();
                if (trimmed.Length > 64)
                {
                    trimmed = trimmed[..64].Trim();
                }

                if (trimmed.Length > 0)
                {
                    set.Add(trimmed);
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(placeName))
        {
            set.Add(placeName.Trim());
        }

        return set.OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static string NormalizeExtension(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
        {
            return "";
        }

        return extension.StartsWith('.') ? extension : "." + extension;
    }

    /// <summary>
    /// These are the XML namespaces used in the packet; Evtarel holds the library's own source and
    /// placeName elements.
    /// </summary>
    private static readonly XNamespace X = "adobe:ns:meta/";
    private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace Xmp = "http://ns.adobe.com/xap/1.0/";
    private static readonly XNamespace Evtarel = "https://learn.example/ns/conversion-library/1.0/";
    /// <summary>
    /// These formats qualify for the embed strategy, but only the JPEG extensions are actually
    /// embedded by TryEmbedJpegXmp.
    /// </summary>
    private static readonly HashSet<string> EmbedSafeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jfif", ".tif", ".tiff"
    };

    private static readonly HashSet<string> NeverEmbedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".heic", ".heif", ".avif"
    };
}
