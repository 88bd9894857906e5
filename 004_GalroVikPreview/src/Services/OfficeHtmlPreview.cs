/*
 * Turns .docx and .xlsx files into standalone HTML strings, and prepares HTML for display by
 * injecting a theme stylesheet and a base tag into the document head. TryConvert picks a converter
 * by normalized extension. Word documents are copied into a writable memory stream and given
 * minimal style definitions before conversion, while spreadsheet output is tagged with a meta
 * marker. ApplyTheme later looks for that marker to choose wide-sheet CSS over page-style CSS.
 * Each injection first checks for its own id string, so repeated calls on the same HTML add
 * nothing, and conversion failures come back as an empty string plus an error message.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Codeuctivity.OpenXmlPowerTools;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using GalroVik.Preview.Localization;
using XlsxToHtmlConverter;
using Converter = XlsxToHtmlConverter.Converter;
using DocDefaults = DocumentFormat.OpenXml.Wordprocessing.DocDefaults;
using ParagraphPropertiesDefault = DocumentFormat.OpenXml.Wordprocessing.ParagraphPropertiesDefault;
using RunPropertiesDefault = DocumentFormat.OpenXml.Wordprocessing.RunPropertiesDefault;
using Style = DocumentFormat.OpenXml.Wordprocessing.Style;
using StyleDefinitionsPart = DocumentFormat.OpenXml.Packaging.StyleDefinitionsPart;
using Styles = DocumentFormat.OpenXml.Wordprocessing.Styles;
using StyleValues = DocumentFormat.OpenXml.Wordprocessing.StyleValues;

namespace GalroVik.Preview.Services;

/// <summary>
/// Converts .docx and .xlsx to previewable HTML (OpenXML-PowerTools / XlsxToHtmlConverter).
/// </summary>
public static class OfficeHtmlPreview
{
    public const int MaxHtmlChars = 2_147_483_647;

    public static bool CanPreview(string extension)
    {
        var ext = NormalizeExtension(extension);
        // NormalizeExtension maps "DOCX", " docx " and ".Docx" all to ".docx", so case, padding
        // and a missing dot do not matter; blank input becomes "" and matches neither.
        return ext is ".docx" or ".xlsx";
    }

    public static string TryConvert(string absolutePath, string pageTitle, out string? error)
    {
        error = null;
        try
        {
            // For "report.DOCX" this yields ".docx". A path with no extension gives "", which
            // reaches the throwing arm and is caught below.
            var ext = NormalizeExtension(Path.GetExtension(absolutePath));
            return ext switch
            {
                ".docx" => ConvertDocx(absolutePath, pageTitle),
                ".xlsx" => ConvertXlsx(absolutePath, pageTitle),
                _ => throw new NotSupportedException(LibraryStrings.Format(LibraryStrings.Office_UnsupportedExtension, ext))
            };
        }
        catch (Exception ex)
        {
            // Every exception lands here, including the NotSupportedException above, file I/O
            // errors and package parsing errors; a successful call leaves error null.
            error = ex.Message;
            return string.Empty;
        }
    }

    public static string ApplyTheme(string html, bool dark)
    {
        // The style id doubles as a marker, so HTML that already contains it anywhere is returned
        // unchanged and styles never stack.
        if (string.IsNullOrWhiteSpace(html) || html.Contains("evtarel-office-preview-theme", StringComparison.Ordinal))
            return html;

        // Only spreadsheet output carries this marker (added in ConvertXlsx), which selects the
        // wide layout.
        var css = IsSpreadsheetPreview(html)
            ? GetSpreadsheetThemeCss(dark)
            : GetThemeCss(dark);

        return InjectIntoHead(html, $"<style id=\"evtarel-office-preview-theme\">{css}</style>");
    }

    /// <summary>Document background fills the panel via html; theme wins over Office inline styles.</summary>
    public static string BuildThemeInjectionScript(bool dark)
    {
        // JSON serialization turns the CSS into a quoted, escaped JavaScript string literal that
        // can be assigned directly to textContent.
        var css = System.Text.Json.JsonSerializer.Serialize(GetThemeCss(dark));
        // The script uses the same id check as ApplyTheme, so it adds nothing when the style was
        // already injected server-side; it falls back to documentElement when the page has no
        // head. It always uses the page-style CSS, never the spreadsheet variant.
        return $@"(function(){{if(document.getElementById('evtarel-office-preview-theme'))return;var s=document.createElement('style');s.id='evtarel-office-preview-theme';s.textContent={css};(document.head||document.documentElement).appendChild(s);}})();";
    }

    /// <summary>
    /// Dark mode keeps the document itself light: html gets a dark backdrop while body becomes a
    /// white, centered page capped at 816px. The !important flags override inline Office styles,
    /// and the media query repeats the colors so a dark OS preference cannot darken the page.
    /// </summary>
    public static string GetThemeCss(bool dark) => dark
        ? """
          html {
            background:#0f172a !important;
            color-scheme:light !important;
          }
          body {
            background:#ffffff !important;
            color:#1f2937 !important;
            color-scheme:light !important;
            margin:24px auto !important;
            padding:28px 36px !important;
            max-width:816px;
            min-height:calc(100vh - 48px);
            box-sizing:border-box;
            box-shadow:0 8px 32px rgba(0,0,0,.45);
            border-radius:4px;
          }
          @media (prefers-color-scheme: dark) {
            html { background:#0f172a !important; color-scheme:light !important; }
            body {
              background:#ffffff !important;
              color:#1f2937 !important;
              color-scheme:light !important;
            }
          }
          """
        : """
          html, body {
            background:#ffffff !important;
            color:#1f2937 !important;
            color-scheme:light !important;
          }
          """;

    /// <summary>Wide-sheet layout: the page grows to the table width.</summary>
    public static string GetSpreadsheetThemeCss(bool dark) => dark
        ? """
          html {
            background:#0f172a !important;
            color-scheme:light !important;
          }
          body {
            background:#ffffff !important;
            color:#1f2937 !important;
            color-scheme:light !important;
            margin:0 !important;
            padding:16px 20px 40px !important;
            max-width:none !important;
            width:max-content !important;
            min-width:100% !important;
            min-height:100vh !important;
            box-sizing:border-box !important;
            box-shadow:none !important;
            border-radius:0 !important;
          }
          table {
            width:max-content !important;
            max-width:none !important;
          }
          """
        : """
          html, body {
            background:#ffffff !important;
            color:#1f2937 !important;
            color-scheme:light !important;
            margin:0 !important;
            max-width:none !important;
          }
          body {
            width:max-content !important;
            min-width:100% !important;
            padding:16px 20px 40px !important;
            box-sizing:border-box !important;
          }
          table {
            width:max-content !important;
            max-width:none !important;
          }
          """;

    /// <summary>
    /// This is an ordinal substring match anywhere in the HTML, so the marker text appearing in
    /// cell content would also select the spreadsheet CSS.
    /// </summary>
    private static bool IsSpreadsheetPreview(string html) =>
        html.Contains("evtarel-spreadsheet-preview", StringComparison.Ordinal);

    /// <summary>Wraps SVG as an HTML document, applies the theme and sets a base for relative paths.</summary>
    public static string PrepareLibraryHtmlPreview(string html, string baseHref, bool dark, bool isSvg)
    {
        if (string.IsNullOrWhiteSpace(html))
            return html;

        // Wrapping happens before theming so that bare SVG has a head for the style to land in.
        if (isSvg)
            html = WrapSvgAsHtmlDocument(html);

        // The theme is added first, then the base tag; each step checks its own marker, so running this
        // twice on its output changes nothing.
        html = ApplyTheme(html, dark);

        // Without a base href, relative paths resolve against wherever the HTML is loaded from.
        if (!string.IsNullOrWhiteSpace(baseHref))
            html = InjectBaseHref(html, baseHref);

        return TruncateIfNeeded(html);
    }

    public static string InjectBaseHref(string html, string baseHref)
    {
        if (string.IsNullOrWhiteSpace(html) || string.IsNullOrWhiteSpace(baseHref))
            return html;
        if (html.Contains("evtarel-preview-base", StringComparison.Ordinal))
            return html;

        // Trimmed, then HTML-encoded, so quotes and ampersands cannot end the attribute early.
        var href = System.Net.WebUtility.HtmlEncode(baseHref.Trim());
        var baseTag = $"<base id=\"evtarel-preview-base\" href=\"{href}\"/>";
        // The base goes first in the head so it precedes relative links and any existing base.
        var headOpen = html.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
        // A match is accepted only if "<head" is followed by '>' or whitespace. For
        // "<header><head>", index 0 is rejected because 'e' follows, and the search resumes at 5
        // and finds "<head>". A "<head" at the very end of the string exits the loop with that
        // index.
        while (headOpen >= 0 && headOpen + 5 < html.Length && html[headOpen + 5] != '>' && !char.IsWhiteSpace(html[headOpen + 5]))
            headOpen = html.IndexOf("<head", headOpen + 5, StringComparison.OrdinalIgnoreCase);
        if (headOpen >= 0)
        {
            // The +1 places the base right after the '>' of the opening head tag; if no '>'
            // follows, this is 0 and the fallback below is used.
            var headTagEnd = html.IndexOf('>', headOpen) + 1;
            if (headTagEnd > 0)
                return html.Insert(headTagEnd, baseTag);
        }
        return InjectIntoHead(html, baseTag);
    }

    public static string WrapSvgAsHtmlDocument(string svgOrHtml)
    {
        if (string.IsNullOrWhiteSpace(svgOrHtml))
            return svgOrHtml;
        // Any "<html" substring, in any case, counts as an existing document and is returned
        // unchanged.
        if (svgOrHtml.Contains("<html", StringComparison.OrdinalIgnoreCase))
            return svgOrHtml;

        return $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"/></head><body>{svgOrHtml}</body></html>";
    }

    private static string InjectIntoHead(string html, string markup)
    {
        // Markup goes before the first closing head tag, so it follows existing head styles and
        // wins over equally specific earlier rules.
        var headEnd = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        if (headEnd >= 0)
            return html.Insert(headEnd, markup);

        // With no closing head tag, a new head is inserted right after the opening html tag's '>';
        // with neither tag, the markup is prepended.
        var htmlOpen = html.IndexOf("<html", StringComparison.OrdinalIgnoreCase);
        if (htmlOpen >= 0)
        {
            var bodyStart = html.IndexOf('>', htmlOpen) + 1;
            if (bodyStart > 0)
                return html.Insert(bodyStart, "<head>" + markup + "</head>");
        }

        return $"<head>{markup}</head>{html}";
    }

    private static string ConvertDocx(string path, string pageTitle)
    {
        // The bytes are copied into an expandable MemoryStream because the package is opened for
        // editing and may gain a styles part; the file on disk is never written.
        var bytes = File.ReadAllBytes(path);
        using var ms = new MemoryStream();
        ms.Write(bytes, 0, bytes.Length);
        using var wDoc = WordprocessingDocument.Open(ms, true);
        // This must run before ConvertToHtml, which reads the styles part.
        EnsureDocxPartsForHtml(wDoc);
        // The title falls back to the file name, and images are embedded as data URIs.
        var convSettings = new OpenXMLWordprocessingMLToHtmlConverter.WmlToHtmlConverterSettings(
            string.IsNullOrWhiteSpace(pageTitle) ? Path.GetFileName(path) : pageTitle,
            new DataUriImageHandler(),
            new OpenXMLWordprocessingMLToHtmlConverter.TextDummyHandler(),
            new OpenXMLWordprocessingMLToHtmlConverter.SymbolHandler(),
            new OpenXMLWordprocessingMLToHtmlConverter.BreakHandler(),
            new OpenXMLWordprocessingMLToHtmlConverter.FontHandler(),
            true,
            "span { white-space: pre-wrap; }",
            "body { margin: 1cm auto; max-width: 20cm; padding: 0; }",
            "pt-");

        var xhtml = OpenXMLWordprocessingMLToHtmlConverter.WmlToHtmlConverter.ConvertToHtml(wDoc, convSettings);
        // Wrapping the converter's element in an XDocument with an html doctype makes the output
        // start with a doctype declaration.
        var html = new System.Xml.Linq.XDocument(new XDocumentType("html", null, null, null), xhtml);
        return TruncateIfNeeded(html.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
    }

    /// <summary>WmlToHtmlConverter calls GetStyle(StylesPart.Styles) without null-checking Styles.</summary>
    private static void EnsureDocxPartsForHtml(WordprocessingDocument wDoc)
    {
        // A package without a main part throws, which TryConvert turns into an error message.
        var mainPart = wDoc.MainDocumentPart
            ?? throw new InvalidOperationException(LibraryStrings.Office_NoMainPart);

        var styleDefs = mainPart.StyleDefinitionsPart;
        if (styleDefs == null)
            styleDefs = mainPart.AddNewPart<StyleDefinitionsPart>();

        // Styles that exist but have no child elements are replaced too, with empty doc defaults
        // and a single default paragraph style "Normal".
        if (styleDefs.Styles == null || !styleDefs.Styles.Elements().Any())
        {
            styleDefs.Styles = new Styles(
                new DocDefaults(
                    new RunPropertiesDefault(),
                    new ParagraphPropertiesDefault()),
                new Style
                {
                    Type = StyleValues.Paragraph,
                    StyleId = "Normal",
                    Default = true,
                    StyleName = new StyleName { Val = "Normal" }
                });
            // Save writes the new DOM into the part, so the converter sees it when reading the
            // part.
            styleDefs.Styles.Save();
        }
    }

    private static string ConvertXlsx(string path, string pageTitle)
    {
        using var input = File.OpenRead(path);
        using var output = new MemoryStream();
        // UseHtmlFragment false yields a full document with a head, which the marker injection
        // below relies on.
        var config = new ConverterConfiguration
        {
            HtmlTitle = string.IsNullOrWhiteSpace(pageTitle) ? Path.GetFileName(path) : pageTitle,
            ConvertPictures = true,
            ConvertShapes = true,
            UseHtmlFragment = false,
            UseHtmlProportionalWidths = false
        };

        Converter.Convert(input, output, config, null);
        // Rewinds the stream the converter just wrote; the reader honors a byte order mark and
        // otherwise decodes as UTF-8.
        output.Position = 0;
        using var reader = new StreamReader(output, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var raw = reader.ReadToEnd();
        // The marker is added only when absent, and it is what makes ApplyTheme choose the
        // wide-sheet CSS.
        if (!raw.Contains("evtarel-spreadsheet-preview", StringComparison.Ordinal))
            raw = InjectIntoHead(raw, "<meta name=\"evtarel-spreadsheet-preview\" content=\"1\"/>");
        return TruncateIfNeeded(raw);
    }

    private static string TruncateIfNeeded(string html) => html;

    private static string NormalizeExtension(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
            return string.Empty;
        var e = extension.Trim().ToLowerInvariant();
        // "XLSX" becomes ".xlsx", and ".Xlsx" becomes ".xlsx".
        return e.StartsWith('.') ? e : "." + e;
    }

    /// <summary>
    /// Embeds each image as a base64 data URI, so the HTML needs no external image files.
    /// </summary>
    private sealed class DataUriImageHandler : OpenXMLWordprocessingMLToHtmlConverter.IImageHandler
    {
        public XElement? TransformImage(OpenXMLWordprocessingMLToHtmlConverter.ImageInfo imageInfo)
        {
            try
            {
                var stream = imageInfo.Image;
                // With a null or empty image stream, this handler produces no img element.
                if (stream == null)
                    return null;

                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                if (ms.Length == 0)
                    return null;

                // Missing content types default to image/png.
                var contentType = string.IsNullOrWhiteSpace(imageInfo.ContentType)
                    ? "image/png"
                    : imageInfo.ContentType;
                // Base64 makes the embedded data about a third larger than the image bytes.
                var dataUri = $"data:{contentType};base64,{Convert.ToBase64String(ms.ToArray())}";

                var el = new XElement(
                    Xhtml.img,
                    new XAttribute(NoNamespace.src, dataUri),
                    imageInfo.ImgStyleAttribute);

                // The alt attribute is added only when alt text exists.
                if (!string.IsNullOrEmpty(imageInfo.AltText))
                    el.Add(new XAttribute(NoNamespace.alt, imageInfo.AltText));

                return el;
            }
            catch
            {
                // Any failure while reading one image yields null instead of propagating out of
                // the handler.
                return null;
            }
        }
    }
}
