/*
 * Rewrites the styles and content XML trees of an ODF text document in place so that page layouts,
 * master pages and paragraph styles follow a WpdPageSetup and a list of forced breaks. Each entry
 * point returns whether it changed anything, and the larger passes fold their sub-results together
 * with |=. Layout work sets size and margins on the layouts that match the setup, clones mirrored
 * _Left layouts and masters, and chains recto and verso masters through next-style-name. Footer
 * work moves page numbers into footers and widens footer bands through cloned _Ftr layouts.
 * ApplySectionTitleFace and EnsureOddPageSectionBreak never edit a paragraph's existing style:
 * they copy it under a fresh WpdFix name, register the copy in automatic-styles and in the
 * caller's style map, then repoint the paragraph to it.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace JalmeTra.Core.Conversion;

using System.Globalization;

/// <summary>
/// Enforces packet-size layouts and WordWrite-style running headers after soffice conversion.
/// </summary>
public static partial class WpdWriterLayoutPostProcessor
{
    /// <summary>
    /// Gives a section-title paragraph its own copy of its automatic style, with an explicit font
    /// size and a 75% text scale. It returns false and changes nothing when no size is given, when
    /// the paragraph's normalized text is a forced-break target, or when its style name is missing
    /// or not in the automatic style map.
    /// </summary>
    private static bool ApplySectionTitleFace(
        System.Xml.Linq.XElement paragraph,
        Dictionary<string, System.Xml.Linq.XElement> styleMap,
        System.Xml.Linq.XElement auto,
        double? pointSize,
        ref int nextFixId)
    {
        if (!pointSize.HasValue)
        {
            return false;
        }

        if (WpdHardBreakReader.IsForcedBreakTarget(WpdHardBreakReader.NormalizeVisibleText(ParagraphPlainText(paragraph))))
        {
            return false;
        }

        var parentName = (string?)paragraph.Attribute(TextNs + "style-name");
        if (parentName is null || !styleMap.TryGetValue(parentName, out var parent))
        {
            return false;
        }

        var fixName = UniqueStyleName(styleMap, "WpdFix", ref nextFixId);
        // Deep copy of the automatic style; the original stays in place, so other paragraphs that
        // use it look the same as before.
        var fix = new System.Xml.Linq.XElement(parent);
        fix.SetAttributeValue(StyleNs + "name", fixName);

        // If the copy has no text-properties, a new element is appended to it, so the font
        // settings land on the fix style alone.
        var textProps = fix.Element(StyleNs + "text-properties") ?? new System.Xml.Linq.XElement(StyleNs + "text-properties");
        if (textProps.Parent is null)
        {
            fix.Add(textProps);
        }

        // Format "0.##" in invariant culture drops trailing zeros: 10.5 gives "10.5pt", 12.0 gives
        // "12pt" and 11.333 gives "11.33pt".
        textProps.SetAttributeValue(
            FoNs + "font-size",
            pointSize.Value.ToString("0.##", CultureInfo.InvariantCulture) + "pt");
        textProps.SetAttributeValue(StyleNs + "text-scale", "75%");
        // The new style goes into both the automatic styles and the map, so later lookups in the
        // same pass resolve the new name.
        auto.Add(fix);
        styleMap[fixName] = fix;
        paragraph.SetAttributeValue(TextNs + "style-name", fixName);
        return true;
    }

    /// <summary>
    /// Moves or copies page numbering into the footer of each master named in footerMasters. A
    /// named master whose header holds a page-number has that header's children moved into its
    /// footer, which is created if absent and appended to if present, and the header is deleted. A
    /// named master with no page-number anywhere instead receives copies of the children of the
    /// first numbered header in the document, and loses any header. Each changed master then gets
    /// footer room through EnsureFooterSpace; an empty set returns false at once.
    /// </summary>
    private static bool EnsureFirstPageFooters(System.Xml.Linq.XDocument styles, HashSet<string> footerMasters)
    {
        if (footerMasters.Count == 0)
        {
            return false;
        }

        // The template is a deep copy taken before any moves, because the loop below strips
        // children out of numbered headers, and this header may be one of them.
        System.Xml.Linq.XElement? numberedFooter = null;
        foreach (var master in styles.Descendants(StyleNs + "master-page"))
        {
            var footer = master.Element(StyleNs + "header");
            if (footer is not null && footer.Descendants(TextNs + "page-number").Any())
            {
                numberedFooter = new System.Xml.Linq.XElement(footer);
                break;
            }
        }

        var changed = false;
        // ToList snapshots the masters before the moves and EnsureFooterSpace edit the tree.
        foreach (var master in styles.Descendants(StyleNs + "master-page").ToList())
        {
            var name = (string?)master.Attribute(StyleNs + "name");
            if (name is null || !footerMasters.Contains(name))
            {
                continue;
            }

            var footerNode = master.Element(StyleNs + "header");
            if (footerNode is not null && footerNode.Descendants(TextNs + "page-number").Any())
            {
                var footer = master.Element(StyleNs + "footer") ?? new System.Xml.Linq.XElement(StyleNs + "footer");
                if (footer.Parent is null)
                {
                    master.Add(footer);
                }

                // ToList is needed because each Remove detaches a child from the sequence being
                // walked; removing first also makes Add move the node, since adding an element
                // that still has a parent would clone it.
                foreach (var child in footerNode.Elements().ToList())
                {
                    child.Remove();
                    footer.Add(child);
                }

                footerNode.Remove();
                EnsureFooterSpace(styles, master);
                changed = true;
                continue;
            }

            // Masters already numbered elsewhere, for example in a footer, are left alone, and
            // nothing can be copied when no numbered header was found.
            if (master.Descendants(TextNs + "page-number").Any() || numberedFooter is null)
            {
                continue;
            }

            var emptyFooter = master.Element(StyleNs + "footer") ?? new System.Xml.Linq.XElement(StyleNs + "footer");
            if (emptyFooter.Parent is null)
            {
                master.Add(emptyFooter);
            }

            // Each child is copied because the one template serves every master handled here.
            foreach (var child in numberedFooter.Elements())
            {
                emptyFooter.Add(new System.Xml.Linq.XElement(child));
            }

            // Here footerNode is the master's header, which holds no page number; it is dropped
            // once the copied numbered footer is in place.
            footerNode?.Remove();

            EnsureFooterSpace(styles, master);
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Footer footnote text must sit in a non-negative strip band below the body; otherwise
    /// <see cref="WpdWriterFooterColumnStrip"/> sees footer ink overlapping body content.
    /// </summary>
    private static void EnsureFooterSpace(System.Xml.Linq.XDocument styles, System.Xml.Linq.XElement master)
    {
        // The master is moved to a copy of its page layout that has a footer band. Nothing happens
        // when the master has no layout name, when the named layout does not exist, or when its
        // footer-style already declares a min-height.
        var layoutName = (string?)master.Attribute(StyleNs + "page-layout-name");
        if (string.IsNullOrEmpty(layoutName))
        {
            return;
        }

        var layout = styles.Descendants(StyleNs + "page-layout")
            .FirstOrDefault(e => (string?)e.Attribute(StyleNs + "name") == layoutName);
        if (layout is null)
        {
            return;
        }

        if (FooterStyleHasMinHeight(layout))
        {
            return;
        }

        master.SetAttributeValue(
            StyleNs + "page-layout-name",
            CloneLayoutWithFooterHeight(styles, layout));
    }

    private static bool FooterStyleHasMinHeight(System.Xml.Linq.XElement layout)
    {
        var props = layout.Element(StyleNs + "footer-style")
            ?.Element(StyleNs + "header-footer-properties");
        return !string.IsNullOrEmpty((string?)props?.Attribute(FoNs + "min-height"));
    }

    private static string CloneLayoutWithFooterHeight(System.Xml.Linq.XDocument styles, System.Xml.Linq.XElement layout)
    {
        // Returns the name of a "<layout>_Ftr" copy, creating it next to the source layout only
        // when no layout of that name exists yet. For example, all masters on "Mpm2" end up
        // sharing one "Mpm2_Ftr", and an unnamed layout yields "Mpm_Ftr". An existing clone is
        // reused as it is, without the band being applied again.
        var sourceName = (string?)layout.Attribute(StyleNs + "name") ?? "Mpm";
        var cloneName = sourceName + "_Ftr";
        if (styles.Descendants(StyleNs + "page-layout")
                .FirstOrDefault(e => (string?)e.Attribute(StyleNs + "name") == cloneName) is not null)
        {
            return cloneName;
        }

        var clone = new System.Xml.Linq.XElement(layout);
        clone.SetAttributeValue(StyleNs + "name", cloneName);

        // Missing footer-style and header-footer-properties elements are created on the clone, so
        // ApplyFooterBand always has a target.
        var footerStyle = clone.Element(StyleNs + "footer-style") ?? new System.Xml.Linq.XElement(StyleNs + "footer-style");
        if (footerStyle.Parent is null)
        {
            clone.Add(footerStyle);
        }

        var props = footerStyle.Element(StyleNs + "header-footer-properties")
            ?? new System.Xml.Linq.XElement(StyleNs + "header-footer-properties");
        if (props.Parent is null)
        {
            footerStyle.Add(props);
        }

        ApplyFooterBand(props);

        layout.Parent?.Add(clone);
        return cloneName;
    }

    /// <summary>
    /// Returns "WpdFirst_&lt;source&gt;", cloning the source master under that name on first use;
    /// the clone's next-style-name sends the pages after it back to the source. The source must
    /// exist, because First throws when no master has that name; a repeat call reuses the earlier
    /// clone.
    /// </summary>
    private static string CloneFirstPageMaster(System.Xml.Linq.XDocument styles, string sourceName)
    {
        var cloneName = "WpdFirst_" + sourceName;
        if (styles.Descendants(StyleNs + "master-page")
                .FirstOrDefault(e => (string?)e.Attribute(StyleNs + "name") == cloneName) is not null)
        {
            return cloneName;
        }

        var source = styles.Descendants(StyleNs + "master-page")
            .First(e => (string?)e.Attribute(StyleNs + "name") == sourceName);
        var clone = new System.Xml.Linq.XElement(source);
        clone.SetAttributeValue(StyleNs + "name", cloneName);
        clone.SetAttributeValue(StyleNs + "next-style-name", sourceName);
        source.Parent?.Add(clone);
        return cloneName;
    }

    /// <summary>
    /// Picks the first named master in document order that is not a first-page clone, a _Left
    /// mirror or a footer master, and for which MasterHasHeaderNumber holds; returns null when none
    /// qualifies.
    /// </summary>
    private static string? FindRunningHeaderMaster(System.Xml.Linq.XDocument styles, HashSet<string> footerMasters)
    {
        return styles.Descendants(StyleNs + "master-page")
            .Select(e => (string?)e.Attribute(StyleNs + "name"))
            .FirstOrDefault(n => !string.IsNullOrEmpty(n)
                && !n.StartsWith("WpdFirst_", StringComparison.Ordinal)
                && !n.EndsWith("_Left", StringComparison.Ordinal)
                && !footerMasters.Contains(n)
                && MasterHasHeaderNumber(styles, n));
    }

    /// <summary>
    /// Fallback lookup: the first named master with a page-number anywhere inside it, whether in
    /// its header or its footer.
    /// </summary>
    private static string? FindAnyNumberedMaster(System.Xml.Linq.XDocument styles)
    {
        return styles.Descendants(StyleNs + "master-page")
            .Where(e => e.Descendants(TextNs + "page-number").Any())
            .Select(e => (string?)e.Attribute(StyleNs + "name"))
            .FirstOrDefault(n => !string.IsNullOrEmpty(n));
    }

    /// <summary>
    /// Applies the setup in three passes. First, each non-_Left layout whose size matches gets the
    /// packet size and margins; with facing margins it becomes a mirrored recto layout paired with
    /// a "&lt;name&gt;_Left" verso layout. Second, every master on a layout that has a _Left twin
    /// gets its own _Left master, and a master that chains to itself is made to alternate with that
    /// twin. Third, a master that chains to another master is repointed at that master's _Left twin
    /// when one exists.
    /// </summary>
    private static bool ApplyPagePacketsToLayouts(System.Xml.Linq.XDocument styles, WpdPageSetup? pageSetup)
    {
        if (pageSetup is null)
        {
            return false;
        }

        // The facing margins are formatted once and reused for every layout; they stay null when
        // the setup has no facing margins.
        var mirrored = pageSetup.TryGetFacingMargins(out var outerMargin, out var innerMargin);
        var rectoOuter = mirrored ? FormatInches(outerMargin) : null;
        var rectoInner = mirrored ? FormatInches(innerMargin) : null;
        var changed = false;

        // Snapshot, because _Left clones are added to the same parent during the loop; on later
        // runs those clones are skipped by their name.
        foreach (var layout in styles.Descendants(StyleNs + "page-layout").ToList())
        {
            var props = layout.Element(StyleNs + "page-layout-properties");
            var layoutName = (string?)layout.Attribute(StyleNs + "name");
            if (props is null
                || string.IsNullOrEmpty(layoutName)
                || layoutName.EndsWith("_Left", StringComparison.Ordinal)
                || !LayoutMatchesPageSetup(props, pageSetup))
            {
                continue;
            }

            changed |= ApplyPacketPageSize(props, pageSetup);
            changed |= ApplyOptionalMargin(props, FoNs + "margin-top", pageSetup.TopMarginInches);
            changed |= ApplyOptionalMargin(props, FoNs + "margin-bottom", pageSetup.BottomMarginInches);
            changed |= ApplyOptionalMargin(props, FoNs + "margin-left", pageSetup.LeftMarginInches);
            changed |= ApplyOptionalMargin(props, FoNs + "margin-right", pageSetup.RightMarginInches);
            // These overwrite the plain left and right margins set just above: on recto pages the
            // outer margin is on the left and the inner one on the right, and the verso layout
            // below swaps them.
            if (mirrored && rectoOuter is not null && rectoInner is not null)
            {
                changed |= SetAttributeIfChanged(props, FoNs + "margin-left", rectoOuter);
                changed |= SetAttributeIfChanged(props, FoNs + "margin-right", rectoInner);
                changed |= SetAttributeIfChanged(props, StyleNs + "page-usage", "mirrored");

                // The verso layout is cloned from the recto one after its edits, so it inherits
                // the new size and margins, or an existing verso layout is updated in place;
                // either way it ends with page-usage "left".
                var leftName = layoutName + "_Left";
                var leftLayout = styles.Descendants(StyleNs + "page-layout")
                    .FirstOrDefault(e => (string?)e.Attribute(StyleNs + "name") == leftName);
                System.Xml.Linq.XElement? leftProps;
                if (leftLayout is null)
                {
                    var clone = new System.Xml.Linq.XElement(layout);
                    clone.SetAttributeValue(StyleNs + "name", leftName);
                    leftProps = clone.Element(StyleNs + "page-layout-properties");
                    layout.Parent?.Add(clone);
                    changed = true;
                }
                else
                {
                    leftProps = leftLayout.Element(StyleNs + "page-layout-properties");
                }

                changed |= ApplyPacketPageSize(leftProps, pageSetup);
                changed |= ApplyOptionalMargin(leftProps, FoNs + "margin-top", pageSetup.TopMarginInches);
                changed |= ApplyOptionalMargin(leftProps, FoNs + "margin-bottom", pageSetup.BottomMarginInches);
                changed |= SetAttributeIfChanged(leftProps, FoNs + "margin-left", rectoInner);
                changed |= SetAttributeIfChanged(leftProps, FoNs + "margin-right", rectoOuter);
                changed |= SetAttributeIfChanged(leftProps, StyleNs + "page-usage", "left");
            }
        }

        // Only masters whose layout has a "<layout>_Left" twin take part, whether or not that twin
        // was made in this call.
        foreach (var master in styles.Descendants(StyleNs + "master-page").ToList())
        {
            var name = (string?)master.Attribute(StyleNs + "name");
            var layoutName = (string?)master.Attribute(StyleNs + "page-layout-name");
            if (string.IsNullOrEmpty(name)
                || string.IsNullOrEmpty(layoutName)
                || name.EndsWith("_Left", StringComparison.Ordinal)
                || !styles.Descendants(StyleNs + "page-layout")
                    .Any(e => (string?)e.Attribute(StyleNs + "name") == layoutName + "_Left"))
            {
                continue;
            }

            var leftMasterName = name + "_Left";
            var leftMaster = styles.Descendants(StyleNs + "master-page")
                .FirstOrDefault(e => (string?)e.Attribute(StyleNs + "name") == leftMasterName);
            if (leftMaster is null)
            {
                // The verso master is a full copy of the recto one, headers and footers included,
                // repointed at the verso layout.
                leftMaster = new System.Xml.Linq.XElement(master);
                leftMaster.SetAttributeValue(StyleNs + "name", leftMasterName);
                leftMaster.SetAttributeValue(StyleNs + "page-layout-name", layoutName + "_Left");
                master.Parent?.Add(leftMaster);
                changed = true;
            }
            else if (!string.Equals((string?)leftMaster.Attribute(StyleNs + "page-layout-name"), layoutName + "_Left", StringComparison.Ordinal))
            {
                leftMaster.SetAttributeValue(StyleNs + "page-layout-name", layoutName + "_Left");
                changed = true;
            }

            // A master already chained to some other master keeps that chain here; the third pass
            // handles it.
            var next = (string?)master.Attribute(StyleNs + "next-style-name");
            if (!string.IsNullOrEmpty(next) && next != name)
            {
                continue;
            }

            // For example, master "Standard" on layout "Mpm1" with "Mpm1_Left" present:
            // "Standard_Left" is created on "Mpm1_Left", "Standard" then continues to
            // "Standard_Left", and "Standard_Left" goes back to "Standard", so pages alternate
            // recto and verso.
            if (!string.Equals((string?)master.Attribute(StyleNs + "next-style-name"), leftMasterName, StringComparison.Ordinal))
            {
                master.SetAttributeValue(StyleNs + "next-style-name", leftMasterName);
                changed = true;
            }

            if (!string.Equals((string?)leftMaster.Attribute(StyleNs + "next-style-name"), name, StringComparison.Ordinal))
            {
                leftMaster.SetAttributeValue(StyleNs + "next-style-name", name);
                changed = true;
            }
        }

        // Recto paragraph masters hand off to _Left layouts so verso text keeps the wider left margin.
        foreach (var master in styles.Descendants(StyleNs + "master-page").ToList())
        {
            var name = (string?)master.Attribute(StyleNs + "name");
            var next = (string?)master.Attribute(StyleNs + "next-style-name");
            if (string.IsNullOrEmpty(name)
                || name.EndsWith("_Left", StringComparison.Ordinal)
                || string.Equals(name, "WpdBlankPage", StringComparison.Ordinal)
                || string.IsNullOrEmpty(next)
                || next.EndsWith("_Left", StringComparison.Ordinal))
            {
                continue;
            }

            // For example, "WpdFirst_Standard" continuing to "Standard" is repointed to
            // "Standard_Left" when that master exists. "WpdBlankPage" keeps its chain as it is.
            var leftNext = next + "_Left";
            if (styles.Descendants(StyleNs + "master-page")
                    .Any(e => (string?)e.Attribute(StyleNs + "name") == leftNext))
            {
                master.SetAttributeValue(StyleNs + "next-style-name", leftNext);
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// WP sections open on odd (right) pages. Mirrored packets also have writer left masters;
    /// assigning those to a following recto paragraph adds verso blanks between unlabeled sections.
    /// Only use the left-hand master within the leading text of a right-page opening.
    /// </summary>
    private static bool AssignLeftRunningHeaderAfterFirstPage(System.Xml.Linq.XDocument content, System.Xml.Linq.XDocument styles)
    {
        // Without any _Left master there is nothing to assign, so the content is not scanned.
        if (!styles.Descendants(StyleNs + "master-page")
                .Any(e => ((string?)e.Attribute(StyleNs + "name"))?.EndsWith("_Left", StringComparison.Ordinal) == true))
        {
            return false;
        }

        var auto = content.Root?.Element(OfficeNs + "automatic-styles");
        var text = content.Root?.Element(OfficeNs + "body")?.Element(OfficeNs + "text");
        if (auto is null || text is null)
        {
            return false;
        }

        // Maps automatic style names to their elements; ToDictionary throws if a name appears
        // twice.
        var styleMap = auto.Elements(StyleNs + "style")
            .Where(e => (string?)e.Attribute(StyleNs + "name") is not null)
            .ToDictionary(e => (string?)e.Attribute(StyleNs + "name")!, StringComparer.Ordinal);

        // upcomingOdd marks a right-page section opening whose verso running head is still
        // unassigned, and charsOnUpcomingOddPage counts the text since that opening. Trace: an
        // odd-break heading without a master sets the flag and zeroes the count. A 150-character
        // body paragraph without a master raises the count to 150. The next paragraph on master
        // "Body" is then switched to "Body_Left" if 150 is within FacingPageTwoMaxLeadingChars and
        // that master exists, and the flag clears.
        var changed = false;
        var upcomingOdd = false;
        var charsOnUpcomingOddPage = 0;
        var fixId = 1;
        foreach (var block in text.Elements().Where(IsParagraphOrHeading))
        {
            var master = ParagraphMasterName(block, styleMap);
            var styleOddBreak = StyleHasOddPageBreak(block, styleMap);
            // block.Value joins all descendant text, so the length counts raw text characters.
            var charLength = block.Value.Length;
            // Paragraphs with no master of their own only move the state: an odd-page break style
            // restarts the count without counting the breaking paragraph, and any other paragraph
            // adds its length.
            if (string.IsNullOrEmpty(master))
            {
                if (styleOddBreak)
                {
                    upcomingOdd = true;
                    charsOnUpcomingOddPage = 0;
                }
                else
                {
                    charsOnUpcomingOddPage += charLength;
                }

                continue;
            }

            // A paragraph already on a verso master settles the pending opening.
            if (MasterIsLeftHand(styles, master))
            {
                upcomingOdd = false;
                charsOnUpcomingOddPage += charLength;
                continue;
            }

            // A new section opening, whether by break style or by master, restarts the count; its
            // own text is not counted.
            if (styleOddBreak || IsOddOpeningMaster(styles, master))
            {
                upcomingOdd = true;
                charsOnUpcomingOddPage = 0;
                continue;
            }

            var leftName = master + "_Left";
            var useLeftRunningHead = upcomingOdd
                && charsOnUpcomingOddPage <= FacingPageTwoMaxLeadingChars
                && styles.Descendants(StyleNs + "master-page")
                    .Any(e => (string?)e.Attribute(StyleNs + "name") == leftName);

            if (useLeftRunningHead)
            {
                SetMasterOnParagraph(block, styleMap, leftName, auto, ref fixId, "WpdFix");
                upcomingOdd = false;
                charsOnUpcomingOddPage += charLength;
                changed = true;
            }
            else
            {
                // Once the leading text passes the limit, the opening is dropped, so later masters
                // are never rewritten for it.
                if (upcomingOdd && charsOnUpcomingOddPage > FacingPageTwoMaxLeadingChars)
                {
                    upcomingOdd = false;
                }

                charsOnUpcomingOddPage += charLength;
            }
        }

        return changed;
    }

    /// <summary>
    /// True only when the paragraph's automatic style has break-before "odd-page"; a common style
    /// outside the map counts as no break.
    /// </summary>
    private static bool StyleHasOddPageBreak(
        System.Xml.Linq.XElement paragraph,
        Dictionary<string, System.Xml.Linq.XElement> styleMap)
    {
        var style = (string?)paragraph.Attribute(TextNs + "style-name");
        if (style is null || !styleMap.TryGetValue(style, out var definition))
        {
            return false;
        }

        return (string?)definition.Element(StyleNs + "paragraph-properties")?.Attribute(FoNs + "break-before")
            == "odd-page";
    }

    /// <summary>
    /// Decides whether a master is left-hand from, in order, a _Left master name, a _Left layout
    /// name, then page-usage "left" on the layout. An unknown master, or one without a layout, is
    /// not left-hand.
    /// </summary>
    private static bool MasterIsLeftHand(System.Xml.Linq.XDocument styles, string masterName)
    {
        if (masterName.EndsWith("_Left", StringComparison.Ordinal))
        {
            return true;
        }

        var master = styles.Descendants(StyleNs + "master-page")
            .FirstOrDefault(e => (string?)e.Attribute(StyleNs + "name") == masterName);
        var layoutName = (string?)master?.Attribute(StyleNs + "page-layout-name");
        if (string.IsNullOrEmpty(layoutName))
        {
            return false;
        }

        if (layoutName.EndsWith("_Left", StringComparison.Ordinal))
        {
            return true;
        }

        var layout = styles.Descendants(StyleNs + "page-layout")
            .FirstOrDefault(e => (string?)e.Attribute(StyleNs + "name") == layoutName);
        var usage = (string?)layout?.Element(StyleNs + "page-layout-properties")?.Attribute(StyleNs + "page-usage");
        return string.Equals(usage, "left", StringComparison.Ordinal);
    }

    private static bool IsOddOpeningMaster(System.Xml.Linq.XDocument styles, string masterName)
    {
        // First-page clones and "WpdRightPage" count as section openers by name; any other known
        // master qualifies only when it has no header and its footer holds a page-number.
        if (masterName.StartsWith("WpdFirst_", StringComparison.Ordinal)
            || string.Equals(masterName, "WpdRightPage", StringComparison.Ordinal))
        {
            return true;
        }

        var master = styles.Descendants(StyleNs + "master-page")
            .FirstOrDefault(e => (string?)e.Attribute(StyleNs + "name") == masterName);
        if (master is null)
        {
            return false;
        }

        // Footer-only numbered masters open sections; masters with headers carry running heads for body pages.
        if (master.Element(StyleNs + "header") is null)
        {
            var footer = master.Element(StyleNs + "footer");
            return footer is not null && footer.Descendants(TextNs + "page-number").Any();
        }

        return false;
    }

    /// <summary>
    /// Only page layouts matching the packet page size may grow header and footer bands.
    /// </summary>
    private static bool EnsureRunningHeaderSpacing(XDocument styles, WpdPageSetup? pageSetup)
    {
        var changed = false;
        foreach (var layout in styles.Descendants(StyleNs + "page-layout").ToList())
        {
            // With a null setup, LayoutMatchesPageSetup falls back to IsFiveInchLayout, so this
            // still runs and touches only those layouts.
            if (!LayoutMatchesPageSetup(layout.Element(StyleNs + "page-layout-properties"), pageSetup))
            {
                continue;
            }

            var header = layout.Element(StyleNs + "header-style");
            if (header is not null)
            {
                // Header bands only gain a min-height, while footers get both the gap and the
                // paint height through ApplyFooterBand.
                changed |= EnsureBandMinHeight(header);
            }

            var footer = layout.Element(StyleNs + "footer-style");
            if (footer is not null)
            {
                changed |= EnsureFooterBodyGap(footer);
            }
        }

        return changed;
    }

    /// <summary>Only grow the nominal band height; do not inject margin-top on body text.</summary>
    private static bool EnsureBandMinHeight(System.Xml.Linq.XElement headerOrFooterStyle)
    {
        var props = headerOrFooterStyle.Element(StyleNs + "header-footer-properties");
        if (props is null)
        {
            props = new System.Xml.Linq.XElement(StyleNs + "header-footer-properties");
            headerOrFooterStyle.Add(props);
        }

        // The 0.001-inch slack lets a stored value that parses a hair under
        // RunningHeaderMinHeightInches count as enough, so repeat runs report no change; a missing
        // or unparsable value is replaced.
        if (TryParseInches((string?)props.Attribute(FoNs + "min-height"), out var minHeight)
            && minHeight + 0.001 >= RunningHeaderMinHeightInches)
        {
            return false;
        }

        props.SetAttributeValue(FoNs + "min-height", RunningHeaderMinHeight);
        return true;
    }

    private static bool EnsureFooterBodyGap(System.Xml.Linq.XElement footerStyle)
    {
        var props = footerStyle.Element(StyleNs + "header-footer-properties");
        if (props is null)
        {
            props = new System.Xml.Linq.XElement(StyleNs + "header-footer-properties");
            footerStyle.Add(props);
        }

        return ApplyFooterBand(props);
    }

    /// <summary>
    /// Keeps the footer's margin-top at least RunningHeaderMinHeightInches and its min-height
    /// within [FooterPaintMinHeightInches, RunningHeaderMinHeightInches), writing the matching
    /// constant whenever a value is missing, unparsable or out of range. For example, a min-height
    /// equal to RunningHeaderMinHeightInches is reset to FooterPaintMinHeight, so the footer box
    /// stays smaller than the margin-top gap.
    /// </summary>
    private static bool ApplyFooterBand(System.Xml.Linq.XElement footerProperties)
    {
        var changed = false;
        if (!TryParseInches((string?)footerProperties.Attribute(FoNs + "margin-top"), out var marginTop)
            || marginTop + 0.001 < RunningHeaderMinHeightInches)
        {
            footerProperties.SetAttributeValue(FoNs + "margin-top", RunningHeaderMinHeight);
            changed = true;
        }

        if (!TryParseInches((string?)footerProperties.Attribute(FoNs + "min-height"), out var minHeight)
            || minHeight + 0.001 < FooterPaintMinHeightInches
            || minHeight + 0.001 >= RunningHeaderMinHeightInches)
        {
            footerProperties.SetAttributeValue(FoNs + "min-height", FooterPaintMinHeight);
            changed = true;
        }

        return changed;
    }

    private static bool HasNonEmptyBefore(
        IReadOnlyList<System.Xml.Linq.XElement> blocks,
        int index)
    {
        // True when any block before index is not visually empty; index 0 gives false, and the
        // scan stops at the first non-empty block.
        for (var i = 0; i < index; i++)
        {
            if (!IsVisuallyEmpty(blocks[i]))
            {
                return true;
            }
        }

        return false;
    }

    private static bool StyleHasPageBreak(
        System.Xml.Linq.XElement paragraph,
        Dictionary<string, System.Xml.Linq.XElement> styleMap)
    {
        // Accepts any break kind that IsPageBreak recognizes, not just odd-page; only automatic
        // styles in the map are consulted.
        var style = (string?)paragraph.Attribute(TextNs + "style-name");
        if (style is null || !styleMap.TryGetValue(style, out var definition))
        {
            return false;
        }

        var paragraphProps = definition.Element(StyleNs + "paragraph-properties");
        var breakBefore = (string?)paragraphProps?.Attribute(FoNs + "break-before");
        return breakBefore is not null && IsPageBreak(breakBefore);
    }

    /// <summary>
    /// Section headings flagged with a WP odd-page forced break must open at the top of a right
    /// (recto) page, not just on the next soft page. When the packet has a 5" Right layout and a
    /// left-hand mirror, using only the mirror master (_Left) still lands headings on verso pages.
    /// </summary>
    private static bool EnsureFacingOddSectionBreaks(
        System.Xml.Linq.XDocument content,
        WpdPageSetup? pageSetup,
        IReadOnlyList<WpdForcedBreak> breaks)
    {
        // Runs only for setups with facing margins and at least one odd-page break.
        if (pageSetup is null || !pageSetup.TryGetFacingMargins(out _, out _))
        {
            return false;
        }

        if (!breaks.Any(item => item.BreakKind == WpdPageBreakKind.OddPage))
        {
            return false;
        }

        var auto = content.Root?.Element(OfficeNs + "automatic-styles");
        var text = content.Root?.Element(OfficeNs + "body")?.Element(OfficeNs + "text");
        if (auto is null || text is null)
        {
            return false;
        }

        var styleMap = auto.Elements(StyleNs + "style")
            .Where(e => (string?)e.Attribute(StyleNs + "name") is not null)
            .ToDictionary(e => (string?)e.Attribute(StyleNs + "name")!, StringComparer.Ordinal);

        var changed = false;
        var fixId = 1;

        var blocks = text.Elements().Where(IsParagraphOrHeading).ToList();
        foreach (var block in blocks)
        {
            if (!LooksLikeChapter(block) && !LooksLikeSectionStart(block))
            {
                continue;
            }

            if (!BreakOpensOnOddPage(block, breaks))
            {
                continue;
            }

            // The break is set on whatever paragraph FindPageStartForForcedBreak returns for the
            // heading. If that paragraph's style already breaks to an odd page, nothing is added,
            // so headings that share one page start change it only once.
            var pageStart = FindPageStartForForcedBreak(block, styleMap);
            changed |= EnsureOddPageSectionBreak(pageStart, auto, styleMap, ref fixId);
        }

        return changed;
    }

    private static bool BreakOpensOnOddPage(
        System.Xml.Linq.XElement block,
        IReadOnlyList<WpdForcedBreak> breaks)
    {
        // Matches the heading's normalized text against the following text of each non-trailing
        // odd-page break; a paragraph with no visible text never matches.
        var normalized = WpdHardBreakReader.NormalizeVisibleText(ParagraphPlainText(block));
        if (normalized.Length == 0)
        {
            return false;
        }

        foreach (var brk in breaks)
        {
            if (brk.IsTrailing || brk.BreakKind != WpdPageBreakKind.OddPage)
            {
                continue;
            }

            if (WpdHardPageVersoBlank.HeadingMatches(normalized, brk.FollowingTextNormalized))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Gives the paragraph a WpdFix style with break-before "odd-page": either a copy of its
    /// automatic style, keeping that style's family, parent and properties, or a new paragraph
    /// style when none is known. Returns false with no change when the automatic style already
    /// breaks to an odd page, which keeps repeat runs stable.
    /// </summary>
    private static bool EnsureOddPageSectionBreak(
        System.Xml.Linq.XElement paragraph,
        System.Xml.Linq.XElement auto,
        Dictionary<string, System.Xml.Linq.XElement> styleMap,
        ref int nextFixId)
    {
        var parentName = (string?)paragraph.Attribute(TextNs + "style-name");
        System.Xml.Linq.XElement parent;
        if (parentName is not null && styleMap.TryGetValue(parentName, out var definition))
        {
            var existing = definition.Element(StyleNs + "paragraph-properties");
            if ((string?)existing?.Attribute(FoNs + "break-before") == "odd-page")
            {
                return false;
            }

            parent = new System.Xml.Linq.XElement(definition);
        }
        else
        {
            // A paragraph without a known automatic style gets a fresh paragraph style derived from
            // its own style, or from Standard when it has none, carrying only the break.
            parent = new System.Xml.Linq.XElement(
                StyleNs + "style",
                new System.Xml.Linq.XAttribute(StyleNs + "family", "paragraph"),
                new System.Xml.Linq.XAttribute(StyleNs + "parent-style-name", parentName ?? "Standard"),
                new System.Xml.Linq.XElement(StyleNs + "paragraph-properties"));
        }

        var fixName = UniqueStyleName(styleMap, "WpdFix", ref nextFixId);
        parent.SetAttributeValue(StyleNs + "name", fixName);

        // A copied style may lack paragraph-properties; a new element is placed first among its
        // children, ahead of any text-properties.
        var props = parent.Element(StyleNs + "paragraph-properties");
        if (props is null)
        {
            props = new System.Xml.Linq.XElement(StyleNs + "paragraph-properties");
            parent.AddFirst(props);
        }

        props.SetAttributeValue(FoNs + "break-before", "odd-page");
        auto.Add(parent);
        styleMap[fixName] = parent;
        paragraph.SetAttributeValue(TextNs + "style-name", fixName);
        return true;
    }

    private static bool IsPageBreak(string breakBefore)
    {
        // Any other value, such as "auto" or "column", is not treated as a page break.
        return breakBefore == "page" || breakBefore == "odd-page" || breakBefore == "even-page";
    }

    /// <summary>
    /// Only match layouts whose page size equals the packet.
    /// </summary>
    private static bool LayoutMatchesPageSetup(XElement? props, WpdPageSetup? pageSetup)
    {
        // Width must match within 0.05 inch, and height too when the setup has one: a setup width
        // of 5.5 accepts a parsed 5.52 but rejects 5.6. A setup without a width matches nothing,
        // and with no setup at all the decision goes to IsFiveInchLayout.
        if (props is null)
        {
            return false;
        }

        if (pageSetup is null)
        {
            return IsFiveInchLayout(props);
        }

        if (!pageSetup.PageWidthInches.HasValue
            || !TryParseInches((string?)props.Attribute(FoNs + "page-width"), out var width)
            || Math.Abs(width - pageSetup.PageWidthInches.Value) > 0.05)
        {
            return false;
        }

        if (!pageSetup.PageHeightInches.HasValue)
        {
            return true;
        }

        return TryParseInches((string?)props.Attribute(FoNs + "page-height"), out var height)
            && Math.Abs(height - pageSetup.PageHeightInches.Value) <= 0.05;
    }

    private static bool ApplyPacketPageSize(XElement? props, WpdPageSetup pageSetup)
    {
        // Writes only the dimensions the setup defines, formatted by FormatInches; returns whether
        // either attribute changed.
        var changed = false;
        if (pageSetup.PageWidthInches is double width)
        {
            changed |= SetAttributeIfChanged(props, FoNs + "page-width", FormatInches(width));
        }

        if (pageSetup.PageHeightInches is double height)
        {
            changed |= SetAttributeIfChanged(props, FoNs + "page-height", FormatInches(height));
        }

        return changed;
    }

    private static bool ApplyOptionalMargin(XElement? props, System.Xml.Linq.XName name, double? inches)
    {
        // A margin the setup leaves unset keeps whatever value the layout already has.
        if (!inches.HasValue)
        {
            return false;
        }

        return SetAttributeIfChanged(props, name, FormatInches(inches.Value));
    }
}
