/*
 * Post-processes the content and styles XML of an ODT package, held as XDocuments. It rebuilds
 * lines that were split at a tab stop as borderless two-column tables. It inserts embedded
 * graphics as PNG frames after anchor paragraphs. It gives paragraph styles that lack a font the
 * most common font and size pair. The work rests on shared helpers: one finds text while
 * tolerating reflowed whitespace and hyphens, and another slices a paragraph's text nodes into new
 * nodes that keep their span formatting. Package files go into the caller's entries dictionary,
 * and table style numbering continues across groups through a ref counter.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace JalmeTra.Core.Conversion;

public static partial class WpdWriterLayoutPostProcessor
{
    /// <summary>
    /// Returns whether the element was modified. The comparison ignores case, so "5IN" replacing
    /// "5in" counts as unchanged. A null value with no existing attribute is also unchanged,
    /// because two nulls compare equal.
    /// </summary>
    private static bool SetAttributeIfChanged(XElement element, XName name, string? value)
    {
        var current = (string?)element.Attribute(name);
        if (string.Equals(current, value, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        element.SetAttributeValue(name, value);
        return true;
    }

    /// <summary>
    /// Rounds to four decimals away from zero and drops trailing zeros in invariant culture, so 3.0
    /// gives "3in", 2.40004 gives "2.4in" and 1.23456 gives "1.2346in".
    /// </summary>
    private static string FormatInches(double inches)
    {
        return Math.Round(inches, 4, MidpointRounding.AwayFromZero).ToString("0.####", CultureInfo.InvariantCulture) + "in";
    }

    /// <summary>
    /// True only when page-width parses as inches within 0.01 of 5. For example "5.005in" passes,
    /// while a width in other units fails because TryParseInches requires the "in" suffix.
    /// </summary>
    private static bool IsFiveInchLayout(XElement? props)
    {
        if (props is null)
            return false;

        return TryParseInches((string?)props.Attribute(FoNs + "page-width"), out var widthIn)
            && Math.Abs(widthIn - 5.0) <= 0.01;
    }

    /// <summary>
    /// Accepts only trimmed values ending in "in" in any case, and parses the rest in invariant
    /// culture with float style, so " 2.5IN " gives 2.5. On any failure, inches is 0.
    /// </summary>
    private static bool TryParseInches(string? value, out double inches)
    {
        inches = 0;
        if (string.IsNullOrWhiteSpace(value))
            return false;
        value = value.Trim();
        if (!value.EndsWith("in", StringComparison.OrdinalIgnoreCase))
            return false;
        return double.TryParse(value[..^2], NumberStyles.Float, CultureInfo.InvariantCulture, out inches);
    }

    private static bool IsParagraphOrHeading(XElement element)
    {
        return element.Name == TextNs + "p" || element.Name == TextNs + "h";
    }

    /// <summary>
    /// Works in two passes over paragraph-family automatic styles, skipping blank-page styles in
    /// both. The first pass counts the (font-name, font-size) pairs of styles that carry both
    /// attributes. The second pass writes the winning pair into every style that has no font-name.
    /// Returns false when nothing could be counted or no style needed filling.
    /// </summary>
    private static bool ApplyDominantBodyFont(XDocument content)
    {
        var autos = content.Root?.Element(OfficeNs + "automatic-styles");
        if (autos is null)
            return false;

        var paragraphStyles = autos.Elements(StyleNs + "style")
            .Where(e => (string?)e.Attribute(StyleNs + "family") == "paragraph")
            .ToList();

        var fontVotes = new Dictionary<(string Name, string Size), int>();
        foreach (var style in paragraphStyles)
        {
            if (IsBlankPageStyle((string?)style.Attribute(StyleNs + "name")))
                continue;

            var props = style.Element(StyleNs + "text-properties");
            var name = (string?)props?.Attribute(StyleNs + "font-name");
            var size = (string?)props?.Attribute(FoNs + "font-size");
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(size))
                continue;

            var key = (name!, size!);
            fontVotes[key] = fontVotes.GetValueOrDefault(key) + 1;
        }

        if (fontVotes.Count == 0)
            return false;

        // When pairs tie, the winner is whichever tied pair the dictionary enumerates first,
        // because the sort is stable.
        var dominant = fontVotes.OrderByDescending(pair => pair.Value).First().Key;
        var changed = false;
        foreach (var style in paragraphStyles)
        {
            if (IsBlankPageStyle((string?)style.Attribute(StyleNs + "name")))
                continue;

            var props = style.Element(StyleNs + "text-properties");
            // A style that names a font keeps it even if it has no size. A style with a size but
            // no name has its size overwritten by the dominant size below.
            if (!string.IsNullOrEmpty((string?)props?.Attribute(StyleNs + "font-name")))
                continue;

            if (props is null)
            {
                props = new XElement(StyleNs + "text-properties");
                style.Add(props);
            }

            // The Western, Asian and complex-script variants all get the same pair, so every
            // script falls back to the same font.
            props.SetAttributeValue(StyleNs + "font-name", dominant.Name);
            props.SetAttributeValue(FoNs + "font-size", dominant.Size);
            props.SetAttributeValue(StyleNs + "font-name-asian", dominant.Name);
            props.SetAttributeValue(FoNs + "font-size-asian", dominant.Size);
            props.SetAttributeValue(StyleNs + "font-name-complex", dominant.Name);
            props.SetAttributeValue(StyleNs + "font-size-complex", dominant.Size);
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Looks at every master page with this name and at any page-number inside it, whether in the
    /// header, the footer or elsewhere.
    /// </summary>
    private static bool MasterHasPageNumber(XDocument styles, string masterName)
    {
        return styles.Descendants(StyleNs + "master-page")
            .Where(e => (string?)e.Attribute(StyleNs + "name") == masterName)
            .SelectMany(e => e.Descendants(TextNs + "page-number"))
            .Any();
    }

    /// <summary>
    /// Unlike MasterHasPageNumber, this checks only the first master with the name, and only its
    /// header element.
    /// </summary>
    private static bool MasterHasHeaderNumber(XDocument styles, string masterName)
    {
        var master = styles.Descendants(StyleNs + "master-page")
            .FirstOrDefault(e => (string?)e.Attribute(StyleNs + "name") == masterName);
        return master?.Element(StyleNs + "header")?.Descendants(TextNs + "page-number").Any() == true;
    }

    /// <summary>
    /// For each graphic, it converts the image to PNG, finds the best anchor paragraph and inserts
    /// HardReturnsBefore blank paragraphs followed by a paragraph that holds an as-char frame. A
    /// graphic is skipped if any step fails. Returns true once any frame is inserted.
    /// </summary>
    private static bool InjectEmbeddedGraphics(
        XDocument content,
        XDocument styles,
        Dictionary<string, byte[]> entries,
        IReadOnlyList<WpdEmbeddedGraphicsReader.EmbeddedGraphic> graphics)
    {
        if (graphics.Count == 0)
            return false;

        var body = content.Root?.Element(OfficeNs + "body")?.Element(OfficeNs + "text");
        if (body is null)
            return false;

        // Declares the draw, svg and xlink namespaces used by the frame and image built below.
        EnsureOdtNamespace(content, "draw", DrawNs.NamespaceName);
        EnsureOdtNamespace(content, "svg", SvgNs.NamespaceName);
        EnsureOdtNamespace(content, "xlink", XlinkNs.NamespaceName);

        var changed = false;
        var inserted = 0;
        foreach (var graphic in graphics)
        {
            if (!TryPrepareOdtImage(graphic, out var pngBytes, out var widthIn, out var heightIn))
                continue;

            var anchor = FindAnchorParagraph(body, graphic.AnchorTextNormalized);
            if (anchor is null)
                continue;

            // Skips the graphic when a paragraph containing a frame already sits within the next
            // HardReturnsBefore + 2 siblings. With HardReturnsBefore 1, three siblings are
            // checked, so a second run does not insert the image twice.
            if (anchor.ElementsAfterSelf().Take(graphic.HardReturnsBefore + 2).Any(e =>
                    e.Name == TextNs + "p" && e.Descendants(DrawNs + "frame").Any()))
                continue;

            // The counter grows only for graphics actually inserted, so file and frame names run
            // 1, 2, 3 without gaps within one call.
            inserted++;
            var href = "Pictures/wpd-embed-" + inserted.ToString(CultureInfo.InvariantCulture) + ".png";
            // Entries are keyed by package path, so this adds the PNG or replaces an entry with
            // the same name.
            entries[href] = pngBytes;
            UpdateManifestForPicture(entries, href);

            var graphicStyle = EnsureCenteredGraphicParagraphStyle(styles, content);
            var width = FormatInches(widthIn);
            var height = FormatInches(heightIn);
            var frame = new XElement(
                DrawNs + "frame",
                new XAttribute(DrawNs + "style-name", "WpdGraphicFrame"),
                new XAttribute(DrawNs + "name", "WpdEmbed" + inserted.ToString(CultureInfo.InvariantCulture)),
                new XAttribute(TextNs + "anchor-type", "as-char"),
                new XAttribute(SvgNs + "width", width),
                new XAttribute(SvgNs + "height", height),
                new XElement(DrawNs + "image",
                    new XAttribute(XlinkNs + "href", href),
                    new XAttribute(XlinkNs + "type", "simple"),
                    new XAttribute(XlinkNs + "show", "embed"),
                    new XAttribute(XlinkNs + "actuate", "onLoad")));

            var paragraph = new XElement(TextNs + "p", new XAttribute(TextNs + "style-name", graphicStyle), frame);
            // Each blank is chained after the previous one, so with HardReturnsBefore 2 the order
            // is anchor, blank, blank, image paragraph.
            XNode afterNode = anchor;
            for (var i = 0; i < graphic.HardReturnsBefore; i++)
            {
                var blank = new XElement(TextNs + "p", new XAttribute(TextNs + "style-name", graphicStyle));
                afterNode.AddAfterSelf(blank);
                afterNode = blank;
            }

            afterNode.AddAfterSelf(paragraph);
            EnsureGraphicFrameStyle(styles);
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Missing sizes default to a width of 3in and a height of 0.52 times the width. With no size
    /// this gives 3in × 1.56in, and with only a 4in width the height is 2.08in. PNG bytes pass
    /// through if they are not empty; other formats go to ImageMagickCli with their suggested
    /// extension.
    /// </summary>
    private static bool TryPrepareOdtImage(
        WpdEmbeddedGraphicsReader.EmbeddedGraphic graphic,
        out byte[] pngBytes,
        out double widthIn,
        out double heightIn)
    {
        pngBytes = Array.Empty<byte>();
        widthIn = graphic.WidthInches ?? 3.0;
        heightIn = graphic.HeightInches ?? widthIn * 0.52;

        var ext = graphic.SuggestedExtension;
        if (string.Equals(ext, ".png", StringComparison.OrdinalIgnoreCase))
        {
            pngBytes = graphic.ImageBytes;
            return pngBytes.Length > 0;
        }

        return ImageMagickCli.TryConvertToPng(graphic.ImageBytes, ext, out pngBytes);
    }

    /// <summary>
    /// Each tab line claims the first unused paragraph, in document order, that matches it. Matched
    /// rows are sorted by paragraph position and split into runs of consecutive positions, and each
    /// run becomes one table. Positions 4, 5 and 9 give a two-row table and a one-row table.
    /// </summary>
    private static bool RestoreTabbedColumns(
        XDocument content,
        XDocument styles,
        WpdPageSetup? pageSetup,
        IReadOnlyList<WpdTabLayoutReader.TabbedLine> tabLines)
    {
        if (tabLines.Count == 0)
            return false;

        var body = content.Root?.Element(OfficeNs + "body")?.Element(OfficeNs + "text");
        if (body is null)
            return false;

        // Descendants also includes paragraphs nested inside other elements, and a row's position
        // is its index in this flat list.
        var paragraphs = body.Descendants(TextNs + "p").ToList();
        if (paragraphs.Count == 0)
            return false;

        var orders = new Dictionary<XElement, int>();
        for (var i = 0; i < paragraphs.Count; i++)
            orders[paragraphs[i]] = i;

        // A paragraph can back at most one tab line.
        var used = new HashSet<XElement>();
        var rows = new List<TabColumnRow>();
        foreach (var line in tabLines)
        {
            // Lines with no right-hand text are skipped.
            if (line.RightTextNormalized.Length < 1)
                continue;

            XElement? target = null;
            var leftNodes = new List<XNode>();
            var rightNodes = new List<XNode>();

            // With left text present, the normalized paragraph must contain left and right joined
            // directly or by one space. Both pieces must also be found again in the raw text to
            // slice the nodes.
            if (line.LeftTextNormalized.Length >= 1)
            {
                foreach (var p in paragraphs)
                {
                    if (used.Contains(p))
                        continue;

                    var plain = ParagraphPlainText(p);
                    var normParagraph = WpdHardBreakReader.NormalizeVisibleText(plain);
                    // Only the success of TrySplitFlattenedTabLine matters here; its out values
                    // are discarded.
                    if (normParagraph.Length == 0
                        || !TrySplitFlattenedTabLine(normParagraph, line.LeftTextNormalized, line.RightTextNormalized,
                            out _, out _)
                        || !TrySliceTabPair(p, plain, line.LeftText, line.RightText, out leftNodes, out rightNodes))
                        continue;

                    target = p;
                    break;
                }
            }
            else
            {
                // With right text only, the normalized paragraph must equal or start with the
                // right text and be at most two characters longer. For "Page 12", that means at
                // most 9 characters.
                foreach (var p in paragraphs)
                {
                    if (used.Contains(p))
                        continue;

                    var plain = ParagraphPlainText(p);
                    var normParagraph = WpdHardBreakReader.NormalizeVisibleText(plain);
                    if (normParagraph.Length == 0)
                        continue;

                    if (!string.Equals(normParagraph, line.RightTextNormalized, StringComparison.Ordinal)
                        && !normParagraph.StartsWith(line.RightTextNormalized, StringComparison.Ordinal))
                        continue;

                    if (normParagraph.Length > line.RightTextNormalized.Length + 2)
                        continue;

                    if (!TryFindFlexible(plain, line.RightText, out var rStart, out var rEnd))
                        continue;

                    leftNodes = new List<XNode>();
                    // The right cell runs from the match start to the end of the paragraph, and
                    // any text before the match is dropped.
                    rightNodes = ExtractTextRange(p, rStart, plain.Length);
                    target = p;
                    break;
                }
            }

            if (target is null)
                continue;

            used.Add(target);
            // A paragraph without a style name is recorded under "Standard".
            rows.Add(new TabColumnRow
            {
                Paragraph = target,
                Index = orders[target],
                LeftNodes = leftNodes,
                RightNodes = rightNodes,
                TabStopInches = line.TabStopInches,
                ParagraphStyle = (string?)target.Attribute(TextNs + "style-name") ?? "Standard"
            });
        }

        if (rows.Count == 0)
            return false;

        // Tab lines can match paragraphs out of document order, so rows are sorted before grouping
        // by adjacency.
        rows.Sort((a, b) => a.Index.CompareTo(b.Index));
        EnsureOdtNamespace(content, "table", TableNs.NamespaceName);
        var nextStyleId = 1;
        var changed = false;
        var group = new List<TabColumnRow>();
        // Flush shares group, changed and nextStyleId with the loop. Passing nextStyleId by ref
        // gives each table a distinct WpdColsN name.
        void Flush()
        {
            if (group.Count == 0)
                return;
            ReplaceRowsWithColumnTable(content, styles, pageSetup, group, ref nextStyleId);
            group.Clear();
            changed = true;
        }

        foreach (var row in rows)
        {
            // A row starts a new table whenever its index is not exactly one past the previous
            // row's index.
            if (group.Count > 0 && row.Index != group[^1].Index + 1)
                Flush();
            group.Add(row);
        }
        // Emits the last run, which no later gap would flush.
        Flush();

        return changed;
    }

    /// <summary>
    /// The left column width is the largest tab stop minus the left margin, with a minimum of
    /// 0.8in. When the page width exceeds tab plus right margin, the right column is page minus
    /// right margin minus tab, with a minimum of 1in; otherwise it is 2.4in. With margins of 1in,
    /// tab 3.5 and page 8.5, the columns are 2.5in and 4in, for a 6.5in table.
    /// </summary>
    private static void ReplaceRowsWithColumnTable(
        XDocument content,
        XDocument styles,
        WpdPageSetup? pageSetup,
        List<TabColumnRow> rows,
        ref int nextStyleId)
    {
        var left = pageSetup?.LeftMarginInches ?? 0;
        var right = pageSetup?.RightMarginInches ?? 0;
        var tab = rows.Max(row => row.TabStopInches);
        var leftWidth = Math.Max(0.8, tab - left);
        var rightWidth = pageSetup?.PageWidthInches is { } page && page > tab + right
            ? Math.Max(1.0, page - right - tab)
            : 2.4;
        var totalWidth = leftWidth + rightWidth;

        EnsureAutomaticStyles(styles, content, out var autoStyles);
        var tableStyle = "WpdCols" + (nextStyleId++).ToString(CultureInfo.InvariantCulture);
        var leftCol = tableStyle + "L";
        var rightCol = tableStyle + "R";
        var cellStyle = tableStyle + "C";

        autoStyles.Add(new XElement(StyleNs + "style",
            new XAttribute(StyleNs + "name", tableStyle),
            new XAttribute(StyleNs + "family", "table"),
            new XElement(StyleNs + "table-properties",
                new XAttribute(TableNs + "align", "left"),
                new XAttribute(TableNs + "border-model", "collapsing"),
                new XAttribute(StyleNs + "width", FormatInches(totalWidth)),
                new XAttribute(FoNs + "margin-left", "0in"),
                new XAttribute(FoNs + "margin-right", "0in"),
                new XAttribute(FoNs + "border", "none"))));
        autoStyles.Add(ColumnStyle(leftCol, leftWidth));
        autoStyles.Add(ColumnStyle(rightCol, rightWidth));
        autoStyles.Add(new XElement(StyleNs + "style",
            new XAttribute(StyleNs + "name", cellStyle),
            new XAttribute(StyleNs + "family", "table-cell"),
            new XElement(StyleNs + "table-cell-properties",
                new XAttribute(FoNs + "border", "none"),
                new XAttribute(FoNs + "border-left", "none"),
                new XAttribute(FoNs + "border-right", "none"),
                new XAttribute(FoNs + "border-top", "none"),
                new XAttribute(FoNs + "border-bottom", "none"),
                new XAttribute(FoNs + "padding", "0in"),
                new XAttribute(FoNs + "padding-left", "0in"),
                new XAttribute(FoNs + "padding-right", "0in"),
                new XAttribute(StyleNs + "vertical-align", "top"))));

        var paragraphStyles = new Dictionary<string, string>(StringComparer.Ordinal);
        // Creates one zero-margin, left-aligned, non-wrapping paragraph style per distinct source
        // style and caches it. Suffixes follow creation order, P0, P1 and so on, so rows with the
        // same source style share a derived style.
        string ParagraphStyleFor(string parent)
        {
            if (paragraphStyles.TryGetValue(parent, out var existing))
                return existing;

            var paragraphStyle = tableStyle + "P" + paragraphStyles.Count.ToString(CultureInfo.InvariantCulture);
            autoStyles.Add(new XElement(StyleNs + "style",
                new XAttribute(StyleNs + "name", paragraphStyle),
                new XAttribute(StyleNs + "family", "paragraph"),
                new XAttribute(StyleNs + "parent-style-name", parent),
                new XElement(StyleNs + "paragraph-properties",
                    new XAttribute(FoNs + "margin-left", "0in"),
                    new XAttribute(FoNs + "margin-right", "0in"),
                    new XAttribute(FoNs + "margin-top", "0in"),
                    new XAttribute(FoNs + "margin-bottom", "0in"),
                    new XAttribute(FoNs + "text-indent", "0in"),
                    new XAttribute(FoNs + "text-align", "left"),
                    new XAttribute(FoNs + "wrap-option", "no-wrap"))));
            paragraphStyles[parent] = paragraphStyle;
            return paragraphStyle;
        }

        var table = new XElement(TableNs + "table",
            new XAttribute(TableNs + "name", tableStyle),
            new XAttribute(TableNs + "style-name", tableStyle),
            new XElement(TableNs + "table-column", new XAttribute(TableNs + "style-name", leftCol)),
            new XElement(TableNs + "table-column", new XAttribute(TableNs + "style-name", rightCol)));
        foreach (var row in rows)
        {
            var paragraphStyle = ParagraphStyleFor(row.ParagraphStyle);
            table.Add(new XElement(TableNs + "table-row",
                Cell(cellStyle, paragraphStyle, row.LeftNodes),
                Cell(cellStyle, paragraphStyle, row.RightNodes)));
        }

        // The table is inserted before the first row's paragraph, and then every grouped paragraph
        // is removed. Cell contents are new nodes built by ExtractTextRange, so removing the
        // source paragraphs does not empty the cells.
        rows[0].Paragraph.AddBeforeSelf(table);
        foreach (var row in rows)
            row.Paragraph.Remove();
    }

    private static XElement ColumnStyle(string name, double widthInches)
    {
        return new XElement(StyleNs + "style",
            new XAttribute(StyleNs + "name", name),
            new XAttribute(StyleNs + "family", "table-column"),
            new XElement(StyleNs + "table-column-properties", new XAttribute(StyleNs + "column-width", FormatInches(widthInches))));
    }

    /// <summary>
    /// An empty node list still yields a styled paragraph in the cell, holding only empty text.
    /// </summary>
    private static XElement Cell(string cellStyle, string paragraphStyle, List<XNode> nodes)
    {
        var paragraph = new XElement(TextNs + "p", new XAttribute(TextNs + "style-name", paragraphStyle));
        if (nodes.Count == 0)
            paragraph.Add(new XText(string.Empty));
        else
            paragraph.Add(nodes);
        return new XElement(TableNs + "table-cell", new XAttribute(TableNs + "style-name", cellStyle), paragraph);
    }

    /// <summary>
    /// The right text is searched only from the end of the left match, so the two cannot overlap.
    /// The text between them, such as the tab or a space, goes into neither cell. The offsets are
    /// applied to the paragraph's XText descendants, so they line up only when plain is the
    /// concatenation of those texts. Success requires a non-empty right slice.
    /// </summary>
    private static bool TrySliceTabPair(
        XElement paragraph,
        string plain,
        string leftText,
        string rightText,
        out List<XNode> leftNodes,
        out List<XNode> rightNodes)
    {
        leftNodes = new List<XNode>();
        rightNodes = new List<XNode>();
        if (!TryFindFlexible(plain, leftText, out var lStart, out var lEnd))
            return false;
        if (!TryFindFlexible(plain, rightText, lEnd, out var rStart, out _))
            return false;

        leftNodes = ExtractTextRange(paragraph, lStart, lEnd);
        rightNodes = ExtractTextRange(paragraph, rStart, plain.Length);
        return rightNodes.Count > 0;
    }

    /// <summary>
    /// Walks the XText descendants in document order with a running offset and keeps the overlap of
    /// each chunk with [start, end). For chunks "Name" (0–4) and "\tPage 3" (4–11), the range 5..11
    /// yields "Page 3" from the second chunk. An empty or inverted range yields no nodes.
    /// </summary>
    private static List<XNode> ExtractTextRange(XElement paragraph, int start, int end)
    {
        var nodes = new List<XNode>();
        if (end <= start)
            return nodes;

        var cursor = 0;
        foreach (var text in paragraph.DescendantNodes().OfType<XText>().ToList())
        {
            var chunk = text.Value;
            var chunkStart = cursor;
            var chunkEnd = cursor + chunk.Length;
            cursor = chunkEnd;
            var from = Math.Max(start, chunkStart);
            var to = Math.Min(end, chunkEnd);
            if (from >= to)
                continue;

            var slice = chunk.Substring(from - chunkStart, to - from);
            nodes.Add(WrapLikeSource(text, slice));
        }

        return nodes;
    }

    /// <summary>
    /// Only the immediate parent span is copied, attributes included, around the slice. Text under
    /// any other parent comes back as bare text.
    /// </summary>
    private static XNode WrapLikeSource(XText text, string slice)
    {
        var parent = text.Parent;
        if (parent is not null && parent.Name == TextNs + "span")
        {
            var clone = new XElement(TextNs + "span");
            foreach (var attribute in parent.Attributes())
                clone.SetAttributeValue(attribute.Name, attribute.Value);
            clone.Add(new XText(slice));
            return clone;
        }

        return new XText(slice);
    }

    /// <summary>
    /// True when the normalized paragraph contains both columns joined directly or by a single space.
    /// </summary>
    private static bool TrySplitFlattenedTabLine(
        string normalizedParagraph,
        string leftNormalized,
        string rightNormalized,
        out string leftSpan,
        out string rightSpan)
    {
        // Tries the direct join before the spaced one. For left "Name" and right "Page 3", either
        // "NamePage 3" or "Name Page 3" matches. On success the out values just echo the
        // normalized inputs; the match position is not returned.
        leftSpan = "";
        rightSpan = "";
        var concatenated = leftNormalized + rightNormalized;
        var withSpace = leftNormalized + " " + rightNormalized;
        string? matched = null;
        if (normalizedParagraph.Contains(concatenated, StringComparison.Ordinal))
            matched = concatenated;
        else if (normalizedParagraph.Contains(withSpace, StringComparison.Ordinal))
            matched = withSpace;
        else
            return false;

        var idx = normalizedParagraph.IndexOf(matched, StringComparison.Ordinal);
        if (idx < 0)
            return false;

        leftSpan = leftNormalized;
        rightSpan = rightNormalized;
        return true;
    }

    private static bool TryFindFlexible(string haystack, string needle, out int start, out int end)
        => TryFindFlexible(haystack, needle, 0, out start, out end);

    /// <summary>
    /// Tries an exact ordinal match from searchFrom first. If that fails, it builds a regex with
    /// the needle's words joined by \s+ and each character escaped and followed by an optional
    /// hyphen. So "tab stop" becomes t-?a-?b\s+s-?t-?o-?p and matches "ta-b   stop". A needle made
    /// only of whitespace that is not found exactly leaves no words and fails.
    /// </summary>
    private static bool TryFindFlexible(string haystack, string needle, int searchFrom, out int start, out int end)
    {
        start = -1;
        end = -1;
        if (string.IsNullOrEmpty(needle) || searchFrom > haystack.Length)
            return false;

        var exact = haystack.IndexOf(needle, searchFrom, StringComparison.Ordinal);
        if (exact >= 0)
        {
            start = exact;
            end = exact + needle.Length;
            return true;
        }

        var parts = Regex.Split(needle, @"\s+").Where(p => p.Length > 0).ToArray();
        if (parts.Length == 0)
            return false;

        var pattern = string.Join(@"\s+", parts.Select(part =>
            string.Join(@"-?", part.Select(ch => Regex.Escape(ch.ToString())))));
        // The regex runs on the tail of the haystack, so the match index is shifted back by
        // searchFrom. A searchFrom equal to the length searches an empty tail.
        var match = Regex.Match(haystack[searchFrom..], pattern, RegexOptions.CultureInvariant);
        if (!match.Success)
            return false;

        start = searchFrom + match.Index;
        end = start + match.Length;
        return true;
    }

    /// <summary>
    /// Scores every paragraph whose normalized text has at least four characters. The anchor ending
    /// with the whole paragraph scores 1000 plus its length. The paragraph ending with the anchor's
    /// tail scores 500 plus the tail length, and containing that tail scores 100 plus the tail
    /// length. The anchor containing a paragraph of eight or more characters scores its length. The
    /// tail is the anchor's last UniqueForcedBreakPrefixLength characters. Because the comparison
    /// is strictly greater, the earliest paragraph wins a tie, and null is returned when nothing
    /// scores.
    /// </summary>
    private static XElement? FindAnchorParagraph(XElement body, string anchorNormalized)
    {
        if (string.IsNullOrEmpty(anchorNormalized))
            return null;

        var paragraphs = body.Descendants(TextNs + "p").ToList();
        var searchSuffix = anchorNormalized.Length <= UniqueForcedBreakPrefixLength
            ? anchorNormalized
            : anchorNormalized[^Math.Min(UniqueForcedBreakPrefixLength, anchorNormalized.Length)..];

        XElement? best = null;
        var bestScore = -1;
        foreach (var p in paragraphs)
        {
            var plain = WpdHardBreakReader.NormalizeVisibleText(ParagraphPlainText(p));
            if (plain.Length < 4)
                continue;

            var score = 0;
            if (anchorNormalized.EndsWith(plain, StringComparison.Ordinal))
                score = 1000 + plain.Length;
            else if (plain.EndsWith(searchSuffix, StringComparison.Ordinal))
                score = 500 + searchSuffix.Length;
            else if (plain.Contains(searchSuffix, StringComparison.Ordinal))
                score = 100 + searchSuffix.Length;
            else if (anchorNormalized.Contains(plain, StringComparison.Ordinal) && plain.Length >= 8)
                score = plain.Length;

            if (score > bestScore)
            {
                bestScore = score;
                best = p;
            }
        }

        return bestScore > 0 ? best : null;
    }
}
