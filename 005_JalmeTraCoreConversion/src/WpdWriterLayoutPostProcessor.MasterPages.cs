/*
 * Rewrites the master pages in the styles document and the paragraph styles in the content
 * document of an ODF package, working on the two XDocuments in place. Body paragraphs are resolved
 * to their styles through a name-keyed map of the content's automatic styles, and each style's
 * master-page-name decides which master a page prints on. Methods that create style clones share
 * an int counter passed by ref, so the WpdFix names they generate within one call chain stay
 * distinct. FindNextMasters, FillMissingNextMasters and AssignNextStyleNames chain through one
 * dictionary: the first builds it, the second completes it and the third writes it. Most methods
 * return true only when they changed something.
 */
using System.Xml.Linq;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Reworks the ODF master pages, paragraph styles and page numbering that the
/// writer produced, so that the converted document paginates along its
/// section breaks: first-page masters get continuation masters, blank pages
/// use the left page layout, stray empty paragraphs around page breaks are
/// removed and page numbers are moved into a centered footer where needed.
/// </summary>
public static partial class WpdWriterLayoutPostProcessor
{
    /// <summary>
    /// Switches the WpdBlankPage master to the "_Left" variant of its page layout, and points its
    /// continuation back at the right-hand master. For example, layout "pm1" becomes "pm1_Left"
    /// when a page-layout of that name exists, and next-style "Main_Left" becomes "Main" when a
    /// non-blank master "Main" exists.
    /// </summary>
    private static bool AssignBlankPagesToLeftLayout(XDocument styles)
    {
        XElement? blankMaster = styles.Descendants(StyleNs + "master-page")
            .FirstOrDefault(e => (string?)e.Attribute(StyleNs + "name") == "WpdBlankPage");
        if (blankMaster == null) return false;
        string? layout = (string?)blankMaster.Attribute(StyleNs + "page-layout-name");
        // A missing layout or one already ending in "_Left" means nothing to do, so running this a
        // second time returns false.
        if (string.IsNullOrEmpty(layout) || layout.EndsWith("_Left", StringComparison.Ordinal)) return false;
        string leftName = layout + "_Left";
        // The left layout must already exist; this method never creates page layouts.
        if (!styles.Descendants(StyleNs + "page-layout").Any(e => (string?)e.Attribute(StyleNs + "name") == leftName)) return false;

        blankMaster.SetAttributeValue(StyleNs + "page-layout-name", leftName);
        string? nextStyle = (string?)blankMaster.Attribute(StyleNs + "next-style-name");
        if (!string.IsNullOrEmpty(nextStyle) && nextStyle.EndsWith("_Left", StringComparison.Ordinal))
        {
            // Strips the suffix by length: "Main_Left" gives "Main".
            string rightNext = nextStyle[..^"_Left".Length];
            if (!IsBlankMasterName(rightNext) && styles.Descendants(StyleNs + "master-page")
                .Any(e => (string?)e.Attribute(StyleNs + "name") == rightNext))
                blankMaster.SetAttributeValue(StyleNs + "next-style-name", rightNext);
        }
        // Reports the layout switch even when the next-style-name was left alone.
        return true;
    }

