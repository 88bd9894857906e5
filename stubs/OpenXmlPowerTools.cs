// Stand-in for the NuGet package Codeuctivity.OpenXmlPowerTools (not served here): only the DOCX-to-HTML
// members OfficeHtmlPreview calls. It reads the document through DocumentFormat.OpenXml and writes XHTML:
// headings and paragraphs, runs with bold/italic/underline, breaks, tabs, symbols, hyperlinks, tables,
// and images through the caller's IImageHandler.
using System.IO;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using Dw = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace Codeuctivity.OpenXmlPowerTools;

public static class Xhtml
{
    public static readonly XNamespace xhtml = "http://www.w3.org/1999/xhtml";
    public static readonly XName html = xhtml + "html";
    public static readonly XName head = xhtml + "head";
    public static readonly XName title = xhtml + "title";
    public static readonly XName meta = xhtml + "meta";
    public static readonly XName style = xhtml + "style";
    public static readonly XName body = xhtml + "body";
    public static readonly XName p = xhtml + "p";
    public static readonly XName span = xhtml + "span";
    public static readonly XName br = xhtml + "br";
    public static readonly XName a = xhtml + "a";
    public static readonly XName table = xhtml + "table";
    public static readonly XName tr = xhtml + "tr";
    public static readonly XName td = xhtml + "td";
    public static readonly XName img = xhtml + "img";
}

public static class NoNamespace
{
    public static readonly XName src = "src";
    public static readonly XName alt = "alt";
    public static readonly XName style = "style";
    public static readonly XName @class = "class";
    public static readonly XName href = "href";
    public static readonly XName charset = "charset";
    public static readonly XName colspan = "colspan";
}

public static class OpenXMLWordprocessingMLToHtmlConverter
{
    public sealed class ImageInfo
    {
        public Stream? Image { get; init; }
        public string? ContentType { get; init; }
        public XAttribute? ImgStyleAttribute { get; init; }
        public string? AltText { get; init; }
    }

    public interface IImageHandler
    {
        XElement? TransformImage(ImageInfo imageInfo);
    }

    public interface ITextHandler
    {
        string TransformText(string text);
    }

    public interface ISymbolHandler
    {
        string TransformSymbol(string? font, string charCode);
    }

    public interface IBreakHandler
    {
        IEnumerable<XNode> TransformBreak(Break br);
    }

    public interface IFontHandler
    {
        string? TranslateFont(string? font);
    }

    /// <summary>Text goes out as written.</summary>
    public sealed class TextDummyHandler : ITextHandler
    {
        public string TransformText(string text) => text;
    }

    /// <summary>w:sym carries a hex code point (Symbol-font codes sit in the F000 private area).</summary>
    public sealed class SymbolHandler : ISymbolHandler
    {
        public string TransformSymbol(string? font, string charCode)
        {
            if (!int.TryParse(charCode, System.Globalization.NumberStyles.HexNumber, null, out var code))
                return "";
            if (code >= 0xF000)
                code -= 0xF000;
            return char.ConvertFromUtf32(code);
        }
    }

    /// <summary>Line, page and column breaks all become a line break.</summary>
    public sealed class BreakHandler : IBreakHandler
    {
        public IEnumerable<XNode> TransformBreak(Break br) => [new XElement(Xhtml.br)];
    }

    /// <summary>Adds a generic family after the document's font.</summary>
    public sealed class FontHandler : IFontHandler
    {
        public string? TranslateFont(string? font) =>
            string.IsNullOrWhiteSpace(font) ? null : $"'{font}', sans-serif";
    }

    public sealed class WmlToHtmlConverterSettings
    {
        public WmlToHtmlConverterSettings(
            string pageTitle,
            IImageHandler imageHandler,
            ITextHandler textHandler,
            ISymbolHandler symbolHandler,
            IBreakHandler breakHandler,
            IFontHandler fontHandler,
            bool fabricateCssClasses,
            string generalCss,
            string additionalCss,
            string cssClassPrefix)
        {
            PageTitle = pageTitle;
            ImageHandler = imageHandler;
            TextHandler = textHandler;
            SymbolHandler = symbolHandler;
            BreakHandler = breakHandler;
            FontHandler = fontHandler;
            FabricateCssClasses = fabricateCssClasses;
            GeneralCss = generalCss;
            AdditionalCss = additionalCss;
            CssClassPrefix = cssClassPrefix;
        }

