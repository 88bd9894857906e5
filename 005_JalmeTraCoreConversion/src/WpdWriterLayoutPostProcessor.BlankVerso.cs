/*
 * Decides from the source WPD file and a rendered PDF whether one chapter opening needs a blank
 * verso inserted before it, or needs a blank page removed, and then rewrites content.xml and
 * styles.xml inside the ODT archive in place. The WPD supplies the facing margins and forced
 * breaks, and the PDF supplies per-page text and left edges. Chapter keys from that analysis are
 * matched against body paragraphs and headings. Edits go through a name-to-style map of the
 * automatic styles and a shared counter, passed by ref, that numbers every generated fix style.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using JalmeTra.Core.Conversion.Wpd;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Repairs body-layout features that WPD stores before paragraph text on the
/// shared WP Character 0x22 page-break carrier and therefore cannot be seen by
/// linear text extraction. Writer requires these attributes to live on paragraph
/// styles, not on a child text span.
/// </summary>
public static partial class WpdWriterLayoutPostProcessor
{
    private static readonly XNamespace OfficeNs = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private static readonly XNamespace StyleNs = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    private static readonly XNamespace TextNs = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private static readonly XNamespace FoNs = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
    private static readonly XNamespace DrawNs = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
    private static readonly XNamespace SvgNs = "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0";
    private static readonly XNamespace XlinkNs = "http://www.w3.org/1999/xlink";
    private static readonly XNamespace TableNs = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private static readonly XNamespace ManifestNs = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";
    /// <summary>
    /// Matches text that begins with "Chapter", whitespace and digits, in any letter case.
    /// </summary>
    private static readonly Regex ChapterStart = new(
        @"^Chapter\s+\d+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches text that begins with one of the listed front-matter or back-matter words as a whole
    /// word, in any letter case.
    /// </summary>
    private static readonly Regex SectionStart = new(
        @"^(Afterword|Appendix|Epilogue|Prologue|Foreword|Preface|Introduction)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Inserts a blank verso before a chapter paragraph whose hard page
    /// carrier ends on a recto in the rendered PDF, or removes a blank page
    /// that follows a left page before a chapter.
    /// </summary>
    public static bool InsertBlankVersoWhenHardPageEndsOnRecto(
        string odtPath,
        string pdfPath,
        string wpdPath)
    {
        // Any missing path leaves the ODT untouched and reports no change.
        if (string.IsNullOrWhiteSpace(wpdPath)
            || !File.Exists(wpdPath)
            || !File.Exists(pdfPath)
            || !File.Exists(odtPath))
        {
            return false;
        }

        // Recto and verso can only be told apart when the WPD page packet yields separate left and
        // right margins, so without them nothing is attempted.
        var paginationSetup = WpdPagePacketReader.TryRead(wpdPath);
        if (paginationSetup == null
            || !paginationSetup.TryGetFacingMargins(
                out var leftMarginInches,
                out var rightMarginInches))
        {
            return false;
        }

        var pdfPages = WpdHardPageVersoBlank.ReadPdfPages(pdfPath);
        var wpdForcedBreaks = WpdHardBreakReader.TryRead(wpdPath);
        var chaptersOnReversedPage = WpdHardPageVersoBlank.ChaptersWhoseBlankFollowsALeftPage(
            pdfPages,
            leftMarginInches,
            rightMarginInches,
            wpdForcedBreaks);

        // Removal wins: if any chapter already has a blank that follows a left page, the insertion
        // list is not computed, so a single run either removes or inserts and never does both.
        IReadOnlyList<string> blankVerso = chaptersOnReversedPage.Count > 0
            ? Array.Empty<string>()
            : WpdHardPageVersoBlank.HardPageChaptersNeedingBlankVerso(
                pdfPages,
                leftMarginInches,
                rightMarginInches,
                wpdForcedBreaks);
        if (chaptersOnReversedPage.Count == 0 && blankVerso.Count == 0)
        {
            return false;
        }

        // Both parts must be present in the archive; an ODT lacking either one is left as it is.
        var entriesMap = ReadAllEntries(odtPath);
        if (!entriesMap.TryGetValue("content.xml", out var contentBytes)
            || !entriesMap.TryGetValue("styles.xml", out var stylesBytes))
        {
            return false;
        }

        var content = XDocument.Parse(Encoding.UTF8.GetString(contentBytes));
        var styles = XDocument.Parse(Encoding.UTF8.GetString(stylesBytes));
        var changed = chaptersOnReversedPage.Count > 0
            ? RemoveBlankBeforeChapters(content, chaptersOnReversedPage)
            : InsertBlankVersoBeforeChapters(content, styles, paginationSetup, blankVerso);
        if (!changed)
        {
            return false;
        }

        // Both parts are written back even on the removal path, where only content.xml was edited,
        // and the whole archive is rewritten from the entry map.
        entriesMap["content.xml"] = SaveXml(content);
        entriesMap["styles.xml"] = SaveXml(styles);
        WriteEntries(odtPath, entriesMap);
        return true;
    }

    private static bool InsertBlankVersoBeforeChapters(
        XDocument content,
        XDocument styles,
        WpdPageSetup pageSetup,
        IReadOnlyList<string> chapterKeys)
    {
        var auto = content.Root?.Element(OfficeNs + "automatic-styles");
        var body = content.Root?.Element(OfficeNs + "body")?.Element(OfficeNs + "text");
        if (auto == null || body == null)
        {
            return false;
        }

        // ToDictionary throws on a duplicate automatic style name; ordinal keys keep names that
        // differ only in case apart.
        var styleMap = auto.Elements(StyleNs + "style")
            .Where(e => e.Attribute(StyleNs + "name") != null)
            .ToDictionary(
                e => (string)e.Attribute(StyleNs + "name")!,
                StringComparer.Ordinal);
        var paragraphs = body.Elements()
            .Where(IsParagraphOrHeading)
            .ToList();
        // Counter shared by ref with the style-creating helpers so each generated name in this
        // pass is distinct.
        var nextFixId = 1;
        // Returns after the first chapter it actually changes, so each call fixes at most one
        // chapter and the remaining keys wait for a later call.
        foreach (var chapterKey in chapterKeys)
        {
            // Each key is searched from the first paragraph, not from the previous match.
            var target = FindMatchingParagraph(paragraphs, 0, chapterKey);
            if (target == null)
            {
                continue;
            }

            var pageStart = FindPageStartForForcedBreak(target, styleMap);
            // A blank-page paragraph already sits just before the page start, so inserting another
            // would add a second blank.
            if (pageStart.PreviousNode is XElement pd
                && IsBlankPageStyle((string?)pd.Attribute(TextNs + "style-name")))
            {
                continue;
            }

            // The blank page goes in first, then blank pages are moved to the left layout, and
            // finally the chapter's page start gets a page break of its own.
            InsertBlankPageBefore(styles, auto, styleMap, pageStart, pageSetup, ref nextFixId);
            AssignBlankPagesToLeftLayout(styles);
            SetBreakBefore(pageStart, auto, styleMap, "page", ref nextFixId);
            return true;
        }

        return false;
    }

    private static bool RemoveBlankBeforeChapters(XDocument content, IReadOnlyList<string> chapterKeys)
    {
        var auto = content.Root?.Element(OfficeNs + "automatic-styles");
        var body = content.Root?.Element(OfficeNs + "body")?.Element(OfficeNs + "text");
        if (auto == null || body == null)
        {
            return false;
        }

        var styleMap = auto.Elements(StyleNs + "style")
            .Where(e => e.Attribute(StyleNs + "name") != null)
            .ToDictionary(
                e => (string)e.Attribute(StyleNs + "name")!,
                StringComparer.Ordinal);
        var paragraphs = body.Elements()
            .Where(IsParagraphOrHeading)
            .ToList();
        var nextFixId = 1;
        foreach (var chapterKey in chapterKeys)
        {
            var target = FindMatchingParagraph(paragraphs, 0, chapterKey);
            if (target == null)
            {
                continue;
            }

            var pageStart = FindPageStartForForcedBreak(target, styleMap);
            // Only a blank-page-styled element immediately before the page start counts; anything
            // else means this chapter has no blank to remove.
            if (pageStart.PreviousNode is not XElement pd
                || !IsBlankPageStyle((string?)pd.Attribute(TextNs + "style-name")))
            {
                continue;
            }

            pd.Remove();
            // After the blank is gone, the chapter still needs its own page break so it keeps
            // starting a new page.
            SetBreakBefore(pageStart, auto, styleMap, "page", ref nextFixId);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns false when the paragraph's automatic style already carries this break-before value.
    /// Otherwise it copies that style, or builds a new one, under a fresh name, sets break-before
    /// on it, and repoints the paragraph at the copy, so other paragraphs sharing the old style
    /// keep their layout.
    /// </summary>
    private static bool SetBreakBefore(
        XElement paragraph,
        XElement auto,
        Dictionary<string, XElement> styleMap,
        string breakBefore,
        ref int nextFixId)
    {
        var currentName = (string?)paragraph.Attribute(TextNs + "style-name");
        XElement clone;
        if (currentName != null
            && styleMap.TryGetValue(currentName, out var source))
        {
            var current = source.Element(StyleNs + "paragraph-properties")
                ?.Attribute(FoNs + "break-before");
            if ((string?)current == breakBefore)
            {
                return false;
            }

            clone = new XElement(source);
        }
        else
        {
            // A paragraph with no style gets a fresh paragraph style based on "Standard"; one not
            // among the automatic styles gets a fresh paragraph style based on its own style.
            clone = new XElement(
                StyleNs + "style",
                new XAttribute(StyleNs + "family", "paragraph"),
                new XAttribute(StyleNs + "parent-style-name", currentName ?? "Standard"),
                new XElement(StyleNs + "paragraph-properties"));
        }

        var newName = UniqueStyleName(styleMap, "WpdFix", ref nextFixId);
        clone.SetAttributeValue(StyleNs + "name", newName);
        // A copied style may lack paragraph properties; the new element is placed first among the
        // style's children.
        var properties = clone.Element(StyleNs + "paragraph-properties");
        if (properties == null)
        {
            properties = new XElement(StyleNs + "paragraph-properties");
            clone.AddFirst(properties);
        }

        properties.SetAttributeValue(FoNs + "break-before", breakBefore);
        auto.Add(clone);
        // The map is updated so later lookups in the same pass see the new style and later
        // generated names avoid it.
        styleMap[newName] = clone;
        paragraph.SetAttributeValue(TextNs + "style-name", newName);
        return true;
    }

    private sealed class TabColumnRow
    {
        public required XElement Paragraph { get; init; }
        public required int Index { get; init; }
        public required List<XNode> LeftNodes { get; init; }
        public required List<XNode> RightNodes { get; init; }
        public required double TabStopInches { get; init; }
        public required string ParagraphStyle { get; init; }
    }

    /// <summary>
    /// Body-text facing hand from a PDF left edge.
    /// </summary>
    private enum FacingHand
    {
        Recto,
        Verso
    }

    /// <summary>
    /// Outcome for one rendered page: whether it has text, whether its left edge puts it on the
    /// recto side, and its normalized text.
    /// </summary>
    public readonly record struct RenderedFacingPage(
        bool HasText,
        bool IsRecto,
        string NormalizedText);

    private static XElement? FindParagraphForRenderedPage(
        IReadOnlyList<XElement> blocks,
        string pageNormalized)
    {
        if (string.IsNullOrEmpty(pageNormalized))
        {
            return null;
        }

        // Only the first 160 characters of the page are searched, so the match reflects what opens
        // the page.
        var search = pageNormalized.Length > 160
            ? pageNormalized[..160]
            : pageNormalized;
        XElement? match = null;
        var bestIndex = int.MaxValue;
        foreach (var block in blocks)
        {
            // Blocks shorter than 8 normalized characters are skipped because they are too short
            // to identify a page reliably.
            var text = WpdHardBreakReader.NormalizeVisibleText(ParagraphPlainText(block));
            if (text.Length < 8)
            {
                continue;
            }

            // Each block is keyed by at most its first 32 characters. For example, a block whose
            // key is found at index 0 beats a block found at index 40. Because the test is <=, a
            // later block found at the same index replaces an earlier one.
            var key = text.Length > 32 ? text[..32] : text;
            var index = search.IndexOf(key, StringComparison.Ordinal);
            if (index >= 0 && index <= bestIndex)
            {
                bestIndex = index;
                match = block;
            }
        }

        return match;
    }

    /// <summary>
    /// Returns the matched paragraph when it names a master page. Otherwise it walks back through
    /// preceding paragraphs and headings that are empty or blank-page styled, and returns the first
    /// one that names a master. The walk stops at any other node, in which case the matched
    /// paragraph is returned.
    /// </summary>
    private static XElement MasterCarrierForRenderedPage(
        XElement matched,
        Dictionary<string, XElement> styleMap)
    {
        if (!string.IsNullOrEmpty(ParagraphMasterName(matched, styleMap)))
        {
            return matched;
        }

        var previous = matched.PreviousNode;
        while (previous is XElement p
            && IsParagraphOrHeading(p)
            && (IsVisuallyEmpty(p)
                || IsBlankPageStyle((string?)p.Attribute(TextNs + "style-name"))))
        {
            if (!string.IsNullOrEmpty(ParagraphMasterName(p, styleMap)))
            {
                return p;
            }

            previous = p.PreviousNode;
        }

        return matched;
    }
}