    /// <summary>
    /// Builds a paragraph style named newName that looks like nextStyle, or like a fresh
    /// Standard-based paragraph style when nextStyle is null. It takes its master page, and
    /// optionally its page break, from carrierStyle. The element is returned detached, so the
    /// caller must insert it into the automatic styles.
    /// </summary>
    private static XElement CreateMergedStyle(string newName, XElement carrierStyle, XElement? nextStyle, bool copyCarrierPageBreak)
    {
        XElement merged = nextStyle == null
            ? new XElement(StyleNs + "style",
                new XAttribute(StyleNs + "name", newName),
                new XAttribute(StyleNs + "family", "paragraph"),
                new XAttribute(StyleNs + "parent-style-name", "Standard"),
                new XElement(StyleNs + "paragraph-properties"))
            : new XElement(nextStyle);
        // The name is set again because a deep copy of nextStyle still carries nextStyle's own
        // name.
        merged.SetAttributeValue(StyleNs + "name", newName);
        string? master = (string?)carrierStyle.Attribute(StyleNs + "master-page-name");
        if (!string.IsNullOrEmpty(master))
            merged.SetAttributeValue(StyleNs + "master-page-name", master);
        // Makes sure a paragraph-properties child exists, placing a new one first, so the
        // attributes below always have a target.
        XElement props = merged.Element(StyleNs + "paragraph-properties") ?? new XElement(StyleNs + "paragraph-properties");
        if (merged.Element(StyleNs + "paragraph-properties") == null) merged.AddFirst(props);
        XElement? carrierProps = carrierStyle.Element(StyleNs + "paragraph-properties");
        if (copyCarrierPageBreak)
        {
            // The break is written as "page" whatever form the carrier used, and only when
            // copyCarrierPageBreak asks for it.
            if (IsPageBreak((string?)carrierProps?.Attribute(FoNs + "break-before")))
                props.SetAttributeValue(FoNs + "break-before", "page");
        }
        string? pageNumber = (string?)carrierProps?.Attribute(StyleNs + "page-number");
        // An empty or "auto" value is not copied. For example, carrier "3" overrides nextStyle's
        // value, while carrier "auto" leaves nextStyle's value in place.
        if (!string.IsNullOrEmpty(pageNumber) && pageNumber != "auto")
            props.SetAttributeValue(StyleNs + "page-number", pageNumber);
        return merged;
    }

    /// <summary>
    /// Removes visually-empty paragraphs that carry a <c>fo:break-before</c> at
    /// the start of the body. A leading blank paragraph would otherwise
    /// paginate as a separate first page before the real first page.
    /// </summary>
    private static bool DropLeadingEmptyParagraphs(
        XElement bodyText,
        Dictionary<string, XElement> styleMap)
    {
        bool removed = false;
        // The snapshot lets paragraphs be removed while looping. The loop stops at the first
        // paragraph that has content or lacks a break: [empty+break, empty+break, text] loses two,
        // but [empty, empty+break] loses none.
        foreach (var child in bodyText.Elements().Where(IsParagraphOrHeading).ToList())
        {
            if (!IsVisuallyEmpty(child)) break;
            if (!StyleHasPageBreak(child, styleMap)) break;
            child.Remove();
            removed = true;
        }
        return removed;
    }

    /// <summary>
    /// Removes visually-empty paragraphs that precede a paragraph with
    /// <c>fo:break-before</c>, with only other empty paragraphs in between.
    /// Such empty paragraphs are separators between page sections, not real
    /// content — the page break already gives the separation.
    /// </summary>
    private static bool DropEmptiesImmediatelyBeforePageBreaks(
        XElement bodyText,
        Dictionary<string, XElement> styleMap)
    {
        // Only paragraphs and headings are listed, so other body elements are skipped when looking
        // for the next paragraph.
        var children = bodyText.Elements().Where(IsParagraphOrHeading).ToList();
        var toRemove = new List<XElement>();
        for (int i = 0; i < children.Count; i++)
        {
            if (!IsVisuallyEmpty(children[i])) continue;
            // An empty paragraph that carries the break itself is kept, because it is the one that
            // starts the new page.
            if (StyleHasPageBreak(children[i], styleMap)) continue;
            // Look at the next paragraph; if it has a page break, this is
            // a runaway spacer — drop it.
            XElement? next = null;
            // Scans forward across empty paragraphs only. The first paragraph with a break marks
            // the current one as a spacer, while any non-empty paragraph ends the scan without a
            // match. In [text, E, E, B] both E paragraphs are removed.
            for (int j = i + 1; j < children.Count; j++)
            {
                if (StyleHasPageBreak(children[j], styleMap)) { next = children[j]; break; }
                if (!IsVisuallyEmpty(children[j])) break;
            }
            if (next != null) toRemove.Add(children[i]);
        }
        // Removal waits until the scan ends, so the indices into children stay valid and each
        // check sees the original sequence.
        foreach (var dead in toRemove) dead.Remove();
        return toRemove.Count > 0;
    }