        public string PageTitle { get; }
        public IImageHandler ImageHandler { get; }
        public ITextHandler TextHandler { get; }
        public ISymbolHandler SymbolHandler { get; }
        public IBreakHandler BreakHandler { get; }
        public IFontHandler FontHandler { get; }
        public bool FabricateCssClasses { get; }
        public string GeneralCss { get; }
        public string AdditionalCss { get; }
        public string CssClassPrefix { get; }
    }

    public static class WmlToHtmlConverter
    {
        public static XElement ConvertToHtml(WordprocessingDocument wordDoc, WmlToHtmlConverterSettings settings)
        {
            var mainPart = wordDoc.MainDocumentPart ?? throw new InvalidDataException("The document has no main part.");
            var body = new XElement(Xhtml.body);
            if (mainPart.Document?.Body is { } docBody)
                body.Add(Blocks(docBody, mainPart, settings));

            return new XElement(Xhtml.html,
                new XElement(Xhtml.head,
                    new XElement(Xhtml.meta, new XAttribute(NoNamespace.charset, "UTF-8")),
                    new XElement(Xhtml.title, settings.PageTitle),
                    new XElement(Xhtml.style, settings.GeneralCss + "\n" + settings.AdditionalCss)),
                body);
        }

        private static IEnumerable<XElement> Blocks(OpenXmlElement container, MainDocumentPart part, WmlToHtmlConverterSettings s)
        {
            foreach (var child in container.ChildElements)
            {
                if (child is Paragraph p)
                    yield return Paragraph(p, part, s);
                else if (child is Table t)
                    yield return Table(t, part, s);
                else if (child is SdtBlock sdt && sdt.SdtContentBlock is { } content)
                    foreach (var inner in Blocks(content, part, s))
                        yield return inner;
            }
        }

        private static XElement Table(Table table, MainDocumentPart part, WmlToHtmlConverterSettings s)
        {
            var html = new XElement(Xhtml.table, new XAttribute(NoNamespace.style, "border-collapse:collapse"));
            foreach (var row in table.Elements<TableRow>())
            {
                var tr = new XElement(Xhtml.tr);
                foreach (var cell in row.Elements<TableCell>())
                {
                    var td = new XElement(Xhtml.td, new XAttribute(NoNamespace.style, "border:1px solid #999;padding:2px 6px;vertical-align:top"));
                    if (cell.TableCellProperties?.GridSpan?.Val?.Value is > 1 and var span)
                        td.Add(new XAttribute(NoNamespace.colspan, span));
                    td.Add(Blocks(cell, part, s));
                    tr.Add(td);
                }
                html.Add(tr);
            }
            return html;
        }

