/*
 * Fills empty picture frames in a DOCX with images recovered from OLE objects. Patch reads
 * word/document.xml and its relationships part, finds empty a:blip elements with FindEmptyFrames,
 * turns metafiles into PNG in PrepareImages, and pairs images with frames in AssignImagesToFrames.
 * It then splices r:embed blips into the XML string by character offset. The relationships, new
 * media parts and content-type defaults are written by reopening the archive in Update mode after
 * the read-only handle is closed. CountEmptyPictureFrames applies the same empty-blip test without
 * changing the file.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Embed MS Works / OLE image objects into a DOCX whose picture frames were left empty. We patch
/// frame-by-frame (each top-level drawing has its own <c>wp:extent</c>, so no cross-frame scaling
/// mismatch) and prefer PNG over WMF.
/// </summary>
public static class WorksOleDocxImagePatcher
{
    /// <summary>
    /// Used both to find existing Relationship elements and to create new ones, so added entries
    /// share the root's namespace.
    /// </summary>
    private static readonly XNamespace RelNs = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// Any <c>&lt;a:blip&gt;</c> element, self-closing or with an empty body; <see cref="IsEmptyBlip"/>
    /// decides whether it lacks <c>r:embed</c>/<c>r:link</c>.
    /// </summary>
    private static readonly Regex AnyBlipRegex = new(
        "<a:blip\\b[^>]*/>|<a:blip\\b[^>]*>\\s*</a:blip>",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>One <c>w:drawing</c> … <c>a:blip/</c> … <c>/w:drawing</c> unit (non-nested in practice).</summary>
    private static readonly Regex DrawingExtentRegex = new(
        "<w:drawing>.*?<wp:extent[^>]*\\bcx=\"(\\d+)\"[^>]*\\bcy=\"(\\d+)\"[^>]*/>.*?<a:blip(\\s[^>]*)?\\s*/?>.*?</w:drawing>",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>Number of <c>&lt;a:blip&gt;</c> elements in document.xml that carry no relationship.</summary>
    public static int CountEmptyPictureFrames(string docxPath)
    {
        // Opened read-only; a package with no document.xml reports 0 rather than throwing.
        using var zip = ZipFile.Open(docxPath, ZipArchiveMode.Read);
        var docEntry = zip.GetEntry("word/document.xml");
        if (docEntry is null)
            return 0;

        using var reader = new StreamReader(docEntry.Open(), Encoding.UTF8);
        var documentXml = reader.ReadToEnd();
        var count = 0;
        // Counts every empty blip in the document, wrapped in w:drawing or not. This can exceed
        // the number of frames Patch fills, because FindEmptyFrames prefers drawing-wrapped blips.
        foreach (Match blip in AnyBlipRegex.Matches(documentXml))
        {
            if (IsEmptyBlip(blip.Value))
                count++;
        }

        return count;
    }

    /// <summary>
    /// Returns how many frames received an image. It returns 0 when there are no images, the file
    /// is absent, document.xml is absent, no empty frame exists, or nothing could be assigned. Zip
    /// and XML parse errors propagate to the caller.
    /// </summary>
    public static int Patch(
        string docxPath,
        IReadOnlyList<WorksOleExtractedImage> images,
        Action<string>? log = null)
    {
        if (images.Count == 0 || !File.Exists(docxPath))
            return 0;

        log?.Invoke($"OLE DOCX patch: {images.Count} recovered image(s) available for {Path.GetFileName(docxPath)}");

        string documentXml;
        string relsXml;
        // Both parts are read inside this block so the read handle is released before the same
        // file is reopened for Update below.
        using (var zip = ZipFile.Open(docxPath, ZipArchiveMode.Read))
        {
            var docEntry = zip.GetEntry("word/document.xml");
            if (docEntry is null)
                return 0;

            using (var reader = new StreamReader(docEntry.Open(), Encoding.UTF8))
                documentXml = reader.ReadToEnd();

            var relsEntry = zip.GetEntry("word/_rels/document.xml.rels");
            if (relsEntry is null)
            {
                // When the package has no relationships part, an empty Relationships document in
                // the package namespace is used. ReplaceEntry later creates the part.
                relsXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"></Relationships>";
            }
            else
            {
                using var relsReader = new StreamReader(relsEntry.Open(), Encoding.UTF8);
                relsXml = relsReader.ReadToEnd();
            }
        }

        var frames = FindEmptyFrames(documentXml);
        if (frames.Count == 0)
        {
            log?.Invoke("OLE DOCX patch: no empty picture frames found");
            return 0;
        }

        log?.Invoke($"OLE DOCX patch: {frames.Count} empty frame(s) in document.xml");

        // Assignments refer to the prepared images, so the embedded bytes and extension may be the
        // PNG rather than the recovered metafile.
        var prepared = PrepareImages(images, log);
        var assignments = AssignImagesToFrames(frames, prepared);
        if (assignments.Count == 0)
            return 0;

        var relDoc = XDocument.Parse(relsXml);
        var relRoot = relDoc.Root ?? new XElement(RelNs + "Relationships");
        if (relDoc.Root is null)
            relDoc.Add(relRoot);

        // New ids continue after the largest numeric suffix already present. For example, rId1 and
        // rId7 yield rId8, so added ids cannot collide.
        var nextRelId = NextRelationshipId(relRoot);
        // Continues after the highest existing imageN target. For example, media/image3.png gives
        // image4.
        var nextMediaIndex = NextMediaIndex(relRoot);
        var addedParts = new List<(string Path, byte[] Bytes, string RelId)>();
        var mediaTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var patchedDoc = documentXml;
        var replaced = 0;

        // Rewrite blips back-to-front so earlier (lower-index) offsets stay valid.
        foreach (var assignment in assignments.OrderByDescending(a => a.FrameIndex))
        {
            // Ids and media names are handed out in descending frame order, so the last frame in
            // the document gets the lowest new rId.
            var frame = frames[assignment.FrameIndex];
            var image = assignment.Image;
            var relId = $"rId{nextRelId++}";
            // Extension keeps its leading dot, so index 4 with ".png" produces image4.png.
            var mediaTarget = $"image{nextMediaIndex++}{image.Extension}";
            var mediaPath = $"word/media/{mediaTarget}";

            relRoot.Add(new XElement(
                RelNs + "Relationship",
                new XAttribute("Id", relId),
                new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image"),
                new XAttribute("Target", $"media/{mediaTarget}")));
            addedParts.Add((mediaPath, image.ImageBytes, relId));
            // Keyed without the dot; several images with the same extension collapse to one
            // Default entry.
            mediaTypes[image.Extension.TrimStart('.')] = image.ContentType;

            // The replacement is self-closing and carries only r:embed, so other attributes on the
            // original blip are dropped. The r prefix must already be declared in document.xml.
            var embed = $"<a:blip r:embed=\"{relId}\"/>";
            // Offsets come from the original string. Descending order keeps every earlier offset
            // unchanged by this splice.
            patchedDoc = patchedDoc[..frame.BlipStart] + embed + patchedDoc[(frame.BlipStart + frame.BlipLength)..];
            replaced++;
            log?.Invoke($"OLE DOCX patch: frame[{assignment.FrameIndex}] {frame.Cx}x{frame.Cy} EMU <- {image.StoragePath} ({image.Extension})");
        }

        using (var zip = ZipFile.Open(docxPath, ZipArchiveMode.Update))
        {
            // Both XML parts are written whole through ReplaceEntry. The relationships part is
            // serialized without formatting.
            ReplaceEntry(zip, "word/document.xml", Encoding.UTF8.GetBytes(patchedDoc));
            ReplaceEntry(zip, "word/_rels/document.xml.rels", Encoding.UTF8.GetBytes(relDoc.ToString(SaveOptions.DisableFormatting)));

            foreach (var (path, bytes, _) in addedParts)
                ReplaceEntry(zip, path, bytes);

            // Adds only missing Default entries for the extensions actually embedded; existing
            // entries are left as they are.
            EnsureContentTypeDefaults(zip, mediaTypes);
        }

        log?.Invoke($"OLE DOCX patch: wrote {replaced} image part(s)");
        return replaced;
    }

    /// <summary>
    /// Prefer a single <c>&lt;w:drawing&gt;</c> block per frame (stable extent + blip). Falls back to bare
    /// <c>&lt;a:blip/&gt;</c> matches for legacy series shapes without a drawing wrapper.
    /// </summary>
    private static List<EmptyFrame> FindEmptyFrames(string documentXml)
    {
        // Frame indices equal list positions, which AssignImagesToFrames and Patch use to look
        // frames up.
        var frames = new List<EmptyFrame>();

        foreach (Match drawing in DrawingExtentRegex.Matches(documentXml))
        {
            // Only the first blip inside a drawing is tested. If it already has a relationship,
            // the whole drawing is skipped.
            var blip = AnyBlipRegex.Match(drawing.Value);
            if (!blip.Success || !IsEmptyBlip(blip.Value))
                continue;

            var cx = long.Parse(drawing.Groups[1].Value, CultureInfo.InvariantCulture);
            var cy = long.Parse(drawing.Groups[2].Value, CultureInfo.InvariantCulture);
            // The absolute offset in document.xml is the drawing's offset plus the blip's offset
            // within the drawing match.
            var blipStart = drawing.Index + blip.Index;
            frames.Add(new EmptyFrame(frames.Count, cx, cy, blipStart, blip.Length));
        }

        // The fallback runs only when no drawing-wrapped empty frame was found. Its frames get a
        // 1x1 extent, so their ratio is 1.0 and their area is tiny.
        if (frames.Count == 0)
        {
            foreach (Match blip in AnyBlipRegex.Matches(documentXml))
            {
                if (!IsEmptyBlip(blip.Value))
                    continue;

                frames.Add(new EmptyFrame(frames.Count, 1, 1, blip.Index, blip.Length));
            }
        }

        return frames;
    }

    /// <summary>True for an <c>&lt;a:blip/&gt;</c> with no relationship attribute (OLE shell with no media).</summary>
    private static bool IsEmptyBlip(string blipXml) =>
        !blipXml.Contains("r:embed=", StringComparison.Ordinal) &&
        !blipXml.Contains("r:link=", StringComparison.Ordinal);

    /// <summary>
    /// Rasterize WMF/EMF to PNG via GDI+. When rasterizing fails the original metafile is embedded as is.
    /// </summary>
    private static List<WorksOleExtractedImage> PrepareImages(
        IReadOnlyList<WorksOleExtractedImage> images,
        Action<string>? log)
    {
        // Output keeps input order and count, so position i in prepared corresponds to input image
        // i.
        var prepared = new List<WorksOleExtractedImage>(images.Count);
        foreach (var image in images)
        {
            // The match is exact and case-sensitive, so ".WMF" passes through unrasterized.
            if (image.Extension is ".wmf" or ".emf")
            {
                var png = TryRasterizeMetafileToPng(image.ImageBytes, image.WidthHimetric, image.HeightHimetric);
                if (png is not null)
                {
                    // The rasterized copy keeps the original storage path, ProgId and HIMETRIC
                    // size, so scoring still uses the source dimensions.
                    prepared.Add(new WorksOleExtractedImage(
                        image.StoragePath,
                        image.ProgId,
                        png,
                        ".png",
                        "image/png",
                        image.WidthHimetric,
                        image.HeightHimetric));
                    continue;
                }

                // On failure the unchanged metafile is added below with its own extension and
                // content type.
                log?.Invoke($"OLE DOCX patch: GDI rasterize failed for {image.StoragePath}; embedding {image.Extension}");
            }

            prepared.Add(image);
        }

        return prepared;
    }

    /// <summary>
    /// Each empty frame gets the recovered image whose native aspect ratio and size are closest to the
    /// frame <c>wp:extent</c> (one HIMETRIC unit is 360 EMU). Falls back to greedy index matching for leftovers.
    /// </summary>
    private static List<(int FrameIndex, WorksOleExtractedImage Image)> AssignImagesToFrames(
        IReadOnlyList<EmptyFrame> frames,
        IReadOnlyList<WorksOleExtractedImage> images)
    {
        var assignments = new List<(int, WorksOleExtractedImage)>();
        // Used flags stop any image or frame from being assigned twice across both matching
        // passes.
        var used = new bool[images.Count];
        var usedFrame = new bool[frames.Count];

        // Build all pair scores, then match globally best-first (not per-frame sweeps).
        var pairs = new List<(int FrameIndex, int ImageIndex, double Score)>();
        for (var f = 0; f < frames.Count; f++)
        {
            // A zero-height frame is treated as square rather than dividing by zero.
            var frameRatio = frames[f].Cy == 0 ? 1.0 : (double)frames[f].Cx / frames[f].Cy;
            for (var i = 0; i < images.Count; i++)
            {
                var ratioDiff = Math.Abs(frameRatio - images[i].AspectRatio);
                var frameArea = Math.Max(1.0, (double)frames[f].Cx * frames[f].Cy);
                // Image area is converted to square EMU at 360 per HIMETRIC; a zero side is
                // treated as 1. Example: a 3600000x1800000 EMU frame and a 10000x5000 HIMETRIC
                // image both have area 6.48e12. Their ratios are both 2.0, so the pair scores 0.
                var imageArea = Math.Max(1.0, (double)Math.Abs(images[i].WidthHimetric) * Math.Max(1, Math.Abs(images[i].HeightHimetric))) * 360.0 * 360.0;
                // Log difference measures relative size: a tenfold area gap gives ln 10 ≈ 2.3,
                // which adds about 0.35 to the score.
                var areaRatio = Math.Abs(Math.Log(frameArea + 1.0) - Math.Log(imageArea + 1.0));
                // Aspect dominates: a ratio gap of 0.4 alone reaches a score of 4.0.
                var score = ratioDiff * 10.0 + areaRatio * 0.15;
                pairs.Add((f, i, score));
            }
        }

        // OrderBy is stable, so equal scores are taken in frame-then-image order.
        foreach (var pair in pairs.OrderBy(p => p.Score))
        {
            if (usedFrame[pair.FrameIndex] || used[pair.ImageIndex])
                continue;
            // Here the count is below the minimum whenever both a free frame and a free image
            // remain. So pairs scoring above 4.0 are never taken in this loop and can only be
            // filled by the index-order pass below.
            if (pair.Score > 4.0 && assignments.Count < Math.Min(frames.Count, images.Count))
                continue;

            usedFrame[pair.FrameIndex] = true;
            used[pair.ImageIndex] = true;
            assignments.Add((pair.FrameIndex, images[pair.ImageIndex]));
        }

        // Leftover frames, in ascending order, take the lowest unused image indices. Once images
        // run out, the remaining frames stay empty.
        var nextImage = 0;
        for (var f = 0; f < frames.Count; f++)
        {
            if (usedFrame[f])
                continue;
            while (nextImage < images.Count && used[nextImage])
                nextImage++;
            if (nextImage >= images.Count)
                break;

            usedFrame[f] = true;
            used[nextImage] = true;
            assignments.Add((f, images[nextImage]));
            nextImage++;
        }

        // The list is ordered by match quality, then by frame; Patch sorts it itself.
        return assignments;
    }

    /// <summary>Rasterize WMF/EMF bytes to PNG via <see cref="Metafile"/>. Null if GDI+ cannot decode.</summary>
    internal static byte[]? TryRasterizeMetafileToPng(byte[] metafileBytes, int widthHimetric, int heightHimetric)
    {
        // Any exception from decoding, sizing or drawing yields null, and the caller embeds the
        // metafile unchanged.
        try
        {
            using var ms = new MemoryStream(metafileBytes);
            using var mf = new Metafile(ms);
            var header = mf.GetMetafileHeader();
            // Header bounds are used only when a HIMETRIC side is unknown, floored to 1 so
            // clamping has a positive input.
            var boundsW = Math.Max(1, header.Bounds.Width);
            var boundsH = Math.Max(1, header.Bounds.Height);

            // Target DPI for the raster, clamped so we never ballon to multi-megapixel artifacts.
            const int targetDpi = 150;
            const int minSide = 64;
            const int maxSide = 2400;

            // 2540 HIMETRIC make one inch. For example, 10000 HIMETRIC at 150 DPI is 590.55, which
            // rounds to 591 pixels, then is clamped into 64..2400.
            var w = widthHimetric > 0
                ? Math.Clamp((int)Math.Round(widthHimetric * (double)targetDpi / 2540.0), minSide, maxSide)
                : Math.Clamp(boundsW, minSide, maxSide);
            var h = heightHimetric > 0
                ? Math.Clamp((int)Math.Round(heightHimetric * (double)targetDpi / 2540.0), minSide, maxSide)
                : Math.Clamp(boundsH, minSide, maxSide);

            // Preserve metafile aspect ratio when HIMETRIC is available (metafile Bounds can disagree).
            if (widthHimetric > 0 && heightHimetric > 0)
            {
                // Clamping can distort the ratio. Example: 200000x5000 HIMETRIC gives 2400x295, an
                // aspect of 8.14 against 40. The height becomes max(64, round(2400/40)), which is
                // 64.
                var targetAspect = (double)widthHimetric / heightHimetric;
                var actualAspect = (double)w / h;
                if (Math.Abs(actualAspect - targetAspect) > 0.05)
                {
                    // Derive the height from the width so the raster keeps the HIMETRIC aspect.
                    h = Math.Max(minSide, (int)Math.Round(w / targetAspect));
                }
            }

            // The bitmap is 32-bit ARGB and is cleared to transparent, so areas the metafile does
            // not paint stay transparent in the PNG.
            using var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var gfx = Graphics.FromImage(bmp))
            {
                gfx.Clear(Color.Transparent);
                gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // The metafile is stretched to fill exactly w by h pixels.
                gfx.DrawImage(mf, 0, 0, w, h);
            }

            using var outMs = new MemoryStream();
            bmp.Save(outMs, System.Drawing.Imaging.ImageFormat.Png);
            return outMs.ToArray();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only ids starting with rId (any case) and followed by an integer count; others are ignored.
    /// An empty part yields 1.
    /// </summary>
    private static int NextRelationshipId(XElement relRoot)
    {
        var max = 0;
        foreach (var rel in relRoot.Elements(RelNs + "Relationship"))
        {
            var id = (string?)rel.Attribute("Id");
            if (id?.StartsWith("rId", StringComparison.OrdinalIgnoreCase) != true)
                continue;

            if (int.TryParse(id.AsSpan(3), out var n) && n > max)
                max = n;
        }

        return max + 1;
    }

    /// <summary>
    /// Scans targets of every relationship type; backslashes are normalized before taking the file
    /// name. A name like imageA does not parse and is ignored, and with no matches the result is 1.
    /// </summary>
    private static int NextMediaIndex(XElement relRoot)
    {
        var max = 0;
        foreach (var rel in relRoot.Elements(RelNs + "Relationship"))
        {
            var target = (string?)rel.Attribute("Target");
            if (target is null)
                continue;

            var name = Path.GetFileNameWithoutExtension(target.Replace('\\', '/'));
            if (!name.StartsWith("image", StringComparison.OrdinalIgnoreCase))
                continue;

            if (int.TryParse(name.AsSpan(5), out var n) && n > max)
                max = n;
        }

        return max + 1;
    }

    /// <summary>
    /// ZipArchive cannot overwrite an entry, so any existing one is deleted and a fresh entry is
    /// created. The same path is also used for brand-new media parts.
    /// </summary>
    private static void ReplaceEntry(ZipArchive zip, string entryName, byte[] bytes)
    {
        var existing = zip.GetEntry(entryName);
        existing?.Delete();

        using var stream = zip.CreateEntry(entryName, CompressionLevel.Optimal).Open();
        stream.Write(bytes, 0, bytes.Length);
    }

    private static void EnsureContentTypeDefaults(ZipArchive zip, IReadOnlyDictionary<string, string> mediaTypes)
    {
        // Without [Content_Types].xml no defaults are added and the method returns silently.
        var entry = zip.GetEntry("[Content_Types].xml");
        if (entry is null)
            return;

        XDocument doc;
        using (var stream = entry.Open())
            doc = XDocument.Load(stream);
        var root = doc.Root;
        if (root is null)
            return;

        var changed = false;
        foreach (var (ext, contentType) in mediaTypes)
        {
            // Defaults are matched by extension ignoring case; Override entries are not consulted.
            if (root.Elements(root.Name.Namespace + "Default").Any(d =>
                    string.Equals((string?)d.Attribute("Extension"), ext, StringComparison.OrdinalIgnoreCase)))
                continue;

            root.Add(new XElement(
                root.Name.Namespace + "Default",
                new XAttribute("Extension", ext),
                new XAttribute("ContentType", contentType)));
            changed = true;
        }

        // The part is rewritten only when at least one Default was added.
        if (changed)
            ReplaceEntry(zip, "[Content_Types].xml", Encoding.UTF8.GetBytes(doc.ToString(SaveOptions.DisableFormatting)));
    }

    /// <summary>
    /// Cx and Cy hold the frame extent in EMU, or 1 for fallback frames. BlipStart and BlipLength
    /// locate the empty blip in the unpatched document.xml string.
    /// </summary>
    private readonly struct EmptyFrame
    {
        public EmptyFrame(int index, long cx, long cy, int blipStart, int blipLength)
        {
            Index = index;
            Cx = cx;
            Cy = cy;
            BlipStart = blipStart;
            BlipLength = blipLength;
        }

        public int Index { get; }
        public long Cx { get; }
        public long Cy { get; }
        public int BlipStart { get; }
        public int BlipLength { get; }
    }
}

/// <summary>Raster or vector image bytes recovered from an OLE object inside the .wps zip.</summary>
public sealed class WorksOleExtractedImage
{
    /// <summary>
    /// Values are stored as given, without validation.
    /// </summary>
    public WorksOleExtractedImage(
        string storagePath,
        string progId,
        byte[] imageBytes,
        string extension,
        string contentType,
        int widthHimetric,
        int heightHimetric)
    {
        StoragePath = storagePath;
        ProgId = progId;
        ImageBytes = imageBytes;
        Extension = extension;
        ContentType = contentType;
        WidthHimetric = widthHimetric;
        HeightHimetric = heightHimetric;
    }

    /// <summary>
    /// Appears here only in log lines and is copied onto rasterized replacements.
    /// </summary>
    public string StoragePath { get; }
    public string ProgId { get; }
    /// <summary>
    /// Written into the package byte for byte as the media part.
    /// </summary>
    public byte[] ImageBytes { get; }
    /// <summary>
    /// Carries a leading dot and must match ContentType, since Patch builds both the file name and
    /// the content-type Default from it.
    /// </summary>
    public string Extension { get; }
    public string ContentType { get; }
    /// <summary>HIMETRIC width from the OLE presentation stream (0 = unknown).</summary>
    public int WidthHimetric { get; }
    /// <summary>HIMETRIC height from the OLE presentation stream (0 = unknown).</summary>
    public int HeightHimetric { get; }

    /// <summary>Width/height ratio in HIMETRIC units (1.0 when unknown).</summary>
    public double AspectRatio
    {
        // Example: 10000x5000 HIMETRIC gives 2.0. A zero or negative side gives 1.0, matching the
        // square ratio used for fallback frames.
        get
        {
            if (WidthHimetric <= 0 || HeightHimetric <= 0)
                return 1.0;

            return (double)WidthHimetric / HeightHimetric;
        }
    }
}
