/*
 * Rewrites the content.xml and styles.xml parts of an existing ODT package in place, so that its
 * pagination follows the WordPerfect .wpd file it came from. An Apply overload gathers page setup,
 * forced breaks, bottom-center page-number openings, embedded graphics and tabbed lines from the
 * source when one is given or found next to the .odt. ApplyCore then parses both XML parts and
 * runs a fixed chain of passes over the same two documents. The first pass reports master-page
 * names needing footers or suppression, the forced-break pass adds to the footer set, and later
 * master-page passes consume both sets. The package is rewritten only when at least one pass
 * reports a change.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace JalmeTra.Core.Conversion;

public static partial class WpdWriterLayoutPostProcessor
{
    private const int FacingPageTwoMaxLeadingChars = 2200;

    private const string RunningHeaderMinHeight = "0.33in";
    private const double RunningHeaderMinHeightInches = 0.32;

    private const string FooterPaintMinHeight = "0.2in";
    private const double FooterPaintMinHeightInches = 0.15;

    /// <summary>
    /// Minimum length of the stored following text before a paragraph that runs past it still
    /// counts as a match; shorter stored texts only match paragraphs that are a prefix of them.
    /// </summary>
    private const int UniqueForcedBreakPrefixLength = 24;

    public static bool ShouldApply(ProductConfiguration product)
    {
        // Only document output made from .wpd input gets this post-processing.
        if (product.OutputFamily != OutputFamily.Document)
        {
            return false;
        }

        // The comparison ignores case, so ".WPD" qualifies too; an empty extension list returns
        // false.
        foreach (var ext in product.InputExtensions)
        {
            if (string.Equals(ext, ".wpd", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static bool Apply(string odtPath)
    {
        // When no same-named .wpd sits beside the output, the wpdPath is null and every pass runs
        // without source data.
        return Apply(odtPath, FindSiblingWpd(odtPath));
    }

    public static bool Apply(string odtPath, string? wpdPath)
    {
        WpdPageSetup? pageSetup = null;
        IReadOnlyList<WpdForcedBreak> breaks = Array.Empty<WpdForcedBreak>();
        IReadOnlyList<WpdHardBreakReader.BottomCenterOpening> bottomNumbers = Array.Empty<WpdHardBreakReader.BottomCenterOpening>();
        IReadOnlyList<WpdEmbeddedGraphicsReader.EmbeddedGraphic> graphics = Array.Empty<WpdEmbeddedGraphicsReader.EmbeddedGraphic>();
        IReadOnlyList<WpdTabLayoutReader.TabbedLine> tabLines = Array.Empty<WpdTabLayoutReader.TabbedLine>();

        // Each reader runs only when the path names an existing file; otherwise the passes receive
        // a null page setup and empty lists.
        if (!string.IsNullOrWhiteSpace(wpdPath) && File.Exists(wpdPath))
        {
            pageSetup = WpdPagePacketReader.TryRead(wpdPath);
            breaks = WpdHardBreakReader.TryRead(wpdPath);
            bottomNumbers = WpdHardBreakReader.ReadBottomCenterOpenings(wpdPath);
            graphics = WpdEmbeddedGraphicsReader.TryRead(wpdPath);
            tabLines = WpdTabLayoutReader.TryRead(wpdPath);
        }

        return ApplyCore(odtPath, pageSetup, breaks, bottomNumbers, graphics, tabLines);
    }

    /// <summary>
    /// Page setup only, with no breaks, page numbers, graphics or tab data; a null setup throws
    /// ArgumentNullException.
    /// </summary>
    public static bool Apply(string odtPath, WpdPageSetup pageSetup)
    {
        ArgumentNullException.ThrowIfNull(pageSetup);
        return ApplyCore(odtPath, pageSetup, Array.Empty<WpdForcedBreak>(), Array.Empty<WpdHardBreakReader.BottomCenterOpening>(), Array.Empty<WpdEmbeddedGraphicsReader.EmbeddedGraphic>(), Array.Empty<WpdTabLayoutReader.TabbedLine>());
    }

    private static bool ApplyCore(string odtPath, WpdPageSetup? pageSetup, IReadOnlyList<WpdForcedBreak> breaks, IReadOnlyList<WpdHardBreakReader.BottomCenterOpening> bottomNumbers, IReadOnlyList<WpdEmbeddedGraphicsReader.EmbeddedGraphic> graphics, IReadOnlyList<WpdTabLayoutReader.TabbedLine> tabLines)
    {
        // A blank or missing output path throws, whereas a package lacking either XML part just
        // returns false without writing.
        if (string.IsNullOrWhiteSpace(odtPath) || !File.Exists(odtPath))
        {
            throw new FileNotFoundException("ODT output was not found.", odtPath);
        }

        var parts = ReadAllEntries(odtPath);

        if (!parts.TryGetValue("content.xml", out var contentBytes) ||
            !parts.TryGetValue("styles.xml", out var stylesBytes))
        {
            return false;
        }

        // Both parts are decoded as UTF-8 before parsing; malformed XML makes XDocument.Parse
        // throw.
        var content = XDocument.Parse(Encoding.UTF8.GetString(contentBytes));
        var styles = XDocument.Parse(Encoding.UTF8.GetString(stylesBytes));

        // Runs first because it removes and restyles empty paragraphs that the later passes then
        // see, and it creates the two master-name sets.
        var carrierChanged = RelocateEmptyPageBreaks(content, styles, pageSetup, out var footerMasters, out var suppressFooterMasters);

        // footerMasters is a live set, so masters cloned here for chapter or section starts are
        // included in the union built just after.
        carrierChanged |= ApplyForcedBreaks(content, styles, pageSetup, breaks, footerMasters);
        // The union of footer and suppress masters is what FindNextMasters and
        // FillMissingNextMasters are given; the footerMasters set itself still goes on to
        // EnsureFirstPageFooters.
        var thisSuppress = new HashSet<string>(footerMasters, StringComparer.Ordinal);
        thisSuppress.UnionWith(suppressFooterMasters);
        var pageStartMasters = FillMissingNextMasters(
            styles, thisSuppress, FindNextMasters(content, styles, thisSuppress));
        // The non-short-circuiting | makes every pass run even after one returns true; the order
        // matters because each pass edits the same two documents the next one reads.
        var changed =
            carrierChanged |
            EnsureFirstPageFooters(styles, footerMasters) |
            AssignNextStyleNames(styles, pageStartMasters) |
            ApplyPagePacketsToLayouts(styles, pageSetup) |
            EnsureRunningHeaderSpacing(styles, pageSetup) |
            AssignBlankPagesToLeftLayout(styles) |
            EnsureFacingOddSectionBreaks(content, pageSetup, breaks) |
            AssignLeftRunningHeaderAfterFirstPage(content, styles) |
            DropOrdinaryBodyPageBreaks(content, breaks) |
            ApplyDominantBodyFont(content) |
            StripPageNumbersBeforeFirstBottomCenter(content, styles, bottomNumbers) |
            ApplyBottomCenterPageNumbers(content, styles, bottomNumbers) |
            InjectEmbeddedGraphics(content, styles, parts, graphics) |
            RestoreTabbedColumns(content, styles, pageSetup, tabLines) |
            RepairFacingSideAlternation(content, styles);
        // Nothing is written when no pass changed anything, so the file on disk stays
        // byte-for-byte as it was.
        if (!changed)
        {
            return false;
        }

        // Only the two rewritten parts are replaced; every other entry read from the package is
        // written back through WriteEntries at the same path.
        parts["content.xml"] = SaveXml(content);
        parts["styles.xml"] = SaveXml(styles);
        WriteEntries(odtPath, parts);
        return true;
    }

    private static string? FindSiblingWpd(string odtPath)
    {
        // For example "out/book.odt" becomes "out/book.wpd"; null is returned when that file does
        // not exist.
        var wpdPath = Path.ChangeExtension(odtPath, ".wpd");
        return File.Exists(wpdPath) ? wpdPath : null;
    }

    /// <summary>
    /// Scans runs of empty body paragraphs that carry master or break information, hands each run
    /// to ApplyCarrierGroup together with the first visible paragraph after it, and removes the
    /// carrier paragraphs that were not kept. Blank pages and numbered leftover pages queued by
    /// ApplyCarrierGroup are inserted only after the removals.
    /// </summary>
    private static bool RelocateEmptyPageBreaks(
        XDocument content,
        XDocument styles,
        WpdPageSetup? pageSetup,
        out HashSet<string> footerMasters,
        out HashSet<string> suppressMasters)
    {
        footerMasters = new HashSet<string>(StringComparer.Ordinal);
        suppressMasters = new HashSet<string>(StringComparer.Ordinal);
        var auto = content.Root?.Element(OfficeNs + "automatic-styles");
        var text = content.Root?.Element(OfficeNs + "body")?.Element(OfficeNs + "text");

        if (auto == null || text == null)
        {
            return false;
        }

        // Built from content.xml automatic styles only; duplicate style names would make
        // ToDictionary throw.
        var styleMap = auto.Elements(StyleNs + "style")
            .Where(e => (string?)e.Attribute(StyleNs + "name") != null)
            .ToDictionary(e => (string)e.Attribute(StyleNs + "name")!, StringComparer.Ordinal);

        // Only direct children of office:text are scanned, so paragraphs inside tables or sections
        // are not visited.
        var blocks = text.Elements().Where(IsParagraphOrHeading).ToList();
        if (blocks.Count == 0)
        {
            return false;
        }

        var changed = false;
        // One counter is passed by ref to every helper in this pass so that generated style names
        // continue from the same value.
        var nextFixId = 1;
        var carrierParagraphs = new List<XElement>();
        var misleadingPageMarkers = new List<XElement>();
        var numberedLeftoverPages = new List<XElement>();
        var consumedCarriers = new HashSet<XElement>();

        // Example: blocks [E1 carrier, E2, E3 carrier, "Chapter"] at i=0 give target "Chapter" and
        // runEnd 3; E1, E2 and E3 are consumed, and the carrier markers of E1 and E3 form the
        // group, while E2 is consumed but not queued for removal.
        for (var i = 0; i < blocks.Count; i++)
        {
            var paragraph = blocks[i];
            if (consumedCarriers.Contains(paragraph) ||
                !IsVisuallyEmpty(paragraph) ||
                !TryGetCarrier(paragraph, styleMap, out var firstCarrier))
            {
                continue;
            }

            XElement? target = null;
            var runEnd = blocks.Count;
            for (var j = i + 1; j < blocks.Count; j++)
            {
                if (!IsVisuallyEmpty(blocks[j]))
                {
                    target = blocks[j];
                    runEnd = j;
                    break;
                }
            }

            var masterMarkers = new List<Carrier> { firstCarrier };

            consumedCarriers.Add(paragraph);
            for (var j = i + 1; j < runEnd; j++)
            {
                consumedCarriers.Add(blocks[j]);
                if (TryGetCarrier(blocks[j], styleMap, out var nested))
                {
                    masterMarkers.Add(nested);
                }
            }

            foreach (var marker in masterMarkers)
            {
                carrierParagraphs.Add(marker.Paragraph);
            }

            // With no visible paragraph after the run, no target exists and ApplyCarrierGroup is
            // not called.
            if (target == null)
            {
                // Document-final run: the empty marks are dropped unless one
                // of them carries a page break.
                if (masterMarkers.Exists(c => c.HasBreak))
                {
                    foreach (var marker in masterMarkers)
                    {
                        carrierParagraphs.Remove(marker.Paragraph);
                    }
                }

                changed = true;
                continue;
            }

            // A true result means the group's carriers are still needed in place, so they come off
            // the removal list.
            if (ApplyCarrierGroup(
                    masterMarkers,
                    target,
                    blocks,
                    i,
                    styles,
                    auto,
                    styleMap,
                    footerMasters,
                    suppressMasters,
                    misleadingPageMarkers,
                    numberedLeftoverPages,
                    ref nextFixId))
            {
                foreach (var marker in masterMarkers)
                {
                    carrierParagraphs.Remove(marker.Paragraph);
                }
            }

            changed = true;
        }

        // Removal waits until the scan ends so that every paragraph in blocks is still in the tree
        // while ApplyCarrierGroup looks at it by index.
        foreach (var emptyParagraph in carrierParagraphs)
        {
            emptyParagraph.Remove();
        }

        changed |= DropLeadingEmptyParagraphs(text, styleMap);
        changed |= DropEmptiesImmediatelyBeforePageBreaks(text, styleMap);
        // Distinct drops paragraphs queued more than once, and a null Parent marks one already
        // removed from the tree above, which then gets no blank page.
        foreach (var page in misleadingPageMarkers.Distinct())
        {
            if (page.Parent == null)
            {
                continue;
            }

            InsertBlankPageBefore(styles, auto, styleMap, page, pageSetup, ref nextFixId);
            changed = true;
        }

        foreach (var page in numberedLeftoverPages.Distinct())
        {
            if (page.Parent == null)
            {
                continue;
            }

            InsertNumberedLeftoverPageBefore(auto, styleMap, page, ref nextFixId);
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Places each source forced break on its matching ODT paragraph, in source order: trims or
    /// pads the empty paragraphs before it, aligns the unnumbered blank pages, ensures a page
    /// break, and for chapter or section starts after a blank gives the page a right-hand master.
    /// </summary>
    private static bool ApplyForcedBreaks(
        XDocument content,
        XDocument styles,
        WpdPageSetup? pageSetup,
        IReadOnlyList<WpdForcedBreak> breaks,
        HashSet<string> footerMasters)
    {
        if (breaks.Count == 0)
        {
            return false;
        }

        var auto = content.Root?.Element(OfficeNs + "automatic-styles");
        var text = content.Root?.Element(OfficeNs + "body")?.Element(OfficeNs + "text");
        if (auto == null || text == null)
        {
            return false;
        }

        var styleMap = auto.Elements(StyleNs + "style")
            .Where(e => (string?)e.Attribute(StyleNs + "name") != null)
            .ToDictionary(e => (string)e.Attribute(StyleNs + "name")!, StringComparer.Ordinal);

        var changed = false;
        var nextFixId = 1;
        var searchFrom = 0;
        // searchFrom only moves forward, so each break is matched after the paragraph matched for
        // the previous one; an unmatched break leaves it unchanged.
        foreach (var forcedBreak in breaks)
        {
            // Trailing breaks have no following text and are handled at the document end instead
            // of being matched.
            if (forcedBreak.IsTrailing)
            {
                changed |= ReplaceTrailingOverflowWithUnnumberedBlanks(
                    text, styles, auto, styleMap, pageSetup,
                    forcedBreak.UnnumberedBlanksBefore, ref nextFixId);
                continue;
            }

            // The block list is rebuilt each time because earlier iterations insert, remove and
            // replace paragraphs.
            var blocks = text.Elements().Where(IsParagraphOrHeading).ToList();
            var target = FindMatchingParagraph(
                blocks, searchFrom, forcedBreak.FollowingTextNormalized);
            if (target == null)
            {
                continue;
            }

            // Runs before the page start is located, since it removes or adds the empty paragraphs
            // the page-start search walks over.
            KeepLeadingHardReturns(
                target,
                forcedBreak.LeadingHardReturns,
                styleMap,
                auto,
                ref nextFixId);

            var pageStart = FindPageStartForForcedBreak(target, styleMap);
            changed |= AlignUnnumberedBlanksBefore(
                target,
                pageStart,
                forcedBreak.UnnumberedBlanksBefore,
                styles,
                auto,
                styleMap,
                pageSetup,
                ref nextFixId);
            // Looked up again because aligning blanks can remove or replace the paragraph found
            // before.
            pageStart = FindPageStartForForcedBreak(target, styleMap);
            changed |= EnsureForcedSectionPageBreak(
                pageStart,
                target,
                styles,
                auto,
                styleMap,
                footerMasters,
                ref nextFixId);

            // The right-hand master is only considered when blanks now precede the target and the
            // target opens a section or chapter.
            if (CountUnnumberedBlanksBefore(target, styleMap) > 0 &&
                (forcedBreak.IsSectionStart || LooksLikeChapter(target) || LooksLikeSectionStart(target)))
            {
                changed |= EnsureRightHandPageAfterBlank(
                    pageStart,
                    styles,
                    auto,
                    styleMap,
                    pageSetup,
                    ref nextFixId);
            }

            // The index is taken from a fresh list because the steps above changed the body.
            searchFrom = text.Elements().Where(IsParagraphOrHeading).ToList().IndexOf(target) + 1;
        }

        return changed;
    }

    /// <summary>
    /// Returns the non-empty paragraph from start onward whose opening text, joined with following
    /// paragraphs, best matches the stored text; null when the stored text is empty or nothing
    /// matches.
    /// </summary>
    private static XElement? FindMatchingParagraph(
        IReadOnlyList<XElement> blocks,
        int start,
        string followingNormalized)
    {
        if (string.IsNullOrEmpty(followingNormalized))
        {
            return null;
        }

        XElement? best = null;
        var bestScore = 0;
        // Normalized texts under six characters must also pass HeadingMatches, which keeps very
        // short paragraphs from matching by accident.
        for (var i = start; i < blocks.Count; i++)
        {
            if (IsVisuallyEmpty(blocks[i]))
            {
                continue;
            }

            var normalized = JoinedHardPageOpening(blocks[i], followingNormalized);
            if (normalized.Length == 0)
            {
                continue;
            }

            if (normalized.Length < 6 &&
                !WpdHardPageVersoBlank.HeadingMatches(normalized, followingNormalized))
            {
                continue;
            }

            if (!IsForcedBreakParagraphMatch(normalized, followingNormalized))
            {
                continue;
            }

            // Prefer the paragraph sharing the longest prefix with the source boundary.
            var score = CommonPrefixLength(normalized, followingNormalized);
            // The strict comparison keeps the earliest paragraph on a tie.
            if (score > bestScore)
            {
                bestScore = score;
                best = blocks[i];
            }
        }

        return best;
    }

    /// <summary>
    /// Length of the shared leading characters, for example "abcx" and "abcy" give 3.
    /// </summary>
    private static int CommonPrefixLength(string left, string right)
    {
        var limit = Math.Min(left.Length, right.Length);
        var i = 0;
        while (i < limit && left[i] == right[i])
        {
            i++;
        }

        return i;
    }

    private static bool IsForcedBreakParagraphMatch(string normalized, string followingNormalized)
    {
        // Case one: the paragraph text is a prefix of the stored text, as when a heading is
        // followed by more text in the source.
        if (followingNormalized.StartsWith(normalized, StringComparison.Ordinal))
        {
            return true;
        }

        // Case two: the paragraph runs past the stored text, accepted only when the stored text
        // has at least 24 characters; a 10-character stored text never matches a longer paragraph.
        return followingNormalized.Length >= UniqueForcedBreakPrefixLength &&
            normalized.StartsWith(followingNormalized, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the paragraph where the target's page should start: among the run of empty
    /// paragraphs just before the target, the earliest with a page break, else the earliest empty
    /// one, else the target itself.
    /// </summary>
    private static XElement FindPageStartForForcedBreak(
        XElement target,
        Dictionary<string, XElement> styleMap)
    {
        var chain = new List<XElement> { target };
        // Non-paragraph siblings are stepped over, while a blank-page paragraph or any visible
        // text ends the run.
        for (var node = target.PreviousNode; node != null; node = node.PreviousNode)
        {
            if (node is not XElement paragraph || !IsParagraphOrHeading(paragraph))
            {
                continue;
            }

            if (IsBlankPageStyle((string?)paragraph.Attribute(TextNs + "style-name")) ||
                !IsVisuallyEmpty(paragraph))
            {
                break;
            }

            chain.Add(paragraph);
        }

        // Example: [E1, E2 with break, E3, target] reversed into document order yields E2.
        chain.Reverse();
        foreach (var candidate in chain)
        {
            if (StyleHasPageBreak(candidate, styleMap))
            {
                return candidate;
            }
        }

        return chain[0];
    }

    /// <summary>
    /// Makes exactly leadingHardReturns empty paragraphs precede the target, as in the source, and
    /// clears page breaks on all of them except the farthest one kept.
    /// </summary>
    private static void KeepLeadingHardReturns(
        XElement target,
        int leadingHardReturns,
        Dictionary<string, XElement> styleMap,
        XElement auto,
        ref int nextFixId)
    {
        // Collected nearest first, so index 0 is the paragraph directly above the target.
        var removable = new List<XElement>();
        for (var node = target.PreviousNode; node != null; node = node.PreviousNode)
        {
            if (node is not XElement paragraph || !IsParagraphOrHeading(paragraph))
            {
                continue;
            }

            if (IsBlankPageStyle((string?)paragraph.Attribute(TextNs + "style-name")) ||
                !IsVisuallyEmpty(paragraph))
            {
                break;
            }

            removable.Add(paragraph);
        }

        // Negative counts are treated as zero, which removes every empty paragraph in the run.
        var keepCount = Math.Max(leadingHardReturns, 0);
        for (var i = keepCount; i < removable.Count; i++)
        {
            removable[i].Remove();
        }

        // Added paragraphs copy the first collected empty paragraph without a page break, or are
        // bare text:p elements when there is none.
        var template = removable.FirstOrDefault(paragraph => !StyleHasPageBreak(paragraph, styleMap));
        // Each copy goes directly above the target and to the front of the list, keeping the
        // nearest-first order.
        for (var i = Math.Min(removable.Count, keepCount); i < keepCount; i++)
        {
            var replacement = template == null
                ? new XElement(TextNs + "p")
                : new XElement(template);
            target.AddBeforeSelf(replacement);
            removable.Insert(0, replacement);
        }

        // Example: keep 2 of [A nearest, B, C farthest]: C is removed, A's break is cleared and B
        // may keep its break as the page start.
        var span = Math.Min(keepCount, removable.Count);
        for (var i = 0; i < span - 1; i++)
        {
            ClearPageBreak(removable[i], auto, styleMap, ref nextFixId);
        }
    }

    private static int CountUnnumberedBlanksBefore(
        XElement target,
        Dictionary<string, XElement> styleMap)
    {
        return CollectUnnumberedEmptyPageStartsBefore(target, styleMap).Count;
    }

    /// <summary>
    /// Makes the number of unnumbered blank pages before the heading equal keepBlanks, then turns
    /// each one kept into a blank-page-style paragraph; a count of zero or less leaves everything
    /// as found.
    /// </summary>
    private static bool AlignUnnumberedBlanksBefore(
        XElement heading,
        XElement pageStart,
        int keepBlanks,
        XDocument styles,
        XElement auto,
        Dictionary<string, XElement> styleMap,
        WpdPageSetup? pageSetup,
        ref int nextFixId)
    {
        if (keepBlanks <= 0)
        {
            return false;
        }

        var blanks = CollectUnnumberedEmptyPageStartsBefore(heading, styleMap);
        var changed = false;
        // Surplus blanks go first from those not yet in blank-page style, otherwise from the
        // earliest; for keep 1 of [X plain break, B blank style], X is removed.
        while (blanks.Count > keepBlanks)
        {
            var index = blanks.FindIndex(p => !IsBlankPageStyle((string?)p.Attribute(TextNs + "style-name")));
            if (index < 0)
            {
                index = 0;
            }

            blanks[index].Remove();
            blanks.RemoveAt(index);
            changed = true;
        }

        // The page start may itself have been removed as surplus, in which case new blanks go
        // directly before the heading.
        var insertAnchor = pageStart.Parent != null ? pageStart : heading;
        while (blanks.Count < keepBlanks)
        {
            var page = CreateBlankPageParagraph(styles, auto, styleMap, pageSetup, ref nextFixId);
            insertAnchor.AddBeforeSelf(page);
            blanks.Add(page);
            changed = true;
        }

        // Replaced paragraphs are swapped in the list too, so the list keeps pointing at
        // paragraphs in the tree.
        for (var i = 0; i < blanks.Count; i++)
        {
            if (blanks[i].Parent != null &&
                !IsBlankPageStyle((string?)blanks[i].Attribute(TextNs + "style-name")))
            {
                var replacement = CreateBlankPageParagraph(
                    styles, auto, styleMap, pageSetup, ref nextFixId);
                blanks[i].ReplaceWith(replacement);
                blanks[i] = replacement;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Walks back from the heading collecting unnumbered empty page starts, passing over other
    /// empty paragraphs and stopping at the first visible one; the result is in document order.
    /// </summary>
    private static List<XElement> CollectUnnumberedEmptyPageStartsBefore(
        XElement heading,
        Dictionary<string, XElement> styleMap)
    {
        var blanks = new List<XElement>();
        for (var node = heading.PreviousNode; node != null; node = node.PreviousNode)
        {
            if (node is not XElement paragraph || !IsParagraphOrHeading(paragraph))
            {
                continue;
            }

            if (IsUnnumberedEmptyPageStart(paragraph, styleMap))
            {
                blanks.Add(paragraph);
                continue;
            }

            if (!IsVisuallyEmpty(paragraph))
            {
                break;
            }
        }

        blanks.Reverse();
        return blanks;
    }

    /// <summary>
    /// An empty paragraph counts when it has a page break or master and its master is absent or one
    /// of the three names below; an empty paragraph with any other master does not.
    /// </summary>
    private static bool IsUnnumberedEmptyPageStart(
        XElement paragraph,
        Dictionary<string, XElement> styleMap)
    {
        if (IsBlankPageStyle((string?)paragraph.Attribute(TextNs + "style-name")))
        {
            return true;
        }

        if (!IsVisuallyEmpty(paragraph))
        {
            return false;
        }

        if (!StyleHasPageBreak(paragraph, styleMap) &&
            string.IsNullOrEmpty(ParagraphMasterName(paragraph, styleMap)))
        {
            return false;
        }

        var master = ParagraphMasterName(paragraph, styleMap);
        return string.IsNullOrEmpty(master) ||
               master is "Standard" or "WpdBlankPage" or "WpdRightPage";
    }

    private static bool EnsureForcedSectionPageBreak(
        XElement pageStart,
        XElement heading,
        XDocument styles,
        XElement auto,
        Dictionary<string, XElement> styleMap,
        HashSet<string> footerMasters,
        ref int nextFixId)
    {
        // When the page start already breaks, nothing changes, not even its master.
        if (StyleHasPageBreak(pageStart, styleMap))
        {
            return false;
        }

        var changed = EnsurePageBreak(pageStart, auto, styleMap, ref nextFixId);
        if (!LooksLikeChapter(heading) && !LooksLikeSectionStart(heading))
        {
            return changed;
        }

        // For chapter or section starts the page gets a first-page copy of the running-header
        // master, or of any numbered master when none is found.
        var headerMaster = FindRunningHeaderMaster(styles, footerMasters)
            ?? FindAnyNumberedMaster(styles);
        if (string.IsNullOrEmpty(headerMaster))
        {
            return changed;
        }

        var leftBody = CloneFirstPageMaster(styles, headerMaster);
        SetMasterOnParagraph(pageStart, styleMap, leftBody, auto, ref nextFixId, "WpdFix");
        // Recorded so that EnsureFirstPageFooters, run later in ApplyCore, treats the new master
        // as needing a footer.
        footerMasters.Add(leftBody);
        return true;
    }

    private static bool EnsureRightHandPageAfterBlank(
        XElement pageStart,
        XDocument styles,
        XElement auto,
        Dictionary<string, XElement> styleMap,
        WpdPageSetup? pageSetup,
        ref int nextFixId)
    {
        // A master already on the page start is left alone.
        if (!string.IsNullOrEmpty(ParagraphMasterName(pageStart, styleMap)))
        {
            return false;
        }

        var bodyRight = EnsureUnnumberedRightMaster(styles, pageSetup);
        if (string.IsNullOrEmpty(bodyRight))
        {
            return false;
        }

        SetMasterOnParagraph(pageStart, styleMap, bodyRight, auto, ref nextFixId, "WpdFix");
        return true;
    }

    private static string? ParagraphMasterName(
        XElement paragraph,
        Dictionary<string, XElement> styleMap)
    {
        var styleName = (string?)paragraph.Attribute(TextNs + "style-name");
        // Only automatic styles from content.xml are looked up, so a paragraph using a named style
        // from styles.xml reports no master.
        if (styleName == null || !styleMap.TryGetValue(styleName, out var paragraphStyle))
        {
            return null;
        }

        return (string?)paragraphStyle.Attribute(StyleNs + "master-page-name");
    }

    private static bool EnsurePageBreak(
        XElement paragraph,
        XElement auto,
        Dictionary<string, XElement> styleMap,
        ref int nextFixId)
    {
        if (StyleHasPageBreak(paragraph, styleMap))
        {
            return false;
        }

        var original = (string?)paragraph.Attribute(TextNs + "style-name");
        // The paragraph's current style is copied so that its formatting survives the change. If
        // it has no automatic style, a bare paragraph style based on its own style, or on
        // Standard when it has none, is built instead.
        XElement fix;
        if (original != null && styleMap.TryGetValue(original, out var source))
        {
            fix = new XElement(source);
        }
        else
        {
            fix = new XElement(
                StyleNs + "style",
                new XAttribute(StyleNs + "family", "paragraph"),
                new XAttribute(StyleNs + "parent-style-name", original ?? "Standard"),
                new XElement(StyleNs + "paragraph-properties"));
        }

        // A fresh name keeps the original style unchanged for other paragraphs that share it.
        var name = UniqueStyleName(styleMap, "WpdFix", ref nextFixId);
        fix.SetAttributeValue(StyleNs + "name", name);
        var props = fix.Element(StyleNs + "paragraph-properties");
        if (props == null)
        {
            props = new XElement(StyleNs + "paragraph-properties");
            fix.AddFirst(props);
        }

        props.SetAttributeValue(FoNs + "break-before", "page");
        auto.Add(fix);
        // Registered in styleMap so later lookups in the same pass see the new break.
        styleMap[name] = fix;
        paragraph.SetAttributeValue(TextNs + "style-name", name);
        return true;
    }

    /// <summary>
    /// After the first named start paragraph, clears page breaks on visible paragraphs unless the
    /// break opens a named start, the next visible paragraph is one, or the paragraph opens a hard
    /// source page with evidence; front matter before the first named start keeps its breaks.
    /// </summary>
    private static bool DropOrdinaryBodyPageBreaks(
        XDocument content,
        IReadOnlyList<WpdForcedBreak> breaks)
    {
        var auto = content.Root?.Element(OfficeNs + "automatic-styles");
        var text = content.Root?.Element(OfficeNs + "body")?.Element(OfficeNs + "text");
        if (auto == null || text == null)
        {
            return false;
        }

        var styleMap = auto.Elements(StyleNs + "style")
            .Where(e => (string?)e.Attribute(StyleNs + "name") != null)
            .ToDictionary(e => (string)e.Attribute(StyleNs + "name")!, StringComparer.Ordinal);
        var blocks = text.Elements().Where(IsParagraphOrHeading).ToList();
        var firstStart = -1;
        for (var i = 0; i < blocks.Count; i++)
        {
            if (IsNamedStartParagraph(blocks[i]))
            {
                firstStart = i;
                break;
            }
        }

        if (firstStart < 0)
        {
            return false;
        }

        // Breaks are recorded before any are cleared, so the checks below see the layout as it
        // was.
        var hadBreak = new bool[blocks.Count];
        for (var i = 0; i < blocks.Count; i++)
        {
            hadBreak[i] = StyleHasPageBreak(blocks[i], styleMap);
        }

        var changed = false;
        var nextFixId = 1;
        // Empty and blank-page paragraphs keep their breaks, as does the first named start, which
        // the loop begins after.
        for (var i = firstStart + 1; i < blocks.Count; i++)
        {
            var paragraph = blocks[i];
            if (IsBlankPageStyle((string?)paragraph.Attribute(TextNs + "style-name")) ||
                IsVisuallyEmpty(paragraph) ||
                IsNamedStartParagraph(paragraph) ||
                !hadBreak[i])
            {
                continue;
            }

            var next = NextNonEmptyParagraph(blocks, i + 1);
            if (next != null && IsNamedStartParagraph(next))
            {
                continue;
            }

            // A hard WP page whose body opens with this paragraph is a real
            // page, even though it is not a named start. An unnumbered blank
            // before the opening carries the same proof.
            if (IsHardPageOpening(paragraph, breaks) &&
                (HasBodyBeforePageBreak(blocks, hadBreak, i) ||
                 PreviousPageIsUnnumberedBlank(blocks, i)))
            {
                continue;
            }

            changed |= ClearPageBreak(paragraph, auto, styleMap, ref nextFixId);
        }

        return changed;
    }

    /// <summary>
    /// True when visible text appears before the paragraph at index and before any earlier break,
    /// meaning the previous page held body text. Example: [text, E, Q] for Q gives true, while
    /// [text, E with break, Q] gives false.
    /// </summary>
    private static bool HasBodyBeforePageBreak(
        IReadOnlyList<XElement> blocks,
        bool[] hadBreak,
        int index)
    {
        for (var i = index - 1; i >= 0; i--)
        {
            if (!IsBlankPageStyle((string?)blocks[i].Attribute(TextNs + "style-name")) &&
                !IsVisuallyEmpty(blocks[i]))
            {
                return true;
            }

            // An empty paragraph carrying an earlier break opens the previous page, so reaching it
            // before any visible body means that page held no text and proves nothing.
            if (hadBreak[i])
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Chapter and section heuristics come first; otherwise the normalized text is tested with the
    /// reader's forced-break target rule.
    /// </summary>
    private static bool IsNamedStartParagraph(XElement paragraph)
    {
        if (LooksLikeChapter(paragraph) || LooksLikeSectionStart(paragraph))
        {
            return true;
        }

        var normalized = WpdHardBreakReader.NormalizeVisibleText(ParagraphPlainText(paragraph));
        return WpdHardBreakReader.IsForcedBreakTarget(normalized);
    }

    /// <summary>
    /// Only hard-page breaks that are not trailing and have following text are compared.
    /// </summary>
    private static bool IsHardPageOpening(
        XElement paragraph,
        IReadOnlyList<WpdForcedBreak> breaks)
    {
        foreach (var forcedBreak in breaks)
        {
            if (!forcedBreak.IsHardPage || forcedBreak.IsTrailing)
            {
                continue;
            }

            var following = forcedBreak.FollowingTextNormalized;
            if (string.IsNullOrEmpty(following))
            {
                continue;
            }

            var normalized = JoinedHardPageOpening(paragraph, following);
            if (normalized.Length == 0)
            {
                continue;
            }

            // Texts under six characters count only through HeadingMatches; longer ones may also
            // match by the prefix rules.
            if (normalized.Length < 6 &&
                !WpdHardPageVersoBlank.HeadingMatches(normalized, following))
            {
                continue;
            }

            if (WpdHardPageVersoBlank.HeadingMatches(normalized, following))
            {
                return true;
            }

            if (IsForcedBreakParagraphMatch(normalized, following))
            {
                return true;
            }
        }

        return false;
    }

    /// Concatenate this paragraph with following non-empty text paragraphs
    /// while the join is still a plausible prefix of the stored following
    /// string.
    private static string JoinedHardPageOpening(
        XElement paragraph,
        string followingNormalized)
    {
        // An empty paragraph or empty stored text returns the paragraph's own normalized text
        // without joining.
        var normalized = WpdHardBreakReader.NormalizeVisibleText(ParagraphPlainText(paragraph));
        if (normalized.Length == 0 || string.IsNullOrEmpty(followingNormalized))
        {
            return normalized;
        }

        var node = paragraph.NextNode;
        // Joining stops once the text is as long as the stored text, at the end of the siblings,
        // or when a join leaves the prefix rules; non-paragraph and empty siblings are skipped.
        while (normalized.Length < followingNormalized.Length && node != null)
        {
            if (node is not XElement next || !IsParagraphOrHeading(next))
            {
                node = node.NextNode;
                continue;
            }

            if (IsVisuallyEmpty(next))
            {
                node = node.NextNode;
                continue;
            }

            var nextText = WpdHardBreakReader.NormalizeVisibleText(ParagraphPlainText(next));
            if (nextText.Length == 0)
            {
                node = node.NextNode;
                continue;
            }

            // Example with stored "abcdef": "abc" plus "de" gives "abcde" and continues, and
            // adding "fgh" gives "abcdefgh", which is rejected because six characters is under the
            // 24-character limit, so "abcde" is returned.
            var candidate = normalized + nextText;
            if (!followingNormalized.StartsWith(candidate, StringComparison.Ordinal) &&
                !(candidate.StartsWith(followingNormalized, StringComparison.Ordinal) &&
                    followingNormalized.Length >= UniqueForcedBreakPrefixLength))
            {
                break;
            }

            normalized = candidate;
            node = node.NextNode;
        }

        return normalized;
    }
}