        /// <summary>
        /// List numbers and bullets are not written here, whereas OpenXmlPowerTools puts each list
        /// item's number or bullet in the output.
        /// </summary>
        private static XElement Paragraph(Paragraph p, MainDocumentPart part, WmlToHtmlConverterSettings s)
        {
            var styleId = p.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            var name = Xhtml.p;
            if (styleId is not null && styleId.StartsWith("Heading", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(styleId.AsSpan(7), out var level) && level is >= 1 and <= 6)
                name = Xhtml.xhtml + ("h" + level);
            else if (string.Equals(styleId, "Title", StringComparison.OrdinalIgnoreCase))
                name = Xhtml.xhtml + "h1";

            var el = new XElement(name);
            // Only the class name is added and no CSS rule is written for it, unlike
            // OpenXmlPowerTools, so styling comes from inline styles and the caller's CSS alone.
            if (s.FabricateCssClasses)
                el.Add(new XAttribute(NoNamespace.@class, s.CssClassPrefix + (styleId ?? "Normal")));
            var align = p.ParagraphProperties?.Justification?.Val?.Value;
            if (align == JustificationValues.Center) el.Add(new XAttribute(NoNamespace.style, "text-align:center"));
            else if (align == JustificationValues.Right) el.Add(new XAttribute(NoNamespace.style, "text-align:right"));
            else if (align == JustificationValues.Both) el.Add(new XAttribute(NoNamespace.style, "text-align:justify"));

            foreach (var child in p.ChildElements)
            {
                if (child is Run r)
                    el.Add(Run(r, part, s));
                else if (child is Hyperlink h)
                {
                    var a = new XElement(Xhtml.a, h.Elements<Run>().Select(r => Run(r, part, s)));
                    var target = h.Id?.Value is { } id
                        ? part.HyperlinkRelationships.FirstOrDefault(x => x.Id == id)?.Uri.ToString()
                        : h.Anchor?.Value is { } anchor ? "#" + anchor : null;
                    if (target is not null)
                        a.Add(new XAttribute(NoNamespace.href, target));
                    el.Add(a);
                }
                else if (child is SimpleField or InsertedRun or SdtRun)
                    el.Add(child.Descendants<Run>().Select(r => Run(r, part, s)));
            }
            // An empty paragraph keeps its line height.
            if (!el.Nodes().Any())
                el.Add(new XElement(Xhtml.br));
            return el;
        }

        private static XElement Run(Run run, MainDocumentPart part, WmlToHtmlConverterSettings s)
        {
            var span = new XElement(Xhtml.span);
            // Only formatting set directly on the run is read; formatting from paragraph and
            // character styles is ignored, while OpenXmlPowerTools resolves the style chain.
            var rp = run.RunProperties;
            var css = new List<string>();
            if (IsOn(rp?.Bold)) css.Add("font-weight:bold");
            if (IsOn(rp?.Italic)) css.Add("font-style:italic");
            if (rp?.Underline?.Val?.Value is { } u && u != UnderlineValues.None) css.Add("text-decoration:underline");
            else if (IsOn(rp?.Strike)) css.Add("text-decoration:line-through");
            if (rp?.Color?.Val?.Value is { } color && color != "auto") css.Add("color:#" + color);
            if (rp?.FontSize?.Val?.Value is { } size && int.TryParse(size, out var halfPoints)) css.Add($"font-size:{halfPoints / 2.0:0.#}pt");
            if (s.FontHandler.TranslateFont(rp?.RunFonts?.Ascii?.Value) is { } family) css.Add("font-family:" + family);
            if (rp?.VerticalTextAlignment?.Val?.Value is { } va && va != VerticalPositionValues.Baseline)
                css.Add(va == VerticalPositionValues.Superscript ? "vertical-align:super;font-size:smaller" : "vertical-align:sub;font-size:smaller");
            if (css.Count > 0)
                span.Add(new XAttribute(NoNamespace.style, string.Join(';', css)));

            foreach (var child in run.ChildElements)
            {
                switch (child)
                {
                    case Text t:
                        span.Add(s.TextHandler.TransformText(t.Text));
                        break;
                    case TabChar:
                        // A bare tab character is written, which HTML shows as a single space;
                        // OpenXmlPowerTools works out tab widths from the tab stops.
                        span.Add("\t");
                        break;
                    case Break br:
                        span.Add(s.BreakHandler.TransformBreak(br));
                        break;
                    case CarriageReturn:
                        span.Add(new XElement(Xhtml.br));
                        break;
                    case SymbolChar sym when sym.Char?.Value is { } code:
                        span.Add(s.SymbolHandler.TransformSymbol(sym.Font?.Value, code));
                        break;
                    case Drawing d:
                        if (Image(d, part, s) is { } img)
                            span.Add(img);
                        break;
                }
            }
            return span;
        }

        private static bool IsOn(OnOffType? flag) => flag is not null && (flag.Val is null || flag.Val.Value);

        private static XElement? Image(Drawing drawing, MainDocumentPart part, WmlToHtmlConverterSettings s)
        {
            var blip = drawing.Descendants<A.Blip>().FirstOrDefault();
            if (blip?.Embed?.Value is not { } relId || part.GetPartById(relId) is not ImagePart imagePart)
                return null;
            var extent = drawing.Descendants<Dw.Extent>().FirstOrDefault();
            XAttribute? style = null;
            if (extent?.Cx?.Value is { } cx && extent.Cy?.Value is { } cy)
                // 12700 EMU per point.
                style = new XAttribute(NoNamespace.style, $"width:{cx / 12700.0:0.#}pt;height:{cy / 12700.0:0.#}pt");
            var docPr = drawing.Descendants<Dw.DocProperties>().FirstOrDefault();
            using var stream = imagePart.GetStream(FileMode.Open, FileAccess.Read);
            return s.ImageHandler.TransformImage(new ImageInfo
            {
                Image = stream,
                ContentType = imagePart.ContentType,
                ImgStyleAttribute = style,
                AltText = docPr?.Description?.Value ?? docPr?.Name?.Value,
            });
        }
    }
}
