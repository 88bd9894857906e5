/*
 * Turns an OpenDocument Text package, which is a ZIP archive, into one self-contained HTML page.
 * TryConvert opens the archive, loads content.xml and the optional styles.xml, and hands both to
 * Converter. Converter first gathers every named and default style into one dictionary. It then
 * walks the office body element and writes paragraphs, headings, lists, tables, images and inline
 * runs into a StringBuilder. Style values from the document pass pattern or whitelist checks
 * before they reach a style attribute, and text and link targets are HTML-encoded. Images are
 * inlined as base64 data URIs read from the same archive, so the archive must stay open until
 * ConvertBody returns; any exception becomes an empty result plus an error message.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using GalroVik.Preview.Localization;

namespace GalroVik.Preview.Services;

/// <summary>
/// Builds a safe HTML preview from an OpenDocument Text document.
/// </summary>
public static class OdtHtmlPreview
{
    /// <summary>
    /// Requires an optional minus sign, digits, an optional decimal fraction and one listed unit,
    /// anchored at both ends and case-insensitive. "1.5cm", "-0.2in" and "12PT" pass. "12" with no
    /// unit and "1cm;color:red" fail, so SanitizeLength returns null for them.
    /// </summary>
    private static readonly Regex SafeLength = new(
        @"^-?[0-9]+(\.[0-9]+)?(pt|px|in|cm|mm|em|rem|%)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Accepts only #rgb, #rrggbb or rgb() with three components of one to three digits. Named
    /// colours are rejected, apart from the "transparent" special case handled in SanitizeColor.
    /// </summary>
    private static readonly Regex SafeColor = new(
        @"^#([0-9a-fA-F]{3}|[0-9a-fA-F]{6})$|^rgb\(\s*\d{1,3}\s*,\s*\d{1,3}\s*,\s*\d{1,3}\s*\)$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>Inline images above this size are skipped in the preview.</summary>
    private const int MaxImageBytes = 8 * 1024 * 1024;

    /// <summary>Upper bound for repeated table cells/rows (LibreOffice repeated-attribute abuse).</summary>
    private const int MaxRepeatedCells = 32;

    /// <summary>
    /// Compares after NormalizeExtension, so "ODT", " .odt " and ".odt" all match. A null or blank
    /// extension becomes an empty string and gives false.
    /// </summary>
    public static bool CanPreview(string extension) =>
        NormalizeExtension(extension) == ".odt";

    /// <summary>
    /// Returns complete HTML document for WebView2. On failure returns an empty string and localized <paramref name="error"/>.
    /// </summary>
    public static string TryConvert(string absolutePath, string pageTitle, out string error)
    {
        // Assigned null! so the out parameter is definitely assigned; on success it stays null
        // despite its non-nullable type, so a non-empty return string is the success signal.
        error = null!;
        try
        {
            // Checked before opening, so a missing path yields the localized not-found message
            // instead of the exception text ZipFile would produce.
            if (!File.Exists(absolutePath))
            {
                error = LibraryStrings.Preview_FileNotFound;
                return string.Empty;
            }

            // The archive stays open for the whole conversion because Converter reads image
            // entries from it while building the body. It is disposed when this method returns.
            using var zip = ZipFile.OpenRead(absolutePath);
            // FindEntry tries the exact name first and then a case-insensitive match, so an entry
            // stored as "Content.xml" is still found.
            var contentEntry = FindEntry(zip, "content.xml");
            if (contentEntry is null)
            {
                error = LibraryStrings.Odt_MissingContent;
                return string.Empty;
            }

            // Whitespace is preserved so that spaces between inline spans survive as XText nodes
            // that ConvertInline writes out.
            var content = LoadXml(contentEntry);
            var stylesEntry = FindEntry(zip, "styles.xml");
            // Automatic styles live in content.xml; named/common styles live in styles.xml.
            var styles = stylesEntry is not null ? LoadXml(stylesEntry) : null;

            // The Converter constructor collects styles.xml before content.xml, so the automatic
            // styles in content.xml overwrite common styles that have the same name.
            var converter = new Converter(zip, styles, content);
            var body = converter.ConvertBody();
            // An empty string from ConvertBody (there is no office:text element) or a body of only
            // whitespace is reported as having no text.
            if (string.IsNullOrWhiteSpace(body))
            {
                error = LibraryStrings.Odt_NoText;
                return string.Empty;
            }

            // The converted fragment is wrapped into a full page with fixed base CSS before it is
            // returned.
            return TruncateIfNeeded(WrapDocument(body, pageTitle));
        }
        catch (Exception ex)
        {
            // Any failure, including a corrupt ZIP or malformed XML, returns the raw exception
            // message rather than a message from LibraryStrings.
            error = ex.Message;
            return string.Empty;
        }
    }

    /// <summary>
    /// The title falls back to the localized default when blank and is HTML-encoded. The body is
    /// inserted as-is because Converter already encodes its text. The base stylesheet gives table
    /// cells visible borders and caps image width at the container. Per-element style attributes
    /// written by Converter override these rules.
    /// </summary>
    private static string WrapDocument(string body, string pageTitle)
    {
        var title = WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(pageTitle) ? LibraryStrings.Preview_Title : pageTitle);
        return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"/><title>" + title + "</title>"
            + "<style>"
            + "body{font-family:\"Times New Roman\",Times,serif;font-size:12pt;line-height:1.4;color:#1f2937;}"
            + "table{border-collapse:collapse;margin:12px 0;}"
            + "td,th{border:1px solid #444444;padding:4px 8px;vertical-align:top;}"
            + "img{max-width:100%;height:auto;}"
            + "p{margin:0 0 0.65em 0;}"
            + "h1,h2,h3,h4,h5,h6{margin:0.8em 0 0.4em 0;}"
            + "ul,ol{margin:0 0 0.65em 1.4em;padding:0;}"
            + "</style></head><body>" + body + "</body></html>";
    }

    private static string TruncateIfNeeded(string html) => html;

    /// <summary>
    /// Trims, lower-cases and adds a leading dot when it is missing, so "ODT" becomes ".odt".
    /// </summary>
    private static string NormalizeExtension(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension)) return string.Empty;
        var ext = extension.Trim().ToLowerInvariant();
        return ext.StartsWith('.') ? ext : "." + ext;
    }

    /// <summary>
    /// GetEntry is an exact, case-sensitive lookup on the full name; the fallback scans all entries
    /// ignoring case. Names must already use forward slashes, which TryEmbedImage ensures for image
    /// paths.
    /// </summary>
    private static ZipArchiveEntry? FindEntry(ZipArchive zip, string name) =>
        zip.GetEntry(name) ?? zip.Entries.FirstOrDefault(e => string.Equals(e.FullName, name, StringComparison.OrdinalIgnoreCase));

    private static XDocument LoadXml(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        return XDocument.Load(stream, LoadOptions.PreserveWhitespace);
    }

    /// <summary>
    /// Compares local names only and ignores namespaces, so "text:p" and an element named "p" under
    /// any other prefix match alike. The whole converter identifies ODF elements this way instead
    /// of by namespace URI. The comparison is case-sensitive.
    /// </summary>
    private static bool Is(XElement e, string localName) =>
        e.Name.LocalName.Equals(localName, StringComparison.Ordinal);

    /// <summary>
    /// Returns the value of the first attribute with this local name, whatever its namespace, so
    /// "style-name" matches text:style-name and table:style-name alike. Gives null when no such
    /// attribute exists.
    /// </summary>
    private static string? Attr(XElement e, string localName) =>
        e.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(localName, StringComparison.Ordinal))?.Value;

    /// <summary>
    /// Returns the trimmed value only when the whole string matches SafeLength, otherwise null.
    /// Callers use the null with ?? to keep an inherited value.
    /// </summary>
    private static string? SanitizeLength(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var v = value.Trim();
        return SafeLength.IsMatch(v) ? v : null;
    }

    /// <summary>
    /// Accepts "transparent" in any case but returns it lower-cased. Hex and rgb() forms are
    /// returned trimmed, exactly as written.
    /// </summary>
    private static string? SanitizeColor(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var v = value.Trim();
        if (v.Equals("transparent", StringComparison.OrdinalIgnoreCase)) return "transparent";
        return SafeColor.IsMatch(v) ? v : null;
    }

    /// <summary>
    /// Strips both kinds of quote, then rejects names containing angle brackets, semicolons, braces
    /// or backslashes. For example, "'My Font'" becomes My Font, while "Arial;color:red" yields
    /// null.
    /// </summary>
    private static string? SanitizeFontName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var v = value.Trim().Replace("\"", "", StringComparison.Ordinal).Replace("'", "", StringComparison.Ordinal);
        if (v.Length == 0 || v.IndexOfAny(['<', '>', ';', '{', '}', '\\']) >= 0) return null;
        return v;
    }

    /// <summary>
    /// Maps the logical values start and end onto left and right without regard to writing
    /// direction. Any other value, such as "inside", yields null.
    /// </summary>
    private static string? SanitizeAlign(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return value.Trim().ToLowerInvariant() switch
        {
            "start" or "left" => "left",
            "end" or "right" => "right",
            "center" => "center",
            "justify" => "justify",
            _ => null
        };
    }

    /// <summary>
    /// Escapes only &amp; and the double quote, because the font name is written inside a
    /// double-quoted CSS string that itself sits inside a double-quoted HTML attribute. &amp; is
    /// replaced first, so the &amp;quot; produced afterwards is not escaped again.
    /// </summary>
    private static string CssEscape(string value) =>
        value.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);

    /// <summary>
    /// Matches ODF family names case-sensitively; an unknown or missing family maps to Other.
    /// </summary>
    private static OdfStyleFamily ParseFamily(string? family) =>
        family switch
        {
            "paragraph" => OdfStyleFamily.Paragraph,
            "text" => OdfStyleFamily.Text,
            "table" => OdfStyleFamily.Table,
            "table-cell" => OdfStyleFamily.TableCell,
            "table-column" => OdfStyleFamily.TableColumn,
            "table-row" => OdfStyleFamily.TableRow,
            "graphic" => OdfStyleFamily.Graphic,
            _ => OdfStyleFamily.Other
        };

    /// <summary>
    /// FamilyKey maps each member back to the ODF family name used in the "$default:" dictionary
    /// keys, so that switch and ParseFamily must stay in step.
    /// </summary>
    private enum OdfStyleFamily
    {
        Paragraph,
        Text,
        Table,
        TableCell,
        TableColumn,
        TableRow,
        Graphic,
        Other
    }

    /// <summary>
    /// A flattened set of formatting values in which null means "not set here". Merge relies on
    /// this so that a later source overrides only the properties it defines. The boolean flags are
    /// nullable for the same reason: an explicit false, such as font-weight normal, can cancel an
    /// inherited true.
    /// </summary>
    private sealed class OdfStyle
    {
        /// <summary>
        /// Name of the parent style; Resolve follows this chain upwards.
        /// </summary>
        public string? ParentName { get; init; }

        public OdfStyleFamily Family { get; init; }

        /// <summary>
        /// Only values from 1 to 6 are stored; ParseStyle drops everything else.
        /// </summary>
        public int? OutlineLevel { get; set; }

        public bool? Bold { get; set; }

        public bool? Italic { get; set; }

        public bool? Underline { get; set; }

        public bool? Strike { get; set; }

        /// <summary>
        /// ApplyTextProperties only ever sets Super and Sub to true. When both end up true after
        /// merging, AppendStyledText renders superscript.
        /// </summary>
        public bool? Super { get; set; }

        public bool? Sub { get; set; }

        public string? FontSize { get; set; }

        public string? FontName { get; set; }

        public string? Color { get; set; }

        /// <summary>
        /// Filled from text properties and from table-cell properties. BuildTextCss writes it only
        /// for the Text family, while BuildCellCss always writes it.
        /// </summary>
        public string? Background { get; set; }

        public string? TextAlign { get; set; }

        public string? MarginLeft { get; set; }

        public string? MarginRight { get; set; }

        public string? MarginTop { get; set; }

        public string? MarginBottom { get; set; }

        public string? TextIndent { get; set; }

        /// <summary>
        /// Holds a complete CSS border value, such as "0.5pt solid #000000", built by
        /// SanitizeBorder.
        /// </summary>
        public string? Border { get; set; }

        public string? BorderBottom { get; set; }

        /// <summary>
        /// Only BuildCellCss writes this value out.
        /// </summary>
        public string? Padding { get; set; }

        /// <summary>
        /// BuildBoxCss writes this as the table width.
        /// </summary>
        public string? Width { get; set; }

        public string? Height { get; set; }
    }

    /// <summary>
    /// Holds the style dictionary and the office:text element of one document and writes HTML for
    /// them. It keeps a reference to the ZipArchive, which must remain open while ConvertBody runs.
    /// </summary>
    private sealed class Converter
    {
        private readonly ZipArchive _zip;
        /// <summary>
        /// Keyed by style name, with document default styles stored under "$default:" plus their
        /// family. Names are compared ordinally, and a later definition with the same name replaces
        /// an earlier one.
        /// </summary>
        private readonly Dictionary<string, OdfStyle> _styles;
        /// <summary>
        /// The office:text element, found as the first descendant named "text" whose parent is
        /// named "body". When it is null, ConvertBody returns an empty string.
        /// </summary>
        private readonly XElement? _body;

        public Converter(ZipArchive zip, XDocument? stylesXml, XDocument content)
        {
            _styles = new Dictionary<string, OdfStyle>(StringComparer.Ordinal);
            _zip = zip;

            // styles.xml is collected first and content.xml second, so content.xml wins on name
            // clashes.
            if (stylesXml?.Root is not null) CollectStyles(stylesXml.Root);
            if (content.Root is not null) CollectStyles(content.Root);

            _body = content.Root?
                .Descendants()
                .FirstOrDefault(e => Is(e, "text") && e.Parent is not null && Is(e.Parent, "body"));
        }

        public string ConvertBody()
        {
            if (_body is null) return string.Empty;
            var sb = new StringBuilder();
            ConvertBlocks(_body, sb);
            return sb.ToString();
        }

        /// <summary>
        /// Searches every descendant, not just style containers, for elements whose local name is
        /// "style" or "default-style". A default style without a name gets the key "$default:" plus
        /// its family, for example "$default:paragraph". An unnamed ordinary style is skipped.
        /// </summary>
        private void CollectStyles(XElement root)
        {
            foreach (var style in root.Descendants().Where(e => Is(e, "style") || Is(e, "default-style")))
            {
                var parsed = ParseStyle(style);
                var name = Attr(style, "name");
                if (string.IsNullOrEmpty(name))
                {
                    if (!Is(style, "default-style")) continue;
                    // A default style without a family gets "$default:other", which matches
                    // FamilyKey(Other).
                    name = "$default:" + (Attr(style, "family") ?? "other");
                }

                _styles[name] = parsed;
            }
        }

        /// <summary>
        /// Builds one OdfStyle from the style element's own attributes and property children only;
        /// inheritance from parents is left to Resolve. Property children are applied in document
        /// order. When two kinds set the same field, the later one wins; for example, margin-top
        /// from graphic properties overrides the value from paragraph properties that came before
        /// it.
        /// </summary>
        private static OdfStyle ParseStyle(XElement style)
        {
            var result = new OdfStyle
            {
                ParentName = Attr(style, "parent-style-name"),
                Family = ParseFamily(Attr(style, "family"))
            };

            // Reads the heading level from the style. Values outside 1 to 6, and non-numeric
            // values, are ignored, so HeadingLevel can trust any stored level.
            if (int.TryParse(Attr(style, "default-outline-level"), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var outline) && outline is >= 1 and <= 6)
            {
                result.OutlineLevel = outline;
            }

            foreach (var child in style.Elements())
            {
                if (Is(child, "text-properties")) ApplyTextProperties(result, child);
                else if (Is(child, "paragraph-properties")) ApplyParagraphProperties(result, child);
                else if (Is(child, "table-cell-properties")) ApplyCellProperties(result, child);
                else if (Is(child, "graphic-properties") || Is(child, "table-properties"))
                    ApplyBoxProperties(result, child);
            }

            return result;
        }

        /// <summary>
        /// Each attribute overrides only when it is present; a missing attribute leaves the flag
        /// null so it can inherit in Merge. A font-weight of "bold", or a numeric weight of 600 or
        /// more, gives true; "normal" or "400" give false.
        /// </summary>
        private static void ApplyTextProperties(OdfStyle style, XElement props)
        {
            var weight = Attr(props, "font-weight");
            if (!string.IsNullOrEmpty(weight))
            {
                style.Bold = weight.Equals("bold", StringComparison.OrdinalIgnoreCase)
                    || (int.TryParse(weight, out var w) && w >= 600);
            }

            var fontStyle = Attr(props, "font-style");
            if (!string.IsNullOrEmpty(fontStyle))
            {
                style.Italic = fontStyle.Equals("italic", StringComparison.OrdinalIgnoreCase)
                    || fontStyle.Equals("oblique", StringComparison.OrdinalIgnoreCase);
            }

            // Any underline style other than "none", for example "solid" or "wave", counts as
            // underlined.
            var underline = Attr(props, "text-underline-style");
            if (!string.IsNullOrEmpty(underline))
                style.Underline = !underline.Equals("none", StringComparison.OrdinalIgnoreCase);

            var strike = Attr(props, "text-line-through-style");
            if (!string.IsNullOrEmpty(strike))
                style.Strike = !strike.Equals("none", StringComparison.OrdinalIgnoreCase);

            // Only values starting with "super" or "sub" set a flag. A percentage such as "33%
            // 58%" sets neither flag, and no value sets either flag to false.
            var pos = Attr(props, "text-position");
            if (!string.IsNullOrEmpty(pos))
            {
                if (pos.StartsWith("super", StringComparison.OrdinalIgnoreCase)) style.Super = true;
                else if (pos.StartsWith("sub", StringComparison.OrdinalIgnoreCase)) style.Sub = true;
            }

            // For sizes, fonts and colours, a rejected value returns null and ?? keeps the
            // existing value, so an invalid attribute never clears an earlier one.
            style.FontSize = SanitizeLength(Attr(props, "font-size")) ?? style.FontSize;
            // font-name is preferred over font-family when both are present.
            style.FontName = SanitizeFontName(Attr(props, "font-name") ?? Attr(props, "font-family")) ?? style.FontName;
            style.Color = SanitizeColor(Attr(props, "color")) ?? style.Color;
            style.Background = SanitizeColor(Attr(props, "background-color")) ?? style.Background;
        }

        /// <summary>
        /// Reads alignment, margins, indent and borders. Border values must pass SanitizeBorder.
        /// </summary>
        private static void ApplyParagraphProperties(OdfStyle style, XElement props)
        {
            style.TextAlign = SanitizeAlign(Attr(props, "text-align")) ?? style.TextAlign;
            style.MarginLeft = SanitizeLength(Attr(props, "margin-left")) ?? style.MarginLeft;
            style.MarginRight = SanitizeLength(Attr(props, "margin-right")) ?? style.MarginRight;
            style.MarginTop = SanitizeLength(Attr(props, "margin-top")) ?? style.MarginTop;
            style.MarginBottom = SanitizeLength(Attr(props, "margin-bottom")) ?? style.MarginBottom;
            style.TextIndent = SanitizeLength(Attr(props, "text-indent")) ?? style.TextIndent;
            style.BorderBottom = SanitizeBorder(Attr(props, "border-bottom")) ?? style.BorderBottom;
            style.Border = SanitizeBorder(Attr(props, "border")) ?? style.Border;
            style.Padding = SanitizeLength(Attr(props, "padding-bottom")) ?? style.Padding;
        }

        /// <summary>
        /// Reads the border, padding and background of table cells, each kept only if it passes its
        /// check.
        /// </summary>
        private static void ApplyCellProperties(OdfStyle style, XElement props)
        {
            style.Border = SanitizeBorder(Attr(props, "border")) ?? style.Border;
            style.Padding = SanitizeLength(Attr(props, "padding")) ?? style.Padding;
            style.Background = SanitizeColor(Attr(props, "background-color")) ?? style.Background;
        }

        /// <summary>
        /// Shared by graphic and table properties; only width, height and the vertical margins are
        /// read.
        /// </summary>
        private static void ApplyBoxProperties(OdfStyle style, XElement props)
        {
            style.Width = SanitizeLength(Attr(props, "width")) ?? style.Width;
            style.Height = SanitizeLength(Attr(props, "height")) ?? style.Height;
            style.MarginTop = SanitizeLength(Attr(props, "margin-top")) ?? style.MarginTop;
            style.MarginBottom = SanitizeLength(Attr(props, "margin-bottom")) ?? style.MarginBottom;
        }

        /// <summary>
        /// Parses an ODF border shorthand. The first token must be a valid length, and at least one
        /// later token must be solid, dashed or dotted. Every accepted style is rendered as solid,
        /// and the last valid colour token wins, defaulting to #444444. For example, "1pt dashed
        /// #ff0000" gives "1pt solid #ff0000". "solid 1pt" gives null because the width is not
        /// first, and "0.5pt double #000000" gives null because double is not accepted.
        /// </summary>
        private static string? SanitizeBorder(string? value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Equals("none", StringComparison.OrdinalIgnoreCase))
                return null;

            var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return null;

            var width = SanitizeLength(parts[0]);
            string? color = null;
            var hasStyle = false;
            foreach (var part in parts.Skip(1))
            {
                if (part.Equals("solid", StringComparison.OrdinalIgnoreCase)
                    || part.Equals("dashed", StringComparison.OrdinalIgnoreCase)
                    || part.Equals("dotted", StringComparison.OrdinalIgnoreCase))
                {
                    hasStyle = true;
                    continue;
                }

                color = SanitizeColor(part) ?? color;
            }

            if (width is null || !hasStyle) return null;
            return width + " solid " + (color ?? "#444444");
        }

        /// <summary>
        /// Computes the effective style for a name. It starts from the family's document default,
        /// then applies the parent chain from the top ancestor down to the named style, so nearer
        /// styles override farther ones. The seen set stops parent cycles, and an unknown name ends
        /// the chain. For example, P1 with parent Standard applies the default, then Standard, then
        /// P1. A null name gives just the default. The result is always a new instance.
        /// </summary>
        private OdfStyle Resolve(string? name, OdfStyleFamily family)
        {
            // Family comes from the requested family, not from the styles found. This matters to
            // BuildTextCss, which writes the background only for Text.
            var merged = new OdfStyle { Family = family };
            if (_styles.TryGetValue("$default:" + FamilyKey(family), out var def)) Merge(merged, def);

            var chain = new List<OdfStyle>();
            var current = name;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            while (!string.IsNullOrEmpty(current) && seen.Add(current) && _styles.TryGetValue(current, out var style))
            {
                chain.Add(style);
                current = style.ParentName;
            }

            for (var i = chain.Count - 1; i >= 0; i--) Merge(merged, chain[i]);
            return merged;
        }

        /// <summary>
        /// The inverse of ParseFamily. The throwing arm is reached only by enum values outside the
        /// declared members.
        /// </summary>
        private static string FamilyKey(OdfStyleFamily family) =>
            family switch
            {
                OdfStyleFamily.Paragraph => "paragraph",
                OdfStyleFamily.Text => "text",
                OdfStyleFamily.Table => "table",
                OdfStyleFamily.TableCell => "table-cell",
                OdfStyleFamily.TableColumn => "table-column",
                OdfStyleFamily.TableRow => "table-row",
                OdfStyleFamily.Graphic => "graphic",
                OdfStyleFamily.Other => "other",
                _ => throw new InvalidOperationException($"Unhandled ODF style family: {family}")
            };

        /// <summary>
        /// Copies each non-null property of source onto target and leaves target's own value
        /// otherwise. ParentName and Family are never copied.
        /// </summary>
        private static void Merge(OdfStyle target, OdfStyle source)
        {
            target.OutlineLevel = source.OutlineLevel ?? target.OutlineLevel;
            target.Bold = source.Bold ?? target.Bold;
            target.Italic = source.Italic ?? target.Italic;
            target.Underline = source.Underline ?? target.Underline;
            target.Strike = source.Strike ?? target.Strike;
            target.Super = source.Super ?? target.Super;
            target.Sub = source.Sub ?? target.Sub;
            target.FontSize = source.FontSize ?? target.FontSize;
            target.FontName = source.FontName ?? target.FontName;
            target.Color = source.Color ?? target.Color;
            target.Background = source.Background ?? target.Background;
            target.TextAlign = source.TextAlign ?? target.TextAlign;
            target.MarginLeft = source.MarginLeft ?? target.MarginLeft;
            target.MarginRight = source.MarginRight ?? target.MarginRight;
            target.MarginTop = source.MarginTop ?? target.MarginTop;
            target.MarginBottom = source.MarginBottom ?? target.MarginBottom;
            target.TextIndent = source.TextIndent ?? target.TextIndent;
            target.Border = source.Border ?? target.Border;
            target.BorderBottom = source.BorderBottom ?? target.BorderBottom;
            target.Padding = source.Padding ?? target.Padding;
            target.Width = source.Width ?? target.Width;
            target.Height = source.Height ?? target.Height;
        }

        /// <summary>
        /// Dispatches each child of a block container by local name. Paragraphs, headings, lists,
        /// tables and frames get their own converters, and section and index wrappers are descended
        /// into. Any other element that has child elements is also descended into, so unknown
        /// wrappers do not hide their content. Elements with no child elements and no known name
        /// are dropped, along with their text.
        /// </summary>
        private void ConvertBlocks(XElement parent, StringBuilder sb)
        {
            foreach (var child in parent.Elements())
            {
                // Declarations, scripts, forms and tracked changes are skipped before dispatch,
                // because the generic descent below would otherwise render their contents.
                if (IsIgnoredStructural(child)) continue;

                if (Is(child, "p")) ConvertParagraph(child, sb);
                else if (Is(child, "h")) ConvertHeading(child, sb);
                else if (Is(child, "list")) ConvertList(child, sb);
                else if (Is(child, "table")) ConvertTable(child, sb);
                else if (Is(child, "frame") || Is(child, "image")) ConvertFrame(child, sb, wrapParagraph: true);
                else if (Is(child, "section") || Is(child, "index-body") || Is(child, "illustration-index")
                    || Is(child, "table-of-content") || Is(child, "alphabetical-index"))
                {
                    ConvertBlocks(child, sb);
                }
                else if (child.Elements().Any()) ConvertBlocks(child, sb);
            }
        }

        private static bool IsIgnoredStructural(XElement e) =>
            e.Name.LocalName switch
            {
                "sequence-decls" or "variable-decls" or "changed-region" or "user-field-decls"
                    or "dde-connection-decls" or "forms" or "scripts" or "tracked-changes"
                    or "soft-page-break" => true,
                _ => false
            };

        /// <summary>
        /// A text:p can still become a heading. When HeadingLevel finds a level from an
        /// outline-level attribute, the style's default outline level, or a style name such as
        /// "Heading_20_2", the paragraph is rendered as h1 to h6 instead of p. The resolved
        /// paragraph style is passed to ConvertInline so its text formatting applies to every run.
        /// </summary>
        private void ConvertParagraph(XElement paragraph, StringBuilder sb)
        {
            var styleName = Attr(paragraph, "style-name");
            var style = Resolve(styleName, OdfStyleFamily.Paragraph);
            var headingLevel = HeadingLevel(styleName, style, Attr(paragraph, "outline-level"));

            if (headingLevel is not null)
            {
                ConvertHeadingCore(paragraph, sb, headingLevel.Value, style);
                return;
            }

            sb.Append("<p");
            AppendStyleAttr(sb, BuildBlockCss(style));
            sb.Append('>');
            ConvertInline(paragraph, sb, style);
            sb.Append("</p>");
        }

        /// <summary>
        /// text:h always becomes a heading; without a usable level it defaults to h1.
        /// </summary>
        private void ConvertHeading(XElement heading, StringBuilder sb)
        {
            var styleName = Attr(heading, "style-name");
            var style = Resolve(styleName, OdfStyleFamily.Paragraph);
            var level = HeadingLevel(styleName, style, Attr(heading, "outline-level")) ?? 1;
            ConvertHeadingCore(heading, sb, level, style);
        }

        private void ConvertHeadingCore(XElement heading, StringBuilder sb, int level, OdfStyle style)
        {
            // The clamp only guards; every caller already passes a level from 1 to 6.
            var tag = "h" + Math.Clamp(level, 1, 6).ToString(CultureInfo.InvariantCulture);
            sb.Append('<').Append(tag);
            AppendStyleAttr(sb, BuildBlockCss(style));
            sb.Append('>');
            ConvertInline(heading, sb, style);
            sb.Append("</").Append(tag).Append('>');
        }

        /// <summary>
        /// Tries three sources in order: the element's outline-level attribute, the resolved
        /// style's outline level, then the style name. The name must end in "Heading", optionally
        /// followed by "_20_", then optional spaces and a single digit from 1 to 6, ignoring case.
        /// "Heading_20_3" gives 3 and "heading 2" gives 2. "Heading_20_10" gives null because the
        /// last digit must come straight after that prefix. The name check looks only at the
        /// element's own style name, not at parent names.
        /// </summary>
        private static int? HeadingLevel(string? styleName, OdfStyle style, string? outlineAttr)
        {
            if (int.TryParse(outlineAttr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fromAttr)
                && fromAttr is >= 1 and <= 6)
            {
                return fromAttr;
            }

            if (style.OutlineLevel is >= 1 and <= 6) return style.OutlineLevel;

            if (string.IsNullOrEmpty(styleName)) return null;
            var match = Regex.Match(styleName, @"Heading(?:_20_)?[ ]*([1-6])$", RegexOptions.IgnoreCase);
            return match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// Each list-item or list-header becomes one li, and a nested list is written inside the
        /// current li. Paragraphs and headings inside an item are written inline without p or h
        /// tags. Their block CSS and heading level are therefore not applied, but their text styles
        /// are. Consecutive paragraphs in one item run together.
        /// </summary>
        private void ConvertList(XElement list, StringBuilder sb)
        {
            // Without per-style list marker detection every list is treated as bulleted.
            sb.Append("<ul>");
            foreach (var item in list.Elements().Where(e => Is(e, "list-item") || Is(e, "list-header")))
            {
                sb.Append("<li>");
                var wroteText = false;
                foreach (var content in item.Elements())
                {
                    if (Is(content, "p") || Is(content, "h"))
                    {
                        ConvertInline(content, sb, Resolve(Attr(content, "style-name"), OdfStyleFamily.Paragraph));
                        wroteText = true;
                    }
                    else if (Is(content, "list"))
                    {
                        ConvertList(content, sb);
                        wroteText = true;
                    }
                }

                // When an item had no paragraph, heading or nested list, its other content is
                // rendered inline with the default paragraph style so it still appears.
                if (!wroteText) ConvertInline(item, sb, Resolve(null, OdfStyleFamily.Paragraph));
                sb.Append("</li>");
            }

            sb.Append("</ul>");
        }

        /// <summary>
        /// Only the width from the table style is applied. Rows are taken directly, or from
        /// header-row and row wrappers, in document order; column definitions and other children
        /// are ignored.
        /// </summary>
        private void ConvertTable(XElement table, StringBuilder sb)
        {
            var style = Resolve(Attr(table, "style-name"), OdfStyleFamily.Table);
            sb.Append("<table");
            AppendStyleAttr(sb, BuildBoxCss(style));
            sb.Append('>');

            foreach (var section in table.Elements())
            {
                if (Is(section, "table-row")) ConvertTableRow(section, sb);
                else if (Is(section, "table-header-rows") || Is(section, "table-rows"))
                {
                    foreach (var row in section.Elements().Where(e => Is(e, "table-row"))) ConvertTableRow(row, sb);
                }
            }

            sb.Append("</table>");
        }

        /// <summary>
        /// Repeats the row, and each cell within it, up to MaxRepeatedCells times. For example,
        /// number-rows-repeated="1000" with a cell repeated 3 times produces 32 tr elements of 3 td
        /// each. Covered cells are skipped so that the colspan and rowspan written by
        /// ConvertTableCell keep the grid aligned.
        /// </summary>
        private void ConvertTableRow(XElement row, StringBuilder sb)
        {
            var repeat = RepeatCount(Attr(row, "number-rows-repeated"), 1);
            for (var i = 0; i < repeat; i++)
            {
                sb.Append("<tr>");
                foreach (var cell in row.Elements())
                {
                    if (Is(cell, "covered-table-cell")) continue;
                    if (!Is(cell, "table-cell")) continue;
                    var colRepeat = RepeatCount(Attr(cell, "number-columns-repeated"), 1);
                    for (var c = 0; c < colRepeat; c++) ConvertTableCell(cell, sb);
                }

                sb.Append("</tr>");
            }
        }

        /// <summary>
        /// Span attributes are written only when they parse as integers greater than 1, so only
        /// formatted integers enter the attribute. Cell content goes back through ConvertBlocks, so
        /// paragraphs, nested tables and images inside cells are handled like body content.
        /// </summary>
        private void ConvertTableCell(XElement cell, StringBuilder sb)
        {
            var style = Resolve(Attr(cell, "style-name"), OdfStyleFamily.TableCell);
            sb.Append("<td");
            if (int.TryParse(Attr(cell, "number-columns-spanned"), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var colspan) && colspan > 1)
            {
                sb.Append(CultureInfo.InvariantCulture, $" colspan=\"{colspan}\"");
            }

            if (int.TryParse(Attr(cell, "number-rows-spanned"), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var rowspan) && rowspan > 1)
            {
                sb.Append(CultureInfo.InvariantCulture, $" rowspan=\"{rowspan}\"");
            }

            AppendStyleAttr(sb, BuildCellCss(style));
            sb.Append('>');
            ConvertBlocks(cell, sb);
            sb.Append("</td>");
        }

        /// <summary>
        /// Parses with the invariant culture. A missing, non-numeric, zero or negative value gives
        /// fallback, and large values are capped. "5" gives 5, "0" gives 1 when fallback is 1, and
        /// "40" gives 32.
        /// </summary>
        private static int RepeatCount(string? raw, int fallback)
        {
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value < 1)
                return fallback;
            return Math.Min(value, MaxRepeatedCells);
        }

        /// <summary>
        /// Walks child nodes in order, carrying the inherited style. Text nodes are encoded and
        /// wrapped by AppendStyledText, and elements are handed to ConvertInlineElement. Comments
        /// and processing instructions match neither case and are dropped. Each text node gets its
        /// own wrapper tags, so one paragraph can produce many short strong or em runs.
        /// </summary>
        private void ConvertInline(XElement parent, StringBuilder sb, OdfStyle inherited)
        {
            foreach (var node in parent.Nodes())
            {
                switch (node)
                {
                    case XText text:
                        AppendStyledText(sb, inherited, () => sb.Append(WebUtility.HtmlEncode(text.Value)));
                        break;
                    case XElement child:
                        ConvertInlineElement(child, sb, inherited);
                        break;
                }
            }
        }

        /// <summary>
        /// A span lays its text style over the inherited one. A link keeps its anchor only for
        /// http, https and mailto targets; otherwise only its text is rendered.
        /// </summary>
        private void ConvertInlineElement(XElement child, StringBuilder sb, OdfStyle inherited)
        {
            if (Is(child, "span"))
            {
                var childStyle = Resolve(Attr(child, "style-name"), OdfStyleFamily.Text);
                ConvertInline(child, sb, Overlay(inherited, childStyle));
                return;
            }

            if (Is(child, "a"))
            {
                var href = Attr(child, "href");
                if (href is not null && IsSafeHref(href))
                {
                    sb.Append("<a href=\"");
                    sb.Append(WebUtility.HtmlEncode(href));
                    sb.Append("\">");
                    ConvertInline(child, sb, inherited);
                    sb.Append("</a>");
                }
                else
                {
                    ConvertInline(child, sb, inherited);
                }

                return;
            }

            // A text:s without c stands for one space. c passes through RepeatCount, so c="100"
            // gives 32 spaces.
            if (Is(child, "s"))
            {
                var count = RepeatCount(Attr(child, "c"), 1);
                // Each space is emitted as a non-breaking space so that runs of spaces are not
                // collapsed by HTML. Example: c="3" gives three &#160;.
                sb.Append(string.Concat(Enumerable.Repeat("&#160;", count)));
                return;
            }

            // A tab becomes a single em space, since HTML has no tab stops.
            if (Is(child, "tab"))
            {
                sb.Append("&emsp;");
                return;
            }

            if (Is(child, "line-break"))
            {
                sb.Append("<br/>");
                return;
            }

            if (Is(child, "frame") || Is(child, "image"))
            {
                ConvertFrame(child, sb, wrapParagraph: false);
                return;
            }

            // Markers and tracked-change regions are dropped together with any content they hold.
            if (Is(child, "soft-page-break") || Is(child, "bookmark") || Is(child, "bookmark-start")
                || Is(child, "bookmark-end") || Is(child, "changed-region"))
            {
                return;
            }

            // Any other element with text or children is rendered as inline text with the
            // inherited style; empty unknown elements produce nothing.
            if (child.HasElements || !string.IsNullOrEmpty(child.Value))
                ConvertInline(child, sb, inherited);
        }

        /// <summary>
        /// Returns a new style in which the child's non-null values override the parent's; neither
        /// input is modified. Family comes from the child, so runs inside a span get
        /// background-color from BuildTextCss, while runs directly in a paragraph do not.
        /// </summary>
        private static OdfStyle Overlay(OdfStyle parent, OdfStyle child)
        {
            var merged = new OdfStyle { Family = child.Family };
            Merge(merged, parent);
            Merge(merged, child);
            return merged;
        }

        /// <summary>
        /// A case-insensitive prefix check only. Relative links, anchors such as "#top" and every
        /// other scheme fail, and the link text is then rendered without an anchor.
        /// </summary>
        private static bool IsSafeHref(string href)
        {
            if (string.IsNullOrWhiteSpace(href)) return false;
            return href.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || href.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the element itself if it is an image, otherwise the first image descendant of the
        /// frame. A frame without any image element renders nothing, including any text inside it.
        /// The frame's width and height take precedence over the image's, and invalid lengths are
        /// dropped. Block-level frames are wrapped in p; inline ones are not.
        /// </summary>
        private void ConvertFrame(XElement frameOrImage, StringBuilder sb, bool wrapParagraph)
        {
            var image = Is(frameOrImage, "image")
                ? frameOrImage
                : frameOrImage.Descendants().FirstOrDefault(e => Is(e, "image"));
            if (image is null) return;

            // src is a data URI built from a fixed mime string and base64 output, so it is
            // appended without encoding.
            var src = TryEmbedImage(image);
            if (src is null) return;

            var width = SanitizeLength(Attr(frameOrImage, "width") ?? Attr(image, "width"));
            var height = SanitizeLength(Attr(frameOrImage, "height") ?? Attr(image, "height"));
            var css = new StringBuilder();
            if (width is not null) css.Append(CultureInfo.InvariantCulture, $"width:{width};");
            if (height is not null) css.Append(CultureInfo.InvariantCulture, $"height:{height};");

            if (wrapParagraph) sb.Append("<p>");
            sb.Append("<img src=\"");
            sb.Append(src);
            sb.Append("\" alt=\"\"");
            AppendStyleAttr(sb, css.ToString());
            sb.Append("/>");
            if (wrapParagraph) sb.Append("</p>");
        }

        /// <summary>
        /// Reads from one of two sources: inline binary data, or an href into the archive. The
        /// inline data has all whitespace, including line breaks, stripped before base64 decoding.
        /// The href is switched to forward slashes and loses a leading "./" and any leading
        /// slashes, so ".\Pictures\a.png" becomes "Pictures/a.png". An href that names no archive
        /// entry, such as an external URL, gives null and the image is skipped.
        /// </summary>
        private string? TryEmbedImage(XElement image)
        {
            var binary = image.Elements().FirstOrDefault(e => Is(e, "binary-data"));
            if (binary is not null && !string.IsNullOrWhiteSpace(binary.Value))
            {
                try
                {
                    // Invalid base64 is caught so that only this image is skipped and the rest of
                    // the preview still renders.
                    var raw = Convert.FromBase64String(Regex.Replace(binary.Value, @"\s+", ""));
                    return BytesToDataUri(raw, sniffExt: null);
                }
                catch (FormatException)
                {
                    return null;
                }
            }

            var href = Attr(image, "href");
            if (string.IsNullOrWhiteSpace(href)) return null;

            var normalized = href.Replace('\\', '/').Trim();
            if (normalized.StartsWith("./", StringComparison.Ordinal)) normalized = normalized[2..];
            normalized = normalized.TrimStart('/');

            var entry = FindEntry(_zip, normalized);
            if (entry is null) return null;
            // The loop below also counts the bytes actually read and stops at the same limit.
            if (entry.Length > MaxImageBytes) return null;

            using var stream = entry.Open();
            using var ms = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (ms.Length + read > MaxImageBytes) return null;
                ms.Write(buffer, 0, read);
            }

            // The entry's extension picks the mime type; an unknown extension falls back to
            // sniffing the bytes.
            return BytesToDataUri(ms.ToArray(), Path.GetExtension(entry.FullName));
        }

        /// <summary>
        /// Empty or oversized data gives null. The extension is lower-cased and given a leading dot
        /// if needed, so "PNG" and ".png" both map to image/png. Inline data has no extension, so
        /// its leading bytes decide. Data matching neither check is dropped.
        /// </summary>
        private static string? BytesToDataUri(byte[] bytes, string? sniffExt)
        {
            if (bytes.Length == 0 || bytes.Length > MaxImageBytes) return null;

            var ext = (sniffExt ?? "").Trim().ToLowerInvariant();
            if (!ext.StartsWith('.')) ext = string.IsNullOrEmpty(ext) ? "" : "." + ext;

            var mime = ImageMime(ext) ?? SniffImageMime(bytes);
            if (mime is null) return null;
            return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
        }

        private static string? ImageMime(string ext) =>
            ext switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                ".webp" => "image/webp",
                _ => null
            };

        /// <summary>
        /// Recognizes four formats by their leading bytes and returns null otherwise. Formats that
        /// ImageMime accepts only by extension, such as webp, are not recognized here.
        /// </summary>
        private static string? SniffImageMime(byte[] bytes)
        {
            if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
                return "image/png";
            if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
                return "image/jpeg";
            if (bytes.Length >= 3 && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46)
                return "image/gif";
            if (bytes.Length >= 2 && bytes[0] == 0x42 && bytes[1] == 0x4D)
                return "image/bmp";
            return null;
        }

        /// <summary>
        /// Wraps one text run. The outermost wrapper is a span carrying the text CSS, if there is
        /// any, followed by strong, em, u, s and then sup or sub. Tags close in exact reverse order
        /// so they nest properly. Superscript wins when both Super and Sub are set.
        /// </summary>
        private static void AppendStyledText(StringBuilder sb, OdfStyle style, Action writeText)
        {
            var css = BuildTextCss(style);
            var bold = style.Bold == true;
            var italic = style.Italic == true;
            var underline = style.Underline == true;
            var strike = style.Strike == true;
            var sup = style.Super == true;
            var sub = style.Sub == true && !sup;

            if (css.Length > 0) sb.Append(CultureInfo.InvariantCulture, $"<span style=\"{css}\">");
            if (bold) sb.Append("<strong>");
            if (italic) sb.Append("<em>");
            if (underline) sb.Append("<u>");
            if (strike) sb.Append("<s>");
            if (sup) sb.Append("<sup>");
            if (sub) sb.Append("<sub>");

            writeText();

            if (sub) sb.Append("</sub>");
            if (sup) sb.Append("</sup>");
            if (strike) sb.Append("</s>");
            if (underline) sb.Append("</u>");
            if (italic) sb.Append("</em>");
            if (bold) sb.Append("</strong>");
            if (css.Length > 0) sb.Append("</span>");
        }

        /// <summary>
        /// The font name is wrapped in double quotes and passed through CssEscape; the other values
        /// were checked on input and are written as-is. For example, size 12pt and colour #ff0000
        /// give "font-size:12pt;color:#ff0000;".
        /// </summary>
        private static string BuildTextCss(OdfStyle style)
        {
            var css = new StringBuilder();
            if (!string.IsNullOrEmpty(style.FontSize))
                css.Append(CultureInfo.InvariantCulture, $"font-size:{style.FontSize};");
            if (!string.IsNullOrEmpty(style.FontName))
                css.Append(CultureInfo.InvariantCulture, $"font-family:\"{CssEscape(style.FontName)}\";");
            if (!string.IsNullOrEmpty(style.Color))
                css.Append(CultureInfo.InvariantCulture, $"color:{style.Color};");
            if (!string.IsNullOrEmpty(style.Background) && style.Family == OdfStyleFamily.Text)
                css.Append(CultureInfo.InvariantCulture, $"background-color:{style.Background};");
            return css.ToString();
        }

        /// <summary>
        /// Writes the text CSS first, then alignment, margins, indent and borders. When both
        /// border-bottom and border are set, border comes last and so overrides the bottom edge
        /// under CSS shorthand rules.
        /// </summary>
        private static string BuildBlockCss(OdfStyle style)
        {
            var css = new StringBuilder(BuildTextCss(style));
            if (!string.IsNullOrEmpty(style.TextAlign))
                css.Append(CultureInfo.InvariantCulture, $"text-align:{style.TextAlign};");
            if (!string.IsNullOrEmpty(style.MarginLeft))
                css.Append(CultureInfo.InvariantCulture, $"margin-left:{style.MarginLeft};");
            if (!string.IsNullOrEmpty(style.MarginRight))
                css.Append(CultureInfo.InvariantCulture, $"margin-right:{style.MarginRight};");
            if (!string.IsNullOrEmpty(style.MarginTop))
                css.Append(CultureInfo.InvariantCulture, $"margin-top:{style.MarginTop};");
            if (!string.IsNullOrEmpty(style.MarginBottom))
                css.Append(CultureInfo.InvariantCulture, $"margin-bottom:{style.MarginBottom};");
            if (!string.IsNullOrEmpty(style.TextIndent))
                css.Append(CultureInfo.InvariantCulture, $"text-indent:{style.TextIndent};");
            if (!string.IsNullOrEmpty(style.BorderBottom))
                css.Append(CultureInfo.InvariantCulture, $"border-bottom:{style.BorderBottom};");
            if (!string.IsNullOrEmpty(style.Border))
                css.Append(CultureInfo.InvariantCulture, $"border:{style.Border};");
            return css.ToString();
        }

        /// <summary>
        /// A cell style contributes only border, padding and background; its text properties are
        /// not written for the cell.
        /// </summary>
        private static string BuildCellCss(OdfStyle style)
        {
            var css = new StringBuilder();
            if (!string.IsNullOrEmpty(style.Border))
                css.Append(CultureInfo.InvariantCulture, $"border:{style.Border};");
            if (!string.IsNullOrEmpty(style.Padding))
                css.Append(CultureInfo.InvariantCulture, $"padding:{style.Padding};");
            if (!string.IsNullOrEmpty(style.Background))
                css.Append(CultureInfo.InvariantCulture, $"background-color:{style.Background};");
            return css.ToString();
        }

        /// <summary>
        /// Tables get only a width from their style.
        /// </summary>
        private static string BuildBoxCss(OdfStyle style)
        {
            var css = new StringBuilder();
            if (!string.IsNullOrEmpty(style.Width))
                css.Append(CultureInfo.InvariantCulture, $"width:{style.Width};");
            return css.ToString();
        }

        /// <summary>
        /// Writes nothing for empty CSS, so elements without formatting get bare tags. The CSS is
        /// not encoded here; it relies on every value having passed the checks above, with font
        /// names escaped by CssEscape.
        /// </summary>
        private static void AppendStyleAttr(StringBuilder sb, string css)
        {
            if (string.IsNullOrEmpty(css)) return;
            sb.Append(" style=\"");
            sb.Append(css);
            sb.Append('"');
        }
    }
}
