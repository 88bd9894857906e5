/*
 * Repairs an ODT package (a zip of XML parts) so that chapter-opening paragraphs fall on the
 * intended facing side, recto or verso, by moving them to left or right companion master pages,
 * cloning those masters when needed. RepairFacingSideAlternation estimates page turns from
 * character counts alone. RepairConsecutiveFacingSides instead compares against rendered pages,
 * which can be sampled from a PDF. Both repairs take the parsed content and styles documents,
 * build a map of content automatic styles, and share a fix counter passed by ref to
 * SetMasterOnParagraph. The public path reads every zip entry into a dictionary, repairs,
 * re-serializes both parts and rewrites the archive through a temporary file.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace JalmeTra.Core.Conversion;

public static partial class WpdWriterLayoutPostProcessor
{
    /// <summary>
    /// Adds the paragraph style WpdGraphicCenter at most once, in whichever automatic-styles
    /// container EnsureAutomaticStyles picks, and returns its name so callers can assign it;
    /// repeated calls add nothing.
    /// </summary>
    private static string EnsureCenteredGraphicParagraphStyle(XDocument styles, XDocument content)
    {
        EnsureAutomaticStyles(styles, content, out XElement autoStyles);

        if (!autoStyles.Elements(StyleNs + "style")
                .Any(s => (string)s.Attribute(StyleNs + "name") == "WpdGraphicCenter"))
        {
            autoStyles.Add(
                new XElement(StyleNs + "style",
                    new XAttribute(StyleNs + "name", "WpdGraphicCenter"),
                    new XAttribute(StyleNs + "family", "paragraph"),
                    new XElement(StyleNs + "paragraph-properties",
                        new XAttribute(FoNs + "text-align", "center"),
                        new XAttribute(StyleNs + "justify-single-word", "false"))));
        }

        return "WpdGraphicCenter";
    }

    /// <summary>
    /// Works only on the styles document and falls back to office:styles when there is no
    /// automatic-styles element; with neither present it does nothing. The graphic style is added
    /// at most once.
    /// </summary>
    private static void EnsureGraphicFrameStyle(XDocument styles)
    {
        // Declaring the prefix on the root lets the serializer write the style prefix rather than
        // generate one of its own.
        EnsureOdtNamespace(styles, "style", StyleNs.NamespaceName);

        XElement? autoStyles = styles.Root?.Element(OfficeNs + "automatic-styles")
            ?? styles.Root?.Element(OfficeNs + "styles");
        if (autoStyles is null)
            return;
        if (autoStyles.Elements(StyleNs + "style")
            .Any(s => (string)s.Attribute(StyleNs + "name") == "WpdGraphicFrame"))
            return;

        // Frame centered horizontally on its paragraph, top-aligned to the baseline, with no
        // clipping and neutral image adjustments: 0% color shifts, 100% gamma and opacity.
        autoStyles.Add(
            new XElement(StyleNs + "style",
                new XAttribute(StyleNs + "name", "WpdGraphicFrame"),
                new XAttribute(StyleNs + "family", "graphic"),
                new XElement(StyleNs + "graphic-properties",
                    new XAttribute(StyleNs + "horizontal-pos", "center"),
                    new XAttribute(StyleNs + "horizontal-rel", "paragraph"),
                    new XAttribute(StyleNs + "vertical-pos", "top"),
                    new XAttribute(StyleNs + "vertical-rel", "baseline"),
                    new XAttribute(StyleNs + "mirror", "none"),
                    new XAttribute(FoNs + "clip", "rect(0in, 0in, 0in, 0in)"),
                    new XAttribute(DrawNs + "luminance", "0%"),
                    new XAttribute(DrawNs + "contrast", "0%"),
                    new XAttribute(DrawNs + "red", "0%"),
                    new XAttribute(DrawNs + "green", "0%"),
                    new XAttribute(DrawNs + "blue", "0%"),
                    new XAttribute(DrawNs + "gamma", "100%"),
                    new XAttribute(DrawNs + "color-inversion", "false"),
                    new XAttribute(DrawNs + "image-opacity", "100%"),
                    new XAttribute(DrawNs + "color-mode", "standard"))));
    }

    /// <summary>
    /// Prefers the content document's automatic styles, then the styles document's, and only then
    /// creates a new container in content. It throws only when it must create one and content has
    /// no root.
    /// </summary>
    private static void EnsureAutomaticStyles(XDocument styles, XDocument content, out XElement autoStyles)
    {
        XElement? existing = content.Root?.Element(OfficeNs + "automatic-styles");
        if (existing is not null)
        {
            autoStyles = existing;
            return;
        }

        existing = styles.Root?.Element(OfficeNs + "automatic-styles");
        if (existing is not null)
        {
            autoStyles = existing;
            return;
        }

        XElement root = content.Root
            ?? throw new InvalidOperationException("ODT content root missing.");
        autoStyles = new XElement(OfficeNs + "automatic-styles");
        // The new container goes before office:body, the position ODF requires for automatic
        // styles; without a body it is appended to the root.
        XElement? body = root.Element(OfficeNs + "body");
        if (body is not null)
            body.AddBeforeSelf(autoStyles);
        else
            root.Add(autoStyles);
    }

    /// <summary>
    /// Only adds a declaration when the prefix is undeclared; an existing declaration of the prefix
    /// is left as it is, whatever its URI.
    /// </summary>
    private static void EnsureOdtNamespace(XDocument document, string prefix, string ns)
    {
        XElement? root = document.Root;
        if (root is null)
            return;
        XName xmlnsAttribute = XNamespace.Xmlns + prefix;
        if (root.Attribute(xmlnsAttribute) is null)
            root.SetAttributeValue(xmlnsAttribute, ns);
    }

    /// <summary>
    /// Changes the entry dictionary in place. A missing or unparsable manifest leaves the package
    /// untouched, because the exception is swallowed. The picture is always declared as image/png,
    /// and a Pictures/ folder entry with an empty media type is added; each entry is added only if
    /// no entry with that full path exists. Once parsing succeeds the manifest is re-saved even
    /// when nothing was added.
    /// </summary>
    private static void UpdateManifestForPicture(Dictionary<string, byte[]> entries, string picturePath)
    {
        if (!entries.TryGetValue("META-INF/manifest.xml", out byte[]? manifestBytes))
            return;

        XDocument manifest;
        try
        {
            manifest = XDocument.Parse(Encoding.UTF8.GetString(manifestBytes));
        }
        catch
        {
            return;
        }

        XElement? root = manifest.Root;
        if (root is null)
            return;

        if (!root.Elements(ManifestNs + "file-entry")
            .Any(e => (string)e.Attribute(ManifestNs + "full-path") == picturePath))
        {
            root.Add(new XElement(ManifestNs + "file-entry",
                new XAttribute(ManifestNs + "full-path", picturePath),
                new XAttribute(ManifestNs + "media-type", "image/png")));
        }

        if (!root.Elements(ManifestNs + "file-entry")
            .Any(e => (string)e.Attribute(ManifestNs + "full-path") == "Pictures/"))
        {
            root.Add(new XElement(ManifestNs + "file-entry",
                new XAttribute(ManifestNs + "full-path", "Pictures/"),
                new XAttribute(ManifestNs + "media-type", "")));
        }

        entries["META-INF/manifest.xml"] = SaveXml(manifest);
    }

    private static bool IsBlankPageStyle(string? styleName) =>
        styleName is not null && styleName.StartsWith("WpdBlank", StringComparison.Ordinal);

    /// <summary>
    /// A paragraph with a WpdBlank* style never counts as empty, since it exists to produce a blank
    /// page. Nor does one holding a frame, image, object, table, list or custom shape, matched by
    /// local name in any namespace. Otherwise it is empty when its text nodes joined are all
    /// whitespace or absent.
    /// </summary>
    private static bool IsVisuallyEmpty(XElement paragraph)
    {
        if (IsBlankPageStyle((string?)paragraph.Attribute(TextNs + "style-name")))
            return false;
        if (paragraph.Descendants().Any(e => e.Name.LocalName is "frame" or "image" or "object"
            or "table" or "list" or "custom-shape"))
            return false;
        return string.IsNullOrWhiteSpace(string.Concat(paragraph.DescendantNodes()
            .OfType<XText>().Select(t => t.Value)));
    }

    /// <summary>
    /// Loads the whole archive into memory, keyed by full path with ordinal comparison. Folder
    /// entries (empty name, trailing slash) are skipped, and a repeated full name keeps the last
    /// copy.
    /// </summary>
    private static Dictionary<string, byte[]> ReadAllEntries(string odtPath)
    {
        Dictionary<string, byte[]> entries = new(StringComparer.Ordinal);
        using ZipArchive archive = ZipFile.OpenRead(odtPath);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            if (string.IsNullOrEmpty(entry.Name) && entry.FullName.EndsWith('/'))
                continue;
            using Stream input = entry.Open();
            using MemoryStream ms = new();
            input.CopyTo(ms);
            entries[entry.FullName] = ms.ToArray();
        }

        return entries;
    }

    /// <summary>
    /// The archive is built beside the original and only then copied over it, so a failure while
    /// zipping leaves the original file intact. Any leftover temp file is removed first so creation
    /// starts from a fresh file.
    /// </summary>
    private static void WriteEntries(string odtPath, Dictionary<string, byte[]> entries)
    {
        string tmp = odtPath + ".tmp";
        if (File.Exists(tmp))
            File.Delete(tmp);

        using (ZipArchive archive = ZipFile.Open(tmp, ZipArchiveMode.Create))
        {
            // ODF expects mimetype as the first entry, stored uncompressed, so it is written
            // before the loop and skipped inside it. Folder entries dropped by ReadAllEntries are
            // not recreated.
            if (entries.TryGetValue("mimetype", out byte[]? mimetype))
            {
                ZipArchiveEntry entry = archive.CreateEntry("mimetype", CompressionLevel.NoCompression);
                using Stream output = entry.Open();
                output.Write(mimetype, 0, mimetype.Length);
            }

            foreach (KeyValuePair<string, byte[]> pair in entries)
            {
                if (pair.Key == "mimetype")
                    continue;
                ZipArchiveEntry entry = archive.CreateEntry(pair.Key, CompressionLevel.Fastest);
                using Stream output = entry.Open();
                output.Write(pair.Value, 0, pair.Value.Length);
            }
        }

        File.Copy(tmp, odtPath, overwrite: true);
        File.Delete(tmp);
    }

    /// <summary>
    /// UTF-8 without a byte order mark, with an XML declaration and no indentation, so no
    /// whitespace is added between elements.
    /// </summary>
    private static byte[] SaveXml(XDocument document)
    {
        using MemoryStream ms = new();
        XmlWriterSettings settings = new()
        {
            Encoding = new UTF8Encoding(false),
            OmitXmlDeclaration = false,
            Indent = false,
        };
        using (XmlWriter writer = XmlWriter.Create(ms, settings))
        {
            document.Save(writer);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Estimates sides without rendering. It walks the body's top-level paragraphs and headings.
    /// The first one, any whose own style has a page break before it, and any WpdBlank* paragraph
    /// are decision points; text between them is counted to guess how many extra pages it fills.
    /// hand holds the side expected for the current decision point, starting at recto.
    /// </summary>
    private static bool RepairFacingSideAlternation(XDocument content, XDocument styles)
    {
        if (!DocumentUsesFacingPages(styles))
            return false;
        XElement? autoStyles = content.Root?.Element(OfficeNs + "automatic-styles");
        XElement? body = content.Root?.Element(OfficeNs + "body")?.Element(OfficeNs + "text");
        if (autoStyles is null || body is null)
            return false;
        Dictionary<string, XElement> styleMap = autoStyles.Elements(StyleNs + "style")
            .Where(e => (string?)e.Attribute(StyleNs + "name") is not null)
            .ToDictionary(e => (string)e.Attribute(StyleNs + "name")!, StringComparer.Ordinal);
        List<XElement> paragraphs = body.Elements()
            .Where(IsParagraphOrHeading)
            .ToList();
        if (paragraphs.Count == 0)
            return false;

        bool changed = false;
        int fixCounter = 1;
        FacingHand hand = FacingHand.Recto;
        int chars = 0;
        for (int i = 0; i < paragraphs.Count; i++)
        {
            XElement para = paragraphs[i];
            string? styleName = (string?)para.Attribute(TextNs + "style-name");
            string? breakBefore = PageBreakKind(para, styleMap);
            bool blank = IsBlankPageStyle(styleName);
            bool chapterOpen = i == 0 || breakBefore is not null;
            if (!(chapterOpen || blank))
            {
                // Text between decision points only adds to the estimate.
                chars += para.Value.Length;
                continue;
            }

            if (i > 0)
            {
                // Extra page turns from the text since the last decision point, which includes
                // that paragraph's own text. If the limit were 3000: 3000 chars gives 0, 3001
                // gives 1, 6001 gives 2. Only the parity of 1 + extra matters to AdvanceHand.
                int sheetsPasted = chars > FacingPageTwoMaxLeadingChars
                    ? (chars - 1) / FacingPageTwoMaxLeadingChars
                    : 0;
                // An explicit odd-page or even-page break fixes the side outright; any other break
                // advances by the estimated turns.
                hand = breakBefore switch
                {
                    "odd-page" => FacingHand.Recto,
                    "even-page" => FacingHand.Verso,
                    _ => AdvanceHand(hand, 1 + sheetsPasted),
                };
            }

            // The counter restarts at this paragraph even when it is skipped below for having no
            // master.
            chars = para.Value.Length;
            string? master = ParagraphMasterName(para, styleMap);
            if (string.IsNullOrEmpty(master))
                continue;
            string? target = MasterForHand(styles, master, hand == FacingHand.Verso);
            if (string.IsNullOrEmpty(target) || string.Equals(target, master, StringComparison.Ordinal))
                continue;

            // Blank-page paragraphs get "WpdBlank", the same prefix IsBlankPageStyle tests; others
            // get "WpdFix".
            string fixName = blank ? "WpdBlank" : "WpdFix";
            SetMasterOnParagraph(para, styleMap, target, autoStyles, ref fixCounter, fixName);
            // Counts as a change only if the master really differs afterwards, so a call that
            // could not apply the target is not reported.
            if (!string.Equals(ParagraphMasterName(para, styleMap), master, StringComparison.Ordinal))
                changed = true;
        }

        // Runs whatever the loop did, and its own change is reported too.
        changed |= PointBlankMasterAtFollowingRecto(styles);
        return changed;
    }

    /// <summary>
    /// True when any page layout uses mirrored, left or right pages; layouts with other usage
    /// values, or none, do not count.
    /// </summary>
    private static bool DocumentUsesFacingPages(XDocument styles) =>
        styles.Descendants(StyleNs + "page-layout-properties").Select(
            props => (string?)props.Attribute(StyleNs + "page-usage"))
            .Any(usage => usage is "mirrored" or "left" or "right");

    private static FacingHand OppositeHand(FacingHand side) => side == FacingHand.Recto
        ? FacingHand.Verso
        : FacingHand.Recto;

    /// <summary>
    /// Flips once per page turn, so only parity counts: 3 turns from recto gives verso, 2 gives
    /// recto, and 0 or fewer leaves the side unchanged.
    /// </summary>
    private static FacingHand AdvanceHand(FacingHand side, int sheets)
    {
        for (int i = 0; i < sheets; i++)
            side = OppositeHand(side);
        return side;
    }

    /// <summary>
    /// Reads only the paragraph's own automatic style, not any parent style. It returns the
    /// break-before value when IsPageBreak accepts it, else null; callers single out odd-page and
    /// even-page.
    /// </summary>
    private static string? PageBreakKind(XElement paragraph, Dictionary<string, XElement> styleMap)
    {
        string? styleName = (string?)paragraph.Attribute(TextNs + "style-name");
        if (styleName is null || !styleMap.TryGetValue(styleName, out XElement? style))
            return null;
        string? breakBefore = (string?)style.Element(StyleNs + "paragraph-properties")?
            .Attribute(FoNs + "break-before");
        return IsPageBreak(breakBefore) ? breakBefore : null;
    }

    /// <summary>
    /// wantLeft means the verso side. Blank masters map to WpdBlankPage for verso and to
    /// WpdBlankRecto, created if needed, for recto. Other masters are kept when already on the
    /// wanted side, or else swapped for a left or right companion. Null means no suitable master,
    /// and callers then skip the paragraph.
    /// </summary>
    private static string? MasterForHand(XDocument styles, string masterName, bool wantLeft)
    {
        if (IsBlankMasterName(masterName))
            return wantLeft ? VersoBlankMaster(styles) : EnsureRectoBlankMaster(styles);

        bool masterIsLeft = MasterIsLeftHand(styles, masterName);
        if (wantLeft == masterIsLeft)
            return masterName;

        return wantLeft
            ? EnsureLeftCompanion(styles, masterName)
            : RightCompanion(styles, masterName);
    }

    /// <summary>
    /// True for any name starting with WpdBlank, which includes WpdBlankPage and WpdBlankRecto.
    /// </summary>
    private static bool IsBlankMasterName(string? masterName) =>
        masterName is not null && (masterName.StartsWith("WpdBlank", StringComparison.Ordinal)
            || string.Equals(masterName, "WpdBlankPage", StringComparison.Ordinal)
            || string.Equals(masterName, "WpdBlankRecto", StringComparison.Ordinal));

    /// <summary>
    /// Only reports WpdBlankPage when that master exists; never creates it.
    /// </summary>
    private static string? VersoBlankMaster(XDocument styles) =>
        styles.Descendants(StyleNs + "master-page").FirstOrDefault(
            e => (string)e.Attribute(StyleNs + "name")! == "WpdBlankPage") is not null
            ? "WpdBlankPage"
            : null;

    /// <summary>
    /// Clones WpdBlankPage into WpdBlankRecto on the right-hand layout, which is its layout name
    /// without the _Left suffix, for example "Body_Left" gives "Body". A name without the suffix is
    /// reused as is, and the layout must exist. The clone chains to the first content left master,
    /// so a verso follows it, or to WpdBlankPage when there is none.
    /// </summary>
    private static string? EnsureRectoBlankMaster(XDocument styles)
    {
        if (MasterExists(styles, "WpdBlankRecto"))
            return "WpdBlankRecto";

        XElement? master = styles.Descendants(StyleNs + "master-page")
            .FirstOrDefault(e => (string)e.Attribute(StyleNs + "name")! == "WpdBlankPage");
        if (master is null)
            return null;
        string? leftLayout = (string?)master.Attribute(StyleNs + "page-layout-name");
        if (string.IsNullOrEmpty(leftLayout))
            return null;
        string rightLayout = leftLayout.EndsWith("_Left", StringComparison.Ordinal)
            ? leftLayout[..^"_Left".Length]
            : leftLayout;
        if (!styles.Descendants(StyleNs + "page-layout")
            .Any(e => (string)e.Attribute(StyleNs + "name")! == rightLayout))
            return null;

        XElement clone = new(master);
        clone.SetAttributeValue(StyleNs + "name", "WpdBlankRecto");
        clone.SetAttributeValue(StyleNs + "page-layout-name", rightLayout);
        string next = FirstContentLeftMaster(styles) ?? "WpdBlankPage";
        clone.SetAttributeValue(StyleNs + "next-style-name", next);
        master.Parent?.Add(clone);
        return "WpdBlankRecto";
    }

    /// <summary>
    /// Example: master "Chapter" on layout "PL1" gets a clone "Chapter_Left" on "PL1_Left",
    /// provided that layout exists. It returns null when the master, its layout or the left layout
    /// is missing, or when the layout is already a _Left one.
    /// </summary>
    private static string? EnsureLeftCompanion(XDocument styles, string masterName)
    {
        // A name already ending in _Left is its own left companion when the master exists.
        if (masterName.EndsWith("_Left", StringComparison.Ordinal) && MasterExists(styles, masterName))
            return masterName;

        string companionName = masterName + "_Left";
        if (MasterExists(styles, companionName))
            return companionName;

        XElement? master = styles.Descendants(StyleNs + "master-page")
            .FirstOrDefault(e => (string)e.Attribute(StyleNs + "name")! == masterName);
        string? rightLayout = (string?)master?.Attribute(StyleNs + "page-layout-name");
        if (master is null || string.IsNullOrEmpty(rightLayout)
            || rightLayout.EndsWith("_Left", StringComparison.Ordinal))
            return null;

        string leftLayout = rightLayout + "_Left";
        if (!styles.Descendants(StyleNs + "page-layout")
            .Any(e => (string)e.Attribute(StyleNs + "name")! == leftLayout))
            return null;

        XElement companion = new(master);
        companion.SetAttributeValue(StyleNs + "name", companionName);
        companion.SetAttributeValue(StyleNs + "page-layout-name", leftLayout);
        // If the original chains to a left master such as "Chapter_Left", the new verso chains to
        // its right-hand name "Chapter". Otherwise, or when that name has no master, it chains
        // back to the original, so a recto follows it.
        string? link = (string?)master.Attribute(StyleNs + "next-style-name");
        string linkTarget = !string.IsNullOrEmpty(link) && link.EndsWith("_Left", StringComparison.Ordinal)
            ? link[..^"_Left".Length]
            : masterName;
        if (!MasterExists(styles, linkTarget))
            linkTarget = masterName;
        companion.SetAttributeValue(StyleNs + "next-style-name", linkTarget);
        master.Parent?.Add(companion);
        return companionName;
    }

    /// <summary>
    /// Never creates a master: "Chapter_Left" maps to "Chapter" only if that master exists, and any
    /// name without _Left gives null.
    /// </summary>
    private static string? RightCompanion(XDocument styles, string masterName)
    {
        if (!masterName.EndsWith("_Left", StringComparison.Ordinal))
            return null;
        string right = masterName[..^"_Left".Length];
        return MasterExists(styles, right) ? right : null;
    }

    private static bool MasterExists(XDocument styles, string masterName) =>
        styles.Descendants(StyleNs + "master-page").Any(
            e => (string)e.Attribute(StyleNs + "name")! == masterName);

    /// <summary>
    /// The first master in document order whose name ends in _Left and is not blank, unnumbered or
    /// first-page.
    /// </summary>
    private static string? FirstContentLeftMaster(XDocument styles) =>
        styles.Descendants(StyleNs + "master-page")
            .Select(e => (string?)e.Attribute(StyleNs + "name"))
            .FirstOrDefault(name => !string.IsNullOrEmpty(name)
                && name!.EndsWith("_Left", StringComparison.Ordinal)
                && !IsBlankMasterName(name)
                && !name.StartsWith("WpdUnnumbered_", StringComparison.Ordinal)
                && !name.StartsWith("WpdFirst_", StringComparison.Ordinal));

    /// <summary>
    /// Right-hand counterpart of FirstContentLeftMaster. It also excludes Standard and the end-note
    /// masters and requires a layout whose usage is mirrored or right.
    /// </summary>
    private static string? FirstContentRectoMaster(XDocument styles) =>
        styles.Descendants(StyleNs + "master-page")
            .Select(e => (string?)e.Attribute(StyleNs + "name"))
            .FirstOrDefault(name => !string.IsNullOrEmpty(name)
                && !name!.EndsWith("_Left", StringComparison.Ordinal)
                && !IsBlankMasterName(name)
                && !name.StartsWith("WpdUnnumbered_", StringComparison.Ordinal)
                && !name.StartsWith("WpdFirst_", StringComparison.Ordinal)
                && !string.Equals(name, "Standard", StringComparison.Ordinal)
                && !string.Equals(name, "EndNote", StringComparison.Ordinal)
                && !string.Equals(name, "Endnote", StringComparison.Ordinal)
                && MasterUsesFacingLayout(styles, name!));

    /// <summary>
    /// Uses the first master and the first layout with the matching names; a layout with usage
    /// "left" or none gives false.
    /// </summary>
    private static bool MasterUsesFacingLayout(XDocument styles, string masterName)
    {
        XElement? master = styles.Descendants(StyleNs + "master-page").FirstOrDefault(
            e => (string)e.Attribute(StyleNs + "name")! == masterName);
        string? layoutName = (string?)master?.Attribute(StyleNs + "page-layout-name");
        if (string.IsNullOrEmpty(layoutName))
            return false;
        string? usage = (string?)styles.Descendants(StyleNs + "page-layout").FirstOrDefault(
            e => (string)e.Attribute(StyleNs + "name")! == layoutName)?
            .Element(StyleNs + "page-layout-properties")?
            .Attribute(StyleNs + "page-usage");
        return usage is "mirrored" or "right";
    }

    /// <summary>
    /// Only retargets WpdBlankPage when its successor is missing or another blank master, pointing
    /// it at the first content recto master. An existing content successor is left alone.
    /// </summary>
    private static bool PointBlankMasterAtFollowingRecto(XDocument styles)
    {
        XElement? blank = styles.Descendants(StyleNs + "master-page")
            .FirstOrDefault(e => (string)e.Attribute(StyleNs + "name")! == "WpdBlankPage");
        if (blank is null)
            return false;

        string? next = (string?)blank.Attribute(StyleNs + "next-style-name");
        if (!string.IsNullOrEmpty(next) && !IsBlankMasterName(next))
            return false;

        string? recto = FirstContentRectoMaster(styles);
        if (string.IsNullOrEmpty(recto))
            return false;

        blank.SetAttributeValue(StyleNs + "next-style-name", recto);
        return true;
    }

    /// <summary>
    /// Needs an existing file and at least two rendered pages. A missing content.xml or styles.xml
    /// returns false, and a parse failure throws. The archive is rewritten only when the repair
    /// changed something.
    /// </summary>
    public static bool RepairConsecutiveFacingSides(
        string odtPath, IReadOnlyList<RenderedFacingPage> pages)
    {
        if (string.IsNullOrWhiteSpace(odtPath) || !File.Exists(odtPath) || pages.Count < 2)
            return false;

        Dictionary<string, byte[]> entries = ReadAllEntries(odtPath);
        if (!entries.TryGetValue("content.xml", out byte[]? contentBytes)
            || !entries.TryGetValue("styles.xml", out byte[]? stylesBytes))
            return false;

        XDocument content = XDocument.Parse(Encoding.UTF8.GetString(contentBytes));
        XDocument styles = XDocument.Parse(Encoding.UTF8.GetString(stylesBytes));

        if (!RepairConsecutiveFacingSides(content, styles, pages))
            return false;

        entries["content.xml"] = SaveXml(content);
        entries["styles.xml"] = SaveXml(styles);
        WriteEntries(odtPath, entries);
        return true;
    }

    /// <summary>
    /// Pages come from the PDF samples. A page counts as right-hand when it has text and its left
    /// edge lies beyond the cutoff computed from all samples, so pages without text are never
    /// right-hand.
    /// </summary>
    public static bool RepairConsecutiveFacingSidesFromPdf(string odtPath, string pdfPath)
    {
        if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath))
            return false;
        List<WpdHardPageVersoBlank.PageSample> pdfPages = WpdHardPageVersoBlank.ReadPdfPages(pdfPath);
        if (pdfPages.Count < 2)
            return false;

        double cutoff = WpdHardPageVersoBlank.FacingCutoff(pdfPages, 1.1, 0.6);
        List<RenderedFacingPage> pages = new(pdfPages.Count);
        foreach (WpdHardPageVersoBlank.PageSample sample in pdfPages)
        {
            bool onRight = sample.HasText && sample.LeftInches > cutoff;
            pages.Add(new RenderedFacingPage(
                sample.HasText, onRight, sample.NormalizedText));
        }

        return RepairConsecutiveFacingSides(odtPath, pages);
    }

    /// <summary>
    /// The expected side starts at recto on the first page and flips for every rendered page,
    /// including textless or unmatched ones, because the flip comes before any skip. Each textual
    /// page is matched to a paragraph and then to the paragraph carrying its master, and a
    /// mismatching carrier is moved to the expected side's master.
    /// </summary>
    private static bool RepairConsecutiveFacingSides(
        XDocument content, XDocument styles, IReadOnlyList<RenderedFacingPage> pages)
    {
        if (!DocumentUsesFacingPages(styles))
            return false;
        XElement? autoStyles = content.Root?.Element(OfficeNs + "automatic-styles");
        XElement? body = content.Root?.Element(OfficeNs + "body")?.Element(OfficeNs + "text");
        if (autoStyles is null || body is null)
            return false;

        Dictionary<string, XElement> styleMap = autoStyles.Elements(StyleNs + "style")
            .Where(e => (string?)e.Attribute(StyleNs + "name") is not null)
            .ToDictionary(e => (string)e.Attribute(StyleNs + "name")!, StringComparer.Ordinal);
        List<XElement> paragraphs = body.Elements()
            .Where(IsParagraphOrHeading).ToList();
        int fixCounter = 1;
        bool changed = false;

        FacingHand hand = FacingHand.Recto;
        for (int current = 0; current < pages.Count; current++)
        {
            if (current > 0)
                hand = OppositeHand(hand);

            RenderedFacingPage page = pages[current];
            if (!page.HasText)
                continue;

            XElement? paragraph = FindParagraphForRenderedPage(paragraphs, page.NormalizedText);
            if (paragraph is null)
                continue;
            XElement chapterOpener = MasterCarrierForRenderedPage(paragraph, styleMap);

            // The reset also carries forward to later pages, since hand persists across
            // iterations.
            switch (PageBreakKind(chapterOpener, styleMap))
            {
                case "odd-page":
                    hand = FacingHand.Recto;
                    break;
                case "even-page":
                    hand = FacingHand.Verso;
                    break;
            }

            // Example: on page index 3, with no breaks, three flips give verso. If that page
            // rendered as recto, the carrier is moved to a left master.
            if (page.IsRecto == (hand == FacingHand.Recto))
                continue;

            string? master = ParagraphMasterName(chapterOpener, styleMap);
            if (string.IsNullOrEmpty(master))
                continue;

            string? target = MasterForHand(styles, master, hand == FacingHand.Verso);
            if (string.IsNullOrEmpty(target) || string.Equals(target, master, StringComparison.Ordinal))
                continue;

            SetMasterOnParagraph(chapterOpener, styleMap, target, autoStyles, ref fixCounter,
                IsBlankPageStyle((string?)chapterOpener.Attribute(TextNs + "style-name")) ? "WpdBlank" : "WpdFix");
            if (!string.Equals(ParagraphMasterName(chapterOpener, styleMap), master, StringComparison.Ordinal))
                changed = true;
        }

        return changed;
    }
}
