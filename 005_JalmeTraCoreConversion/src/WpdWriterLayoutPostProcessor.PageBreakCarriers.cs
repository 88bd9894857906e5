/*
 * Adjusts page breaks and master pages in an OpenDocument text body that was produced from a WPD
 * source. Paragraphs whose styles carry a page break or a master-page name ("carriers") are
 * grouped, and their break and master are merged onto the paragraph where the new page should
 * start. Blank pages are added as paragraphs with an unnumbered master. Styles are never edited in
 * place: each change clones or builds a style under a name from UniqueStyleName, appends it to the
 * automatic-styles element `auto`, registers it in `styleMap` and repoints the paragraph. The
 * `nextFixId` counter is shared by reference across all of these calls, so generated names never
 * repeat.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Xml.Linq;

namespace JalmeTra.Core.Conversion;

public static partial class WpdWriterLayoutPostProcessor
{
    /// <summary>
    /// A paragraph whose resolved style has a page break before it, a master-page name, or both.
    /// PageNumber is the style's page-number property, and "1" is treated as a numbering restart.
    /// </summary>
    private sealed record Carrier(XElement Paragraph, XElement Style, string? Master, bool HasBreak, string? PageNumber);

    /// <summary>
    /// Walks back from the block before `index`, skipping visually empty blocks, and returns true
    /// if it reaches a blank-page-styled block before any visible content. It returns false at
    /// index 0 or when only empty blocks precede.
    /// </summary>
    private static bool PreviousPageIsUnnumberedBlank(IReadOnlyList<XElement> blocks, int index)
    {
        for (var i = index - 1; i >= 0; i--)
        {
            // The blank-page style is tested before emptiness, so a blank-page paragraph is found
            // whatever IsVisuallyEmpty says about its content.
            if (IsBlankPageStyle((string?)blocks[i].Attribute(TextNs + "style-name")))
            {
                return true;
            }
            if (!IsVisuallyEmpty(blocks[i]))
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the first block from `start` onward that is neither visually empty nor blank-page
    /// styled, or null if there is none, including when `start` equals the count.
    /// </summary>
    private static XElement? NextNonEmptyParagraph(IReadOnlyList<XElement> blocks, int start)
    {
        for (var i = start; i < blocks.Count; i++)
        {
            if (!IsVisuallyEmpty(blocks[i]) &&
                !IsBlankPageStyle((string?)blocks[i].Attribute(TextNs + "style-name")))
            {
                return blocks[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Removes the break by cloning the paragraph's style rather than editing it, so other
    /// paragraphs that share that style keep their break. Returns false if the style has no break
    /// or cannot be resolved.
    /// </summary>
    private static bool ClearPageBreak(
        XElement paragraph,
        XElement auto,
        Dictionary<string, XElement> styleMap,
        ref int nextFixId)
    {
        if (!StyleHasPageBreak(paragraph, styleMap))
        {
            return false;
        }

        var styleName = (string?)paragraph.Attribute(TextNs + "style-name");
        if (styleName == null || !styleMap.TryGetValue(styleName, out var source))
        {
            return false;
        }

        // The clone and its name are made before the properties check, so a style without
        // paragraph-properties only advances nextFixId and adds nothing.
        var copy = new XElement(source);
        var newName = UniqueStyleName(styleMap, "WpdFix", ref nextFixId);
        copy.SetAttributeValue(StyleNs + "name", newName);
        var props = copy.Element(StyleNs + "paragraph-properties");
        if (props == null)
        {
            return false;
        }

        props.Attribute(FoNs + "break-before")?.Remove();
        auto.Add(copy);
        styleMap[newName] = copy;
        paragraph.SetAttributeValue(TextNs + "style-name", newName);
        return true;
    }

    /// <summary>
    /// Cuts everything after the last visible, non-blank paragraph or heading and then appends
    /// `needed` blank pages after it. With needed = 2 the result is content, blank, blank. Nothing
    /// changes if `needed` is zero or less, or if no such paragraph exists.
    /// </summary>
    private static bool ReplaceTrailingOverflowWithUnnumberedBlanks(
        XElement bodyText,
        XDocument styles,
        XElement auto,
        Dictionary<string, XElement> styleMap,
        WpdPageSetup? pageSetup,
        int needed,
        ref int nextFixId)
    {
        if (needed <= 0)
        {
            return false;
        }

        // Only direct children of the body that pass IsParagraphOrHeading are considered, so other
        // block kinds after the last content are left in place.
        var paragraphs = bodyText.Elements().Where(IsParagraphOrHeading).ToList();
        var lastContent = -1;
        for (var i = paragraphs.Count - 1; i >= 0; i--)
        {
            if (!IsBlankPageStyle((string?)paragraphs[i].Attribute(TextNs + "style-name")) &&
                !IsVisuallyEmpty(paragraphs[i]))
            {
                lastContent = i;
                break;
            }
        }
        if (lastContent < 0)
        {
            return false;
        }

        // This drops trailing empty paragraphs together with any blank pages already present, so
        // the new blanks replace them rather than adding to them.
        for (var i = lastContent + 1; i < paragraphs.Count; i++)
        {
            paragraphs[i].Remove();
        }

        var anchor = paragraphs[lastContent];
        for (var n = 0; n < needed; n++)
        {
            // The anchor moves to each new blank, which keeps the inserted blanks in order.
            anchor = InsertBlankPageAfter(styles, auto, styleMap, anchor, pageSetup, ref nextFixId);
        }
        return true;
    }

    /// <summary>
    /// Joins every descendant text node with no separator, so spans nested inside the paragraph are
    /// included. Content held in child elements rather than text nodes contributes nothing.
    /// </summary>
    private static string ParagraphPlainText(XElement paragraph)
    {
        return string.Concat(paragraph.DescendantNodes().OfType<XText>().Select(t => t.Value));
    }

    /// <summary>
    /// A paragraph is a carrier only when its style resolves in styleMap and has either a
    /// page-break-before or a non-empty master-page name.
    /// </summary>
    private static bool TryGetCarrier(
        XElement para,
        Dictionary<string, XElement> styleMap,
        [NotNullWhen(true)] out Carrier? carrier)
    {
        carrier = null;
        var styleName = (string?)para.Attribute(TextNs + "style-name");
        if (styleName == null || !styleMap.TryGetValue(styleName, out var style))
        {
            return false;
        }

        var props = style.Element(StyleNs + "paragraph-properties");
        var master = (string?)style.Attribute(StyleNs + "master-page-name");
        var hasBreak = IsPageBreak((string?)props?.Attribute(FoNs + "break-before"));
        if (!hasBreak && string.IsNullOrEmpty(master))
        {
            return false;
        }

        carrier = new Carrier(para, style, master, hasBreak, (string?)props?.Attribute(StyleNs + "page-number"));
        return true;
    }

    /// <summary>
    /// Decides where and how a run of consecutive carriers takes effect before `nextContent`. The
    /// new page is applied to a target paragraph through merged and cloned styles, masters are
    /// recorded in the two sets, and targets that need a blank page are queued. It returns true
    /// only for a leading master-only group, or for the plain-break case when
    /// IsRestartWrappedDisplayTitle holds.
    /// </summary>
    private static bool ApplyCarrierGroup(
        List<Carrier> group,
        XElement nextContent,
        List<XElement> blocks,
        int groupIndex,
        XDocument styles,
        XElement auto,
        Dictionary<string, XElement> styleMap,
        HashSet<string> footerMasters,
        HashSet<string> suppressMasters,
        List<XElement> insertBlankBefore,
        List<XElement> insertLeftoverBefore,
        ref int nextFixId)
    {
        // A break only counts as coming after content when some carrier breaks and visible content
        // precedes the group.
        var breakAfterContent = group.Exists(c => c.HasBreak) && HasNonEmptyBefore(blocks, groupIndex);
        var sectionStart = LooksLikeSectionStart(nextContent);
        var chapter = LooksLikeChapter(nextContent);
        var hasRestart = group.Exists(c => c.PageNumber == "1");
        // Carriers with a master are split by whether that master shows a page number. Carriers
        // without a master fall into neither list.
        var unnumbered = group
            .Where(c => !string.IsNullOrEmpty(c.Master) && !MasterHasPageNumber(styles, c.Master))
            .ToList();
        var numbered = group
            .Where(c => !string.IsNullOrEmpty(c.Master) && MasterHasPageNumber(styles, c.Master))
            .ToList();
        var bareBreak = group.Exists(c => c.HasBreak && string.IsNullOrEmpty(c.Master));
        var unnumberedWithoutBreak = unnumbered.Exists(c => !c.HasBreak);

        // Leading carriers with only a master and nothing before them: the first page
        // already starts there.
        if (!HasNonEmptyBefore(blocks, groupIndex) &&
            group.TrueForAll(c => !c.HasBreak) &&
            group.Exists(c => !string.IsNullOrEmpty(c.Master)))
        {
            return true;
        }

        // A group with an unnumbered master but no break at all, and no section start after it, is
        // left unchanged.
        if (!sectionStart && unnumberedWithoutBreak && !bareBreak && numbered.Count == 0 &&
            !group.Exists(c => c.HasBreak))
        {
            return false;
        }

        // The page starts at the first empty non-carrier block between the group and nextContent,
        // if there is one.
        var target = FindChapterPageStart(blocks, group, nextContent);
        var numberedSectionStart = sectionStart && numbered.Count > 0 && !hasRestart && unnumbered.Count == 0;
        var numberedHasBreak = numbered.Exists(c => c.HasBreak);
        var unnumberedHasBreak = unnumbered.Exists(c => c.HasBreak);
        // A blank page is needed, for example, when an unnumbered master without a break precedes
        // a section start, or when a numbering restart follows content and leads into a chapter.
        var needsBlank =
            (unnumberedWithoutBreak && sectionStart) ||
            (unnumberedWithoutBreak && numberedHasBreak) ||
            (sectionStart && unnumberedHasBreak && numberedHasBreak) ||
            (hasRestart && breakAfterContent && chapter);

        // Plain break after content: the first breaking carrier's style is merged with the break
        // copied unconditionally, and no master is recorded.
        if (breakAfterContent && !sectionStart && !hasRestart && !needsBlank)
        {
            var wrapped = IsRestartWrappedDisplayTitle(blocks, nextContent, styleMap);
            MergeOnto(target, group.First(c => c.HasBreak).Style, true, auto, styleMap, ref nextFixId);
            return wrapped;
        }

        // Only the first matching branch below runs, and it picks the master that is recorded
        // afterwards.
        string? master = null;
        if (hasRestart)
        {
            // On a restart, the first carrier with page number "1" provides both the style and the
            // master. That master may be null.
            var restart = group.First(c => c.PageNumber == "1");
            master = restart.Master;
            MergeOnto(target, restart.Style, breakAfterContent, auto, styleMap, ref nextFixId);
        }
        else if (unnumberedHasBreak && sectionStart)
        {
            // For a section start after an unnumbered break, a first-page clone of the last
            // breaking numbered carrier's master is preferred.
            var lastNumberedBreak = numbered.LastOrDefault(c => c.HasBreak);
            if (lastNumberedBreak != null && !string.IsNullOrEmpty(lastNumberedBreak.Master))
            {
                master = CloneFirstPageMaster(styles, lastNumberedBreak.Master);
                MergeOnto(target, lastNumberedBreak.Style, breakAfterContent, auto, styleMap, ref nextFixId);
                SetMasterOnParagraph(target, styleMap, master, auto, ref nextFixId, "WpdFix");
            }
            else
            {
                var firstUnnumberedBreak = unnumbered.First(c => c.HasBreak);
                // Otherwise a running-header master, or failing that any numbered master, is
                // cloned. If neither exists, the unnumbered carrier's master is only recorded and
                // is not set on the paragraph here.
                var running = FindRunningHeaderMaster(styles, footerMasters) ?? FindAnyNumberedMaster(styles);
                MergeOnto(target, firstUnnumberedBreak.Style, breakAfterContent, auto, styleMap, ref nextFixId);
                if (running != null)
                {
                    master = CloneFirstPageMaster(styles, running);
                    SetMasterOnParagraph(target, styleMap, master, auto, ref nextFixId, "WpdFix");
                }
                else
                {
                    master = firstUnnumberedBreak.Master;
                }
            }
        }
        else if (unnumberedWithoutBreak && (sectionStart || numberedHasBreak))
        {
            if (numbered.Count > 0 && !string.IsNullOrEmpty(numbered[numbered.Count - 1].Master))
            {
                var lastNumbered = numbered[numbered.Count - 1];
                master = CloneFirstPageMaster(styles, lastNumbered.Master);
                MergeOnto(target, lastNumbered.Style, breakAfterContent, auto, styleMap, ref nextFixId);
                SetMasterOnParagraph(target, styleMap, master, auto, ref nextFixId, "WpdFix");
            }
            else
            {
                // A carrier matching this condition is guaranteed to exist, because
                // unnumberedWithoutBreak is true here. Note that the merged style comes from
                // unnumbered[0], which may be a different carrier.
                master = unnumbered.First(c => !c.HasBreak).Master;
                MergeOnto(target, unnumbered[0].Style, breakAfterContent, auto, styleMap, ref nextFixId);
                if (!string.IsNullOrEmpty(master))
                {
                    SetMasterOnParagraph(target, styleMap, master, auto, ref nextFixId, "WpdFix");
                }
            }
        }
        else if (numberedSectionStart)
        {
            // numberedSectionStart guarantees at least one numbered carrier, and the partition
            // guarantees its master is non-empty.
            var lastNumbered = numbered[numbered.Count - 1];
            master = CloneFirstPageMaster(styles, lastNumbered.Master);
            MergeOnto(target, lastNumbered.Style, breakAfterContent, auto, styleMap, ref nextFixId);
            SetMasterOnParagraph(target, styleMap, master, auto, ref nextFixId, "WpdFix");
        }
        else if (bareBreak && sectionStart)
        {
            var running = FindRunningHeaderMaster(styles, footerMasters) ?? FindAnyNumberedMaster(styles);
            MergeOnto(target, group.First(c => c.HasBreak).Style, breakAfterContent, auto, styleMap, ref nextFixId);
            if (running != null)
            {
                master = CloneFirstPageMaster(styles, running);
                SetMasterOnParagraph(target, styleMap, master, auto, ref nextFixId, "WpdFix");
            }
        }
        else if (group.Exists(c => c.HasBreak))
        {
            MergeOnto(target, group.First(c => c.HasBreak).Style, breakAfterContent, auto, styleMap, ref nextFixId);
        }

        // Each chosen master is added to footerMasters, and one without a header page number is
        // also added to suppressMasters.
        if (!string.IsNullOrEmpty(master))
        {
            footerMasters.Add(master);
            if (!MasterHasHeaderNumber(styles, master))
            {
                suppressMasters.Add(master);
            }
        }

        // The blank page is not inserted here. The target is queued for the caller, and only when
        // content precedes the break.
        if (needsBlank && breakAfterContent)
        {
            insertBlankBefore.Add(target);
        }
        return false;
    }

    /// <summary>
    /// Falls back to nextContent when the last carrier or nextContent is not found in blocks, or
    /// when no empty non-carrier block lies between them.
    /// </summary>
    private static XElement FindChapterPageStart(List<XElement> blocks, List<Carrier> group, XElement nextContent)
    {
        var lastCarrier = group[group.Count - 1].Paragraph;
        var carrierIndex = blocks.IndexOf(lastCarrier);
        var contentIndex = blocks.IndexOf(nextContent);
        if (carrierIndex < 0 || contentIndex < 0)
        {
            return nextContent;
        }

        for (var j = carrierIndex + 1; j < contentIndex; j++)
        {
            var candidate = blocks[j];
            if (IsVisuallyEmpty(candidate) && !group.Exists(c => c.Paragraph == candidate))
            {
                return candidate;
            }
        }
        return nextContent;
    }

    /// <summary>
    /// Finds the first breaking carrier after nextContent. The result is true only if that carrier
    /// is empty, restarts numbering at 1, and the next visible block after it looks like a chapter.
    /// Any other first breaking carrier gives false.
    /// </summary>
    private static bool IsRestartWrappedDisplayTitle(
        List<XElement> blocks,
        XElement nextContent,
        Dictionary<string, XElement> styleMap)
    {
        var index = blocks.IndexOf(nextContent);
        if (index < 0)
        {
            return false;
        }

        for (var i = index + 1; i < blocks.Count; i++)
        {
            if (!TryGetCarrier(blocks[i], styleMap, out var carrier) || !carrier.HasBreak)
            {
                continue;
            }

            if (IsVisuallyEmpty(blocks[i]) && carrier.PageNumber == "1")
            {
                for (var k = i + 1; k < blocks.Count; k++)
                {
                    if (!IsVisuallyEmpty(blocks[k]))
                    {
                        return LooksLikeChapter(blocks[k]);
                    }
                }
            }
            return false;
        }
        return false;
    }

    /// <summary>
    /// Builds a new style from the carrier style and the target's current style, which is null if
    /// that style is unresolved, and repoints the target to it. The old style stays in place for
    /// other users.
    /// </summary>
    private static void MergeOnto(
        XElement nextContent,
        XElement carrierStyle,
        bool copyBreak,
        XElement auto,
        Dictionary<string, XElement> styleMap,
        ref int nextFixId)
    {
        var name = UniqueStyleName(styleMap, "WpdFix", ref nextFixId);
        var contentStyleName = (string?)nextContent.Attribute(TextNs + "style-name");
        var contentStyle = contentStyleName != null && styleMap.TryGetValue(contentStyleName, out var existing)
            ? existing
            : null;
        var merged = CreateMergedStyle(name, carrierStyle, contentStyle, copyBreak);
        auto.Add(merged);
        styleMap[name] = merged;
        nextContent.SetAttributeValue(TextNs + "style-name", name);
    }

    /// <summary>
    /// Does nothing when the paragraph's style cannot be resolved or already names this master.
    /// Otherwise it clones the style with the master set.
    /// </summary>
    private static void SetMasterOnParagraph(
        XElement paragraph,
        Dictionary<string, XElement> styleMap,
        string masterName,
        XElement auto,
        ref int nextFixId,
        string stylePrefix = "WpdFix")
    {
        var styleName = (string?)paragraph.Attribute(TextNs + "style-name");
        if (styleName == null || !styleMap.TryGetValue(styleName, out var style))
        {
            return;
        }
        if ((string?)style.Attribute(StyleNs + "master-page-name") == masterName)
        {
            return;
        }

        var name = UniqueStyleName(styleMap, stylePrefix, ref nextFixId);
        var copy = new XElement(style);
        copy.SetAttributeValue(StyleNs + "name", name);
        copy.SetAttributeValue(StyleNs + "master-page-name", masterName);
        auto.Add(copy);
        styleMap[name] = copy;
        paragraph.SetAttributeValue(TextNs + "style-name", name);
    }

    /// <summary>
    /// Skips names that are already taken. With nextFixId = 3 and "WpdFix3" in use, it returns
    /// "WpdFix4" and leaves the counter at 5. The invariant culture keeps the digits
    /// culture-independent, and the counter is shared across all prefixes.
    /// </summary>
    private static string UniqueStyleName(Dictionary<string, XElement> styleMap, string prefix, ref int nextFixId)
    {
        var name = prefix + (nextFixId++).ToString(CultureInfo.InvariantCulture);
        while (styleMap.ContainsKey(name))
        {
            name = prefix + (nextFixId++).ToString(CultureInfo.InvariantCulture);
        }
        return name;
    }

    /// <summary>
    /// A chapter match also counts as a section start, so LooksLikeChapter implies
    /// LooksLikeSectionStart.
    /// </summary>
    private static bool LooksLikeSectionStart(XElement element)
    {
        var text = ParagraphPlainText(element).Trim();
        return ChapterStart.IsMatch(text) || SectionStart.IsMatch(text);
    }

    private static bool LooksLikeChapter(XElement element)
    {
        var text = ParagraphPlainText(element).Trim();
        return ChapterStart.IsMatch(text);
    }

    private static void InsertBlankPageBefore(
        XDocument styles,
        XElement auto,
        Dictionary<string, XElement> styleMap,
        XElement nextContent,
        WpdPageSetup? pageSetup,
        ref int nextFixId)
    {
        nextContent.AddBeforeSelf(CreateBlankPageParagraph(styles, auto, styleMap, pageSetup, ref nextFixId));
    }

    /// <summary>
    /// Returns the inserted paragraph so that callers can chain further inserts after it.
    /// </summary>
    private static XElement InsertBlankPageAfter(
        XDocument styles,
        XElement auto,
        Dictionary<string, XElement> styleMap,
        XElement anchor,
        WpdPageSetup? pageSetup,
        ref int nextFixId)
    {
        var blank = CreateBlankPageParagraph(styles, auto, styleMap, pageSetup, ref nextFixId);
        anchor.AddAfterSelf(blank);
        return blank;
    }

    /// <summary>
    /// Each call creates a separate style. A page break before it and the unnumbered blank master
    /// start the page, while white 1pt text keeps the single no-break space from showing.
    /// </summary>
    private static XElement CreateBlankPageParagraph(
        XDocument styles,
        XElement auto,
        Dictionary<string, XElement> styleMap,
        WpdPageSetup? pageSetup,
        ref int nextFixId)
    {
        var styleName = UniqueStyleName(styleMap, "WpdBlank", ref nextFixId);
        var style = new XElement(
            StyleNs + "style",
            new XAttribute(StyleNs + "name", styleName),
            new XAttribute(StyleNs + "family", "paragraph"),
            new XAttribute(StyleNs + "parent-style-name", "Standard"),
            new XAttribute(StyleNs + "master-page-name", EnsureUnnumberedBlankMaster(styles, pageSetup)),
            new XElement(
                StyleNs + "paragraph-properties",
                new XAttribute(FoNs + "break-before", "page"),
                new XAttribute(FoNs + "text-align", "center")),
            new XElement(
                StyleNs + "text-properties",
                new XAttribute(FoNs + "color", "#ffffff"),
                new XAttribute(FoNs + "font-size", "1pt")));
        auto.Add(style);
        styleMap[styleName] = style;
        return new XElement(
            TextNs + "p",
            new XAttribute(TextNs + "style-name", styleName),
            "\u00A0");
    }

    /// <summary>
    /// The style has a page break but no master-page name, so the inserted empty paragraph starts a
    /// page without switching master.
    /// </summary>
    private static void InsertNumberedLeftoverPageBefore(
        XElement auto,
        Dictionary<string, XElement> styleMap,
        XElement nextContent,
        ref int nextFixId)
    {
        var styleName = UniqueStyleName(styleMap, "WpdLeftover", ref nextFixId);
        var style = new XElement(
            StyleNs + "style",
            new XAttribute(StyleNs + "name", styleName),
            new XAttribute(StyleNs + "family", "paragraph"),
            new XAttribute(StyleNs + "parent-style-name", "Standard"),
            new XElement(
                StyleNs + "paragraph-properties",
                new XAttribute(FoNs + "break-before", "page")));
        auto.Add(style);
        styleMap[styleName] = style;
        nextContent.AddBeforeSelf(new XElement(TextNs + "p", new XAttribute(TextNs + "style-name", styleName)));
    }

    /// <summary>
    /// Reuses an existing WpdBlankPage master if there is one. Otherwise it uses the first page
    /// layout matching pageSetup whose name does not end in "_Left", or else any named layout. The
    /// name "WpdBlankPage" is returned on every path, including when no master could be added.
    /// </summary>
    private static string EnsureUnnumberedBlankMaster(XDocument styles, WpdPageSetup? pageSetup)
    {
        if (styles.Descendants(StyleNs + "master-page")
                .FirstOrDefault(e => (string?)e.Attribute(StyleNs + "name") == "WpdBlankPage") != null)
        {
            return "WpdBlankPage";
        }

        var layoutName = styles.Descendants(StyleNs + "page-layout")
            .Where(e => LayoutMatchesPageSetup(e.Element(StyleNs + "page-layout-properties"), pageSetup))
            .Select(e => (string?)e.Attribute(StyleNs + "name"))
            .FirstOrDefault(n => !string.IsNullOrEmpty(n) && !n.EndsWith("_Left", StringComparison.Ordinal));
        layoutName ??= styles.Descendants(StyleNs + "page-layout")
            .Select(e => (string?)e.Attribute(StyleNs + "name"))
            .FirstOrDefault(n => !string.IsNullOrEmpty(n));

        var masterStyles = styles.Root?.Element(OfficeNs + "master-styles");
        if (masterStyles == null || string.IsNullOrEmpty(layoutName))
        {
            return "WpdBlankPage";
        }

        masterStyles.Add(new XElement(
            StyleNs + "master-page",
            new XAttribute(StyleNs + "name", "WpdBlankPage"),
            new XAttribute(StyleNs + "page-layout-name", layoutName)));
        return "WpdBlankPage";
    }

    /// <summary>
    /// Unlike the blank master, there is no fallback to an unmatched layout, so this returns null
    /// when no matching non-"_Left" layout or no master-styles element exists. WpdRightPage is
    /// added only once.
    /// </summary>
    private static string? EnsureUnnumberedRightMaster(XDocument styles, WpdPageSetup? pageSetup)
    {
        var layoutName = styles.Descendants(StyleNs + "page-layout")
            .Where(e => LayoutMatchesPageSetup(e.Element(StyleNs + "page-layout-properties"), pageSetup))
            .Select(e => (string?)e.Attribute(StyleNs + "name"))
            .FirstOrDefault(n => !string.IsNullOrEmpty(n) && !n.EndsWith("_Left", StringComparison.Ordinal));
        if (string.IsNullOrEmpty(layoutName))
        {
            return null;
        }

        var masterStyles = styles.Root?.Element(OfficeNs + "master-styles");
        if (masterStyles == null)
        {
            return null;
        }

        if (!styles.Descendants(StyleNs + "master-page")
                .Any(e => (string?)e.Attribute(StyleNs + "name") == "WpdRightPage"))
        {
            masterStyles.Add(new XElement(
                StyleNs + "master-page",
                new XAttribute(StyleNs + "name", "WpdRightPage"),
                new XAttribute(StyleNs + "page-layout-name", layoutName)));
        }

        // A WpdBlankPage that lacks a next-style-name is linked to WpdRightPage, so a blank page
        // is followed by this master. The link is made only if the blank master already exists
        // when this runs.
        var blankMaster = styles.Descendants(StyleNs + "master-page")
            .FirstOrDefault(e => (string?)e.Attribute(StyleNs + "name") == "WpdBlankPage");
        if (blankMaster != null && blankMaster.Attribute(StyleNs + "next-style-name") == null)
        {
            blankMaster.SetAttributeValue(StyleNs + "next-style-name", "WpdRightPage");
        }
        return "WpdRightPage";
    }
}