    /// <summary>
    /// Learns, in body order, which master follows each first-page master. After a paragraph on a
    /// first-page master, the next paragraph whose master differs, has a number in its header and
    /// is not itself a first-page master becomes the continuation. For example, the sequence
    /// WpdFirst_A, WpdFirst_A, Main gives WpdFirst_A → Main.
    /// </summary>
    private static Dictionary<string, string> FindNextMasters(
        XDocument content,
        XDocument styles,
        HashSet<string> firstPageMasters)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (firstPageMasters.Count == 0) return map;

        XElement? autoStyles = content.Root?.Element(OfficeNs + "automatic-styles");
        XElement? bodyText = content.Root?.Element(OfficeNs + "body")?.Element(OfficeNs + "text");
        if (autoStyles == null || bodyText == null) return map;
        // Only automatic styles are indexed, so paragraphs that use common styles are skipped
        // below. The style names must be unique, or ToDictionary throws.
        var styleMap = autoStyles.Elements(StyleNs + "style")
            .Where(e => (string?)e.Attribute(StyleNs + "name") != null)
            .ToDictionary(e => (string)e.Attribute(StyleNs + "name")!, StringComparer.Ordinal);

        string? pendingNext = null;
        foreach (var child in bodyText.Elements().Where(IsParagraphOrHeading))
        {
            string? styleName = (string?)child.Attribute(TextNs + "style-name");
            if (styleName == null || !styleMap.TryGetValue(styleName, out var style)) continue;
            string? master = (string?)style.Attribute(StyleNs + "master-page-name");
            if (string.IsNullOrEmpty(master)) continue;
            if (pendingNext != null && !string.Equals(master, pendingNext, StringComparison.Ordinal)
                && MasterHasHeaderNumber(styles, master) && !firstPageMasters.Contains(master))
            {
                // TryAdd keeps the first continuation found, so a first-page master that is
                // entered again later keeps its earlier mapping.
                map.TryAdd(pendingNext, master);
                pendingNext = null;
            }
            // A new first-page master replaces any pending one that has not been resolved yet.
            if (firstPageMasters.Contains(master)) pendingNext = master;
        }
        return map;
    }

    /// <summary>
    /// Provides a sequence for each first-page master (<c>WpdFirst_*</c>)
    /// that the body never directly enters. Without a
    /// <c>next-style-name</c> entry, the first-page master carries no
    /// continuation attribute and no forward-walk can reach it. The next
    /// header-numbered master in document order is wired as the continuation.
    /// </summary>
    private static Dictionary<string, string> FillMissingNextMasters(
        XDocument styles,
        HashSet<string> firstPageMasters,
        Dictionary<string, string> map)
    {
        // Updates the map passed in and returns that same instance. Entries found from the body
        // take precedence over this fallback.
        foreach (var first in firstPageMasters)
        {
            if (map.ContainsKey(first)) continue;
            string? following = FindFollowingHeaderMaster(styles, first);
            if (!string.IsNullOrEmpty(following)) map[first] = following;
        }
        return map;
    }

    /// <summary>
    /// Walks the masters in the styles document in order. After firstPageMaster appears, it returns
    /// the first master that is neither WpdFirst_* nor *_Left and whose header holds a page number.
    /// If none is found, or firstPageMaster is not present at all, it falls back to the first
    /// qualifying master anywhere, including ones earlier in the list.
    /// </summary>
    private static string? FindFollowingHeaderMaster(XDocument styles, string firstPageMaster)
    {
        bool seen = false;
        foreach (var master in styles.Descendants(StyleNs + "master-page"))
        {
            string? name = (string?)master.Attribute(StyleNs + "name");
            if (string.IsNullOrEmpty(name)) continue;
            if (string.Equals(name, firstPageMaster, StringComparison.Ordinal)) { seen = true; continue; }
            if (!seen) continue;
            if (name.StartsWith("WpdFirst_", StringComparison.Ordinal)) continue;
            if (name.EndsWith("_Left", StringComparison.Ordinal)) continue;
            if (master.Element(StyleNs + "header")?.Descendants(TextNs + "page-number").Any() == true) return name;
        }
        return styles.Descendants(StyleNs + "master-page")
            .Select(e => (string?)e.Attribute(StyleNs + "name"))
            .FirstOrDefault(n => !string.IsNullOrEmpty(n)
                                 && !string.Equals(n, firstPageMaster, StringComparison.Ordinal)
                                 && !n!.StartsWith("WpdFirst_", StringComparison.Ordinal)
                                 && !n.EndsWith("_Left", StringComparison.Ordinal)
                                 && MasterHasHeaderNumber(styles, n));
    }

    /// <summary>
    /// Writes each mapped continuation onto its master, but only where no next-style-name exists
    /// yet, so a continuation the writer already set is never overwritten.
    /// </summary>
    private static bool AssignNextStyleNames(
        XDocument styles, IReadOnlyDictionary<string, string> nextMasters)
    {
        if (nextMasters.Count == 0) return false;
        bool changed = false;
        foreach (var master in styles.Descendants(StyleNs + "master-page"))
        {
            string? name = (string?)master.Attribute(StyleNs + "name");
            if (name == null || !nextMasters.TryGetValue(name, out var next) || string.IsNullOrEmpty(next)) continue;
            if (master.Attribute(StyleNs + "next-style-name") == null)
            {
                master.SetAttributeValue(StyleNs + "next-style-name", next);
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Makes every paragraph before the first bottom-center opening use an
    /// unnumbered clone of its master, and removes the page number from
    /// <c>Standard</c> when no later paragraph still relies on it.
    /// </summary>
    private static bool StripPageNumbersBeforeFirstBottomCenter(
        XDocument content, XDocument styles,
        IReadOnlyList<WpdHardBreakReader.BottomCenterOpening> openings)
    {
        // Openings are tried in list order, and the first one whose following text matches a
        // paragraph becomes the cut-off, even if a later opening would match an earlier paragraph.
        if (openings.Count == 0) return false;
        XElement? autoStyles = content.Root?.Element(OfficeNs + "automatic-styles");
        XElement? bodyText = content.Root?.Element(OfficeNs + "body")?.Element(OfficeNs + "text");
        if (autoStyles == null || bodyText == null) return false;

        var styleMap = autoStyles.Elements(StyleNs + "style")
            .Where(e => (string?)e.Attribute(StyleNs + "name") != null)
            .ToDictionary(e => (string)e.Attribute(StyleNs + "name")!, StringComparer.Ordinal);
        var blocks = bodyText.Elements().Where(IsParagraphOrHeading).ToList();

        XElement? first = null;
        foreach (var opening in openings)
        {
            first = FindMatchingParagraph(blocks, 0, opening.FollowingTextNormalized);
            if (first != null) break;
        }
        if (first == null) return false;

        // Caches one numberless clone per original master, so every paragraph on the same master
        // shares a single clone.
        var styleForMaster = new Dictionary<string, string>(StringComparer.Ordinal);
        bool changed = false;
        int nextFixId = 1;
        foreach (var block in blocks)
        {
            // The opening paragraph itself and everything after it keep their masters.
            if (ReferenceEquals(block, first)) break;

            // A paragraph without its own master prints on Standard.
            string? originalMaster = ParagraphMasterName(block, styleMap);
            if (string.IsNullOrEmpty(originalMaster))
            {
                // When Standard has no number there is nothing to strip for a paragraph without a
                // master.
                if (!MasterHasPageNumber(styles, "Standard")) continue;
                originalMaster = "Standard";
            }
            else if (!MasterHasPageNumber(styles, originalMaster))
            {
                continue;
            }
            if (!styleForMaster.TryGetValue(originalMaster, out var numberless))
            {
                numberless = EnsureUnnumberedCloneOfMaster(styles, originalMaster);
                // A null clone means the source master does not exist. The paragraph is left as it
                // is, and nothing is cached, so the next block tries again.
                if (numberless == null) continue;
                styleForMaster[originalMaster] = numberless;
            }
            SetMasterOnParagraph(block, styleMap, numberless, autoStyles, ref nextFixId, "WpdFix");
            changed = true;
        }

        // Only remove the page number from Standard itself when no paragraph
        // after the first opening still prints on bare Standard.
        if (MasterHasPageNumber(styles, "Standard") && !BlocksAfterUseBareStandard(blocks, first, styleMap))
        {
            var standard = styles.Descendants(StyleNs + "master-page")
                .FirstOrDefault(e => (string?)e.Attribute(StyleNs + "name") == "Standard");
            // The |= keeps a true result from the loop above even when this step changes nothing.
            if (standard != null) changed |= RemovePageNumbersFromMaster(standard);
        }
        return changed;
    }

    /// <summary>
    /// Returns true when any block strictly after firstOpening has no master of its own. If
    /// firstOpening is not in blocks, this returns false.
    /// </summary>
    private static bool BlocksAfterUseBareStandard(
        IReadOnlyList<XElement> blocks, XElement firstOpening, Dictionary<string, XElement> styleMap)
    {
        bool after = false;
        foreach (var block in blocks)
        {
            if (ReferenceEquals(block, firstOpening)) { after = true; continue; }
            if (after && string.IsNullOrEmpty(ParagraphMasterName(block, styleMap))) return true;
        }
        return false;
    }

    /// <summary>
    /// Starts the recursion with an empty set of masters being visited.
    /// </summary>
    private static string? EnsureUnnumberedCloneOfMaster(XDocument styles, string sourceName)
        => EnsureUnnumberedCloneOfMaster(styles, sourceName, new HashSet<string>(StringComparer.Ordinal));

    /// <summary>
    /// Creates the numberless variant for <paramref name="sourceName"/>.
    /// Numbered continuation masters and left-page continuations get
    /// numberless clones too, so the page sequence cannot return to the
    /// original numbered master later in the document.
    /// </summary>
    private static string? EnsureUnnumberedCloneOfMaster(
        XDocument styles, string sourceName, HashSet<string> visiting)
    {
        // Reuses an existing clone, such as "WpdUnnumbered_Main" for "Main", so repeated calls do
        // not add duplicates.
        string cloneName = "WpdUnnumbered_" + sourceName;
        if (styles.Descendants(StyleNs + "master-page")
                .FirstOrDefault(e => (string?)e.Attribute(StyleNs + "name") == cloneName) is { } existing)
        {
            return cloneName;
        }
        // Breaks cycles. With A → A_Left → A, the inner call for A returns "WpdUnnumbered_A"
        // before that clone is added, and the outer call adds it at the end.
        if (!visiting.Add(sourceName)) return cloneName;

        var source = styles.Descendants(StyleNs + "master-page")
            .FirstOrDefault(e => (string?)e.Attribute(StyleNs + "name") == sourceName);
        if (source == null) return null;

        // Deep copy, so the numbers are removed from the clone while the source master keeps them.
        var clone = new XElement(source);
        clone.SetAttributeValue(StyleNs + "name", cloneName);
        RemovePageNumbersFromMaster(clone);

        string? nextName = (string?)source.Attribute(StyleNs + "next-style-name");
        // A continuation is cloned when it is numbered or is a "_Left" master. Any other
        // continuation is kept by its original name.
        if (!string.IsNullOrEmpty(nextName) && MasterHasPageNumber(styles, nextName))
        {
            string? cloneNext = EnsureUnnumberedCloneOfMaster(styles, nextName, visiting);
            if (!string.IsNullOrEmpty(cloneNext))
                clone.SetAttributeValue(StyleNs + "next-style-name", cloneNext);
        }
        else if (!string.IsNullOrEmpty(nextName) && nextName.EndsWith("_Left", StringComparison.Ordinal))
        {
            string? cloneNext = EnsureUnnumberedCloneOfMaster(styles, nextName, visiting);
            if (!string.IsNullOrEmpty(cloneNext))
                clone.SetAttributeValue(StyleNs + "next-style-name", cloneNext);
        }

        // Appended beside the source. Clones made by recursive calls are added before this one
        // because those calls finish first.
        source.Parent?.Add(clone);
        return cloneName;
    }

    /// <summary>
    /// Removes every text:page-number in the master. A text:p that held one is dropped when it is
    /// left with no element children and no non-whitespace text, so "Page &lt;number&gt;" keeps its
    /// paragraph because "Page " remains. Direct style:header and style:footer children that are
    /// left empty are then removed. The return value is true only when a page number was removed.
    /// </summary>
    private static bool RemovePageNumbersFromMaster(XElement master)
    {
        bool changed = false;
        foreach (var pn in master.Descendants(TextNs + "page-number").ToList())
        {
            var para = pn.Ancestors(TextNs + "p").FirstOrDefault();
            pn.Remove();
            if (para != null
                && !para.DescendantNodes().OfType<XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value))
                && !para.Descendants(TextNs + "page-number").Any()
                && !para.Elements().Any())
            {
                para.Remove();
            }
            changed = true;
        }
        // Headers that were already empty are removed here too, even though that alone does not
        // set changed.
        foreach (var header in master.Elements(StyleNs + "header").ToList())
        {
            if (!header.Elements().Any()
                && !header.DescendantNodes().OfType<XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value)))
            {
                header.Remove();
            }
        }
        foreach (var footer in master.Elements(StyleNs + "footer").ToList())
        {
            if (!footer.Elements().Any()
                && !footer.DescendantNodes().OfType<XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value)))
            {
                footer.Remove();
            }
        }
        return changed;
    }

    /// <summary>
    /// Points each numbered forced page at a master whose footer carries its
    /// page number, and restarts the page numbering at the first such page.
    /// </summary>
    private static bool ApplyBottomCenterPageNumbers(
        XDocument content, XDocument styles,
        IReadOnlyList<WpdHardBreakReader.BottomCenterOpening> openings)
    {
        // For each opening, this finds its paragraph and the paragraph that starts its page. Pages
        // whose master already has the number in the footer only have their numbering restarted.
        // All other pages are moved to the shared WpdBottomCenter master, their title face is
        // applied, and the numbering is restarted on the first page handled.
        if (openings.Count == 0) return false;
        XElement? autoStyles = content.Root?.Element(OfficeNs + "automatic-styles");
        XElement? bodyText = content.Root?.Element(OfficeNs + "body")?.Element(OfficeNs + "text");
        if (autoStyles == null || bodyText == null) return false;

        var styleMap = autoStyles.Elements(StyleNs + "style")
            .Where(e => (string?)e.Attribute(StyleNs + "name") != null)
            .ToDictionary(e => (string)e.Attribute(StyleNs + "name")!, StringComparer.Ordinal);
        var blocks = bodyText.Elements().Where(IsParagraphOrHeading).ToList();
        bool changed = false;
        int nextFixId = 1;
        // The bottom-center master is created lazily, once, and reused for every later opening.
        string? newMaster = null;
        // The page numbering is restarted only at the first forced page.
        bool assigned = false;
        foreach (var opening in openings)
        {
            var paragraph = FindMatchingParagraph(blocks, 0, opening.FollowingTextNormalized);
            if (paragraph == null) continue;
            var first = FindPageStartForForcedBreak(paragraph, styleMap);
            if (PageNumberIsAlreadyInTheFooter(first, styleMap, styles)
                || PageNumberIsAlreadyInTheFooter(paragraph, styleMap, styles))
            {
                if (!assigned)
                {
                    changed |= RestartPageNumberAt(first, styleMap, autoStyles, ref nextFixId);
                    assigned = true;
                }
                continue;
            }
            newMaster ??= EnsureBottomCenterMaster(styles);
            // Without a usable bottom-center master, none of the remaining openings can be moved,
            // so the loop ends.
            if (newMaster == null) break;
            RemoveEmptyParagraphsImmediatelyBefore(paragraph, styleMap);
            // Found again because the paragraphs above were just removed, which can change which
            // paragraph starts the page.
            first = FindPageStartForForcedBreak(paragraph, styleMap);
            SetMasterOnParagraph(first, styleMap, newMaster, autoStyles, ref nextFixId, "WpdFix");
            changed |= ApplySectionTitleFace(paragraph, styleMap, autoStyles,
                opening.TitlePointSize, ref nextFixId);
            if (!assigned)
            {
                changed |= RestartPageNumberAt(first, styleMap, autoStyles, ref nextFixId);
                assigned = true;
            }
            // A paragraph was moved to the new master, so the result is true even when the other
            // steps report no change.
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Gives the paragraph a cloned style whose paragraph properties restart
    /// the page number at 1, unless its style already does so.
    /// </summary>
    private static bool RestartPageNumberAt(
        XElement paragraph, Dictionary<string, XElement> styleMap,
        XElement auto, ref int nextFixId)
    {
        // A paragraph whose style is not an automatic style is left unchanged and returns false.
        string? styleName = (string?)paragraph.Attribute(TextNs + "style-name");
        if (styleName == null || !styleMap.TryGetValue(styleName, out var style)) return false;
        XElement? props = style.Element(StyleNs + "paragraph-properties");
        if (props != null && string.Equals(
                (string?)props.Attribute(StyleNs + "page-number"), "1", StringComparison.Ordinal))
        {
            return false;
        }
        // Clones the style instead of editing it, so other paragraphs that share the style do not
        // restart their numbering.
        string fixName = UniqueStyleName(styleMap, "WpdFix", ref nextFixId);
        var clone = new XElement(style);
        clone.SetAttributeValue(StyleNs + "name", fixName);
        props = clone.Element(StyleNs + "paragraph-properties") ?? new XElement(StyleNs + "paragraph-properties");
        // Adds the properties element first when the clone had none.
        if (props.Parent == null) clone.AddFirst(props);
        props.SetAttributeValue(StyleNs + "page-number", "1");
        auto.Add(clone);
        // Registering the clone keeps later lookups and later UniqueStyleName calls aware of the
        // new name.
        styleMap[fixName] = clone;
        paragraph.SetAttributeValue(TextNs + "style-name", fixName);
        return true;
    }

    /// <summary>
    /// Drops the empty or space-only paragraphs immediately above a forced
    /// page, stopping at a blank-page paragraph or one with a page break.
    /// </summary>
    private static void RemoveEmptyParagraphsImmediatelyBefore(
        XElement paragraph, Dictionary<string, XElement> styleMap)
    {
        // Walks backwards over sibling nodes. It stops at any node that is not a paragraph or
        // heading element, at a blank-page paragraph, at a paragraph with a page break, and at any
        // paragraph with content.
        XNode? previous = paragraph.PreviousNode;
        while (previous is XElement block && IsParagraphOrHeading(block)
               && !IsBlankPageStyle((string?)block.Attribute(TextNs + "style-name"))
               && !StyleHasPageBreak(block, styleMap)
               && IsVisuallyEmpty(block))
        {
            // The previous node is read before Remove, because a detached node has no parent and
            // so no previous sibling.
            XNode? before = block.PreviousNode;
            block.Remove();
            previous = before;
        }
    }

    /// <summary>
    /// True when the paragraph's master page already carries a page number in
    /// the footer and none in the header.
    /// </summary>
    private static bool PageNumberIsAlreadyInTheFooter(
        XElement paragraph, Dictionary<string, XElement> styleMap, XDocument styles)
    {
        // Resolves the master only through automatic styles. A paragraph with no resolvable
        // master, or a master missing from the styles document, gives false.
        string? styleName = (string?)paragraph.Attribute(TextNs + "style-name");
        if (styleName == null || !styleMap.TryGetValue(styleName, out var style)) return false;
        string? masterName = (string?)style.Attribute(StyleNs + "master-page-name");
        if (string.IsNullOrEmpty(masterName)) return false;
        var master = styles.Descendants(StyleNs + "master-page")
            .FirstOrDefault(e => (string?)e.Attribute(StyleNs + "name") == masterName);
        if (master == null) return false;
        // Only the direct style:header and style:footer elements are checked.
        bool header = master.Element(StyleNs + "header")?.Descendants(TextNs + "page-number").Any() == true;
        bool footer = master.Element(StyleNs + "footer")?.Descendants(TextNs + "page-number").Any() == true;
        return footer && !header;
    }

    /// <summary>
    /// Returns WpdBottomCenter, creating it on first use as a copy of a numbered master whose
    /// header page number is centered and moved into the footer. The continuation is the source's
    /// own next-style-name, otherwise sourceName + "_Left" when that master exists, otherwise the
    /// source itself.
    /// </summary>
    private static string? EnsureBottomCenterMaster(XDocument styles)
    {
        if (styles.Descendants(StyleNs + "master-page")
                .FirstOrDefault(e => (string?)e.Attribute(StyleNs + "name") == "WpdBottomCenter")
            is not null)
        {
            return "WpdBottomCenter";
        }
        string? sourceName = FindRunningHeaderMaster(styles, new HashSet<string>(StringComparer.Ordinal)) ?? FindAnyNumberedMaster(styles);
        if (string.IsNullOrEmpty(sourceName)) return null;

        var source = styles.Descendants(StyleNs + "master-page")
            .First(e => (string?)e.Attribute(StyleNs + "name") == sourceName);
        var clone = new XElement(source);
        clone.SetAttributeValue(StyleNs + "name", "WpdBottomCenter");
        string? next = (string?)source.Attribute(StyleNs + "next-style-name");
        if (string.IsNullOrEmpty(next))
        {
            string leftName = sourceName + "_Left";
            next = styles.Descendants(StyleNs + "master-page")
                .Any(e => (string?)e.Attribute(StyleNs + "name") == leftName)
                ? leftName
                : sourceName;
        }
        clone.SetAttributeValue(StyleNs + "next-style-name", next);

        XElement? header = clone.Element(StyleNs + "header");
        XElement? pageNumber = header?.Descendants(TextNs + "page-number").FirstOrDefault();
        // If the source's header has no page number, null is returned and the clone, which is
        // still detached, is discarded.
        if (pageNumber == null) return null;
        // Falls back to the number's direct parent when it is not inside a text:p.
        XElement? paragraph = pageNumber.Ancestors(TextNs + "p").FirstOrDefault() ?? pageNumber.Parent;
        if (paragraph == null) return null;
        // This rewrites the paragraph's style name before the paragraph moves, so the footer copy
        // is the centered one.
        CenterParagraph(paragraph, styles);

        XElement footer = clone.Element(StyleNs + "footer") ?? new XElement(StyleNs + "footer");
        if (footer.Parent == null) clone.Add(footer);
        // Remove followed by Add moves the paragraph instead of copying it, and it is appended at
        // the end of the footer.
        paragraph.Remove();
        footer.Add(paragraph);

        // Drop the header once the page number has moved out of it and nothing is left.
        if (header != null && !header.Descendants(TextNs + "page-number").Any()
            && !header.Elements().Any())
        {
            header.Remove();
        }

        // The clone is only attached after every step that can fail has succeeded.
        source.Parent?.Add(clone);
        EnsureFooterSpace(styles, clone);
        return "WpdBottomCenter";
    }

    /// <summary>
    /// Points the paragraph at a "_Center" copy of its automatic style in the styles document, for
    /// example "MP1" becomes "MP1_Center" with fo:text-align set to center. The copy is made only
    /// once and reused by later calls. A paragraph with no style, or with a style that is not an
    /// automatic style, is left unchanged.
    /// </summary>
    private static void CenterParagraph(XElement paragraph, XDocument styles)
    {
        string? styleName = (string?)paragraph.Attribute(TextNs + "style-name");
        if (string.IsNullOrEmpty(styleName)) return;
        // Uses the root's automatic-styles first and falls back to any automatic-styles element
        // further down.
        XElement? automaticStyles = styles.Root?.Element(OfficeNs + "automatic-styles")
            ?? styles.Descendants(OfficeNs + "automatic-styles").FirstOrDefault();
        if (automaticStyles == null) return;
        var style = automaticStyles.Elements(StyleNs + "style")
            .FirstOrDefault(e => (string?)e.Attribute(StyleNs + "name") == styleName);
        if (style == null) return;

        string centeredName = styleName + "_Center";
        if (automaticStyles.Elements(StyleNs + "style").All(e => (string?)e.Attribute(StyleNs + "name") != centeredName))
        {
            var centered = new XElement(style);
            centered.SetAttributeValue(StyleNs + "name", centeredName);
            XElement props = centered.Element(StyleNs + "paragraph-properties") ?? new XElement(StyleNs + "paragraph-properties");
            if (props.Parent == null) centered.Add(props);
            props.SetAttributeValue(FoNs + "text-align", "center");
            automaticStyles.Add(centered);
        }
        paragraph.SetAttributeValue(TextNs + "style-name", centeredName);
    }
}
