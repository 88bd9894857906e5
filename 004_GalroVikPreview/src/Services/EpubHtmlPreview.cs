/*
 * Turns an EPUB archive into either one self-contained HTML reader page or a capped plain-text
 * dump. Both public entry points open the zip, then TryOpenPackage follows META-INF/container.xml
 * to the OPF package, builds a manifest keyed by id, gathers table-of-contents labels from the nav
 * document and NCX, and walks the spine into an ordered list of HTML chapters. The HTML path
 * cleans each chapter and embeds all of them in a page whose inline script swaps chapters on
 * sidebar clicks. The text path strips tags chapter by chapter until the character cap is reached.
 * Every zip lookup goes through the same normalize and combine helpers, so hrefs match entry
 * names.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace GalroVik.Preview.Services;

/// <summary>
/// Pure-C# EPUB (2/3) reader for the preview viewer — inline images, book scripts and styles stripped.
/// </summary>
public static class EpubHtmlPreview
{
    /// <summary>
    /// Images whose declared or actual size exceeds 8 MiB (8,388,608 bytes) are not inlined and
    /// keep their original src.
    /// </summary>
    private const int MaxImageBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Plain-text cap of 262,144 characters; it is checked before each chapter and enforced again
    /// by a final slice.
    /// </summary>
    private const int MaxPlainExtractChars = 256 * 1024;

    /// <summary>
    /// The extension may come with or without its dot and in any case, so "EPUB", ".epub" and "
    /// epub " all return true.
    /// </summary>
    public static bool CanPreview(string extension) =>
        string.Equals(NormalizeExtension(extension), ".epub", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the reader page on success; on any failure it returns an empty string (not null) and
    /// sets error to a localized message or the exception message. pageTitle is used only when the
    /// package has no usable title, and "EPUB" is used when both are blank.
    /// </summary>
    public static string? TryConvert(string absolutePath, string pageTitle, out string? error)
    {
        error = null;

        try
        {
            if (!File.Exists(absolutePath))
            {
                error = GalroVik.Preview.Localization.LibraryStrings.Preview_FileNotFound;
                return string.Empty;
            }

            // The Select below is materialized with ToList inside this using block, so every
            // chapter is read while the archive is still open.
            using var zip = ZipFile.OpenRead(absolutePath);

            if (!TryOpenPackage(zip, out var package, out error))
                return string.Empty;

            // A package with a spine but no HTML itemrefs still fails here, since there is nothing
            // to show.
            if (package.Chapters.Count == 0)
            {
                error = GalroVik.Preview.Localization.LibraryStrings.Epub_NoChapters;
                return string.Empty;
            }

            var title = string.IsNullOrWhiteSpace(package.Title)
                ? (string.IsNullOrWhiteSpace(pageTitle) ? "EPUB" : pageTitle)
                : package.Title;

            // One cleaned fragment per chapter, in spine order; position i pairs with chapters[i]
            // in WrapReader.
            var embedded = package.Chapters
                .Select(ch => PrepareChapterHtml(zip, ch))
                .ToList();

            return TruncateIfNeeded(WrapReader(title, package.Chapters, embedded));
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return string.Empty;
        }
    }

    /// <summary>
    /// Unlike TryConvert, failure returns null. A book with zero chapters is not an error here: it
    /// yields the title alone, or null when the title is blank as well.
    /// </summary>
    public static string? TryExtractPlainText(string absolutePath, out string? error)
    {
        error = null;

        try
        {
            if (!File.Exists(absolutePath))
            {
                error = GalroVik.Preview.Localization.LibraryStrings.Preview_FileNotFound;
                return null;
            }

            using var zip = ZipFile.OpenRead(absolutePath);

            if (!TryOpenPackage(zip, out var package, out error))
                return null;

            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(package.Title))
            {
                sb.AppendLine(package.Title);
                sb.AppendLine();
            }

            foreach (var chapter in package.Chapters)
            {
                // The cap is tested before each chapter, so the last appended chapter can push the
                // buffer past it; the slice at the end trims the excess.
                if (sb.Length >= MaxPlainExtractChars)
                    break;

                var xhtml = ReadEntryText(zip, chapter.Href);
                if (string.IsNullOrEmpty(xhtml))
                    continue;

                var chapterText = StripToPlainText(xhtml);
                if (string.IsNullOrWhiteSpace(chapterText))
                    continue;

                // Prefixes the chapter with its nav label, or "Chapter N" when there is none,
                // unless the text already starts with that label. Example: label "Prologue" and
                // text "Prologue\nIt was..." adds nothing.
                if (!string.IsNullOrWhiteSpace(chapter.IndexLabel) &&
                    !chapterText.StartsWith(chapter.IndexLabel!, StringComparison.OrdinalIgnoreCase))
                    sb.AppendLine(chapter.IndexLabel);

                sb.AppendLine(chapterText);
                sb.AppendLine();
            }

            // Only spaces before line breaks are removed and CRLF becomes LF, so the blank lines
            // between chapters survive.
            var result = CollapseWhitespace(sb.ToString());
            if (string.IsNullOrWhiteSpace(result))
                return null;

            return result.Length <= MaxPlainExtractChars
                ? result
                : result[..MaxPlainExtractChars];
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Returns false with error set when the container, the rootfile path, the OPF entry or the
    /// spine is missing. package is always assigned; on false it holds at most a title.
    /// </summary>
    private static bool TryOpenPackage(
        ZipArchive zip,
        out EpubPackage package,
        out string? error)
    {
        package = new EpubPackage();
        error = null;

        var container = FindEntry(zip, "META-INF/container.xml");
        if (container is null)
        {
            error = GalroVik.Preview.Localization.LibraryStrings.Epub_MissingContainer;
            return false;
        }

        var containerDoc = LoadXml(container);
        // Matching by local name accepts both namespaced and plain container files; only the first
        // rootfile is used.
        var rootfile = containerDoc.Descendants().FirstOrDefault(e =>
            e.Name.LocalName.Equals("rootfile", StringComparison.OrdinalIgnoreCase));

        // Attr compares names case-insensitively; the second lookup covers an unhyphenated
        // spelling.
        var opfPath = Attr(rootfile, "full-path") ?? Attr(rootfile, "fullPath");
        if (string.IsNullOrWhiteSpace(opfPath))
        {
            error = GalroVik.Preview.Localization.LibraryStrings.Epub_NoRootfile;
            return false;
        }

        opfPath = NormalizeZipPath(opfPath);
        var opfEntry = FindEntry(zip, opfPath);
        if (opfEntry is null)
        {
            error = GalroVik.Preview.Localization.LibraryStrings.Epub_OpfNotFound;
            return false;
        }

        var opfDoc = LoadXml(opfEntry);
        // Manifest hrefs are relative to the OPF's folder. Example: an OPF at "OEBPS/content.opf"
        // gives "OEBPS", so href "text/ch1.xhtml" resolves to "OEBPS/text/ch1.xhtml".
        var pkg = GetDirectoryName(opfPath);

        package.Title = ReadDcTitle(opfDoc) ?? "";

        // Ids are compared ordinally and case-sensitively; a duplicate id overwrites the earlier
        // item, so the last one wins.
        var manifest = new Dictionary<string, ManifestItem>(StringComparer.Ordinal);
        foreach (var item in opfDoc.Descendants().Where(e =>
            e.Name.LocalName.Equals("item", StringComparison.OrdinalIgnoreCase)))
        {
            var id = Attr(item, "id");
            var href = Attr(item, "href");
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(href))
                continue;

            var mediaType = Attr(item, "media-type") ?? Attr(item, "mediaType") ?? "";
            var properties = Attr(item, "properties") ?? "";
            var resolved = CombineZipPath(pkg, href);
            manifest[id] = new ManifestItem(id, resolved, mediaType, properties);
        }

        // Labels are keyed by resolved entry path without fragment, the same form as the manifest
        // Href used for chapters below.
        var navLabels = TryReadNavLabels(zip, manifest, pkg);

        var spine = opfDoc.Descendants().FirstOrDefault(e =>
            e.Name.LocalName.Equals("spine", StringComparison.OrdinalIgnoreCase));

        if (spine is null)
        {
            error = GalroVik.Preview.Localization.LibraryStrings.Epub_NoSpine;
            return false;
        }

        // index counts only accepted chapters, so skipped itemrefs (unknown idref or non-HTML
        // media) leave no gap in "Chapter N" numbering.
        var index = 0;
        // Only direct itemref children of the spine are read, and the linear attribute is not
        // consulted.
        foreach (var itemRef in spine.Elements().Where(e =>
                     e.Name.LocalName.Equals("itemref", StringComparison.OrdinalIgnoreCase)))
        {
            var idref = Attr(itemRef, "idref");
            if (string.IsNullOrWhiteSpace(idref) || !manifest.TryGetValue(idref, out var item))
                continue;

            if (!IsHtmlMedia(item.MediaType, item.Href))
                continue;

            // The labels dictionary ignores case, so "Text/Ch1.xhtml" and "text/ch1.xhtml" find
            // the same label.
            var label = navLabels.TryGetValue(item.Href, out var lbl) ? lbl : null;
            package.Chapters.Add(new EpubChapter(index, item.Href, label));
            index++;
        }

        return true;
    }

    private static string? ReadDcTitle(XDocument opf)
    {
        // Takes the first element named "title" whose namespace contains "dublin" or whose parent
        // is "metadata"; the trimmed text is returned, and blank text becomes null.
        var title = opf.Descendants().FirstOrDefault(e =>
            e.Name.LocalName.Equals("title", StringComparison.OrdinalIgnoreCase) &&
            (e.Name.NamespaceName.Contains("dublin", StringComparison.OrdinalIgnoreCase) ||
             e.Parent?.Name.LocalName.Equals("metadata", StringComparison.OrdinalIgnoreCase) == true));

        var text = title?.Value?.Trim();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    private static Dictionary<string, string?> TryReadNavLabels(
        ZipArchive zip,
        IReadOnlyDictionary<string, ManifestItem> manifest,
        string opfDir)
    {
        // The collectors add a path only if it is absent, so the first label found wins.
        // Nav-document labels therefore beat NCX labels, and the first TOC link into a file beats
        // later fragment links into that same file.
        var labels = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        // The nav document is found by a "nav" token in properties; failing that, any HTML item
        // whose file name contains "nav" is used.
        var nav = manifest.Values.FirstOrDefault(m =>
            m.Properties.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Any(p => p.Equals("nav", StringComparison.OrdinalIgnoreCase)));

        nav ??= manifest.Values.FirstOrDefault(m =>
            IsHtmlMedia(m.MediaType, m.Href) &&
            Path.GetFileName(m.Href).Contains("nav", StringComparison.OrdinalIgnoreCase));

        if (nav is not null)
            CollectLabelsFromNavXhtml(zip, nav.Href, labels);

        var ncx = manifest.Values.FirstOrDefault(m =>
            m.MediaType.Contains("ncx", StringComparison.OrdinalIgnoreCase) ||
            m.Href.EndsWith(".ncx", StringComparison.OrdinalIgnoreCase));

        if (ncx is not null)
            CollectLabelsFromNcx(zip, ncx.Href, labels);

        // toc.ncx beside the OPF is tried only when neither source produced a label; if that entry
        // is missing, the collector simply returns.
        if (labels.Count == 0)
        {
            var ncxGuess = CombineZipPath(opfDir, "toc.ncx");
            CollectLabelsFromNcx(zip, ncxGuess, labels);
        }

        return labels;
    }

    private static void CollectLabelsFromNavXhtml(
        ZipArchive zip,
        string navHref,
        Dictionary<string, string?> labels)
    {
        try
        {
            var xhtml = ReadEntryText(zip, navHref);
            if (string.IsNullOrEmpty(xhtml))
                return;

            // The nav document is parsed as strict XML; if it is not well-formed, the exception is
            // swallowed below and it contributes no labels.
            var doc = XDocument.Parse(xhtml, LoadOptions.None);
            var baseDir = GetDirectoryName(navHref);

            foreach (var anchor in doc.Descendants().Where(e =>
                         e.Name.LocalName.Equals("a", StringComparison.OrdinalIgnoreCase)))
            {
                var fragmentHref = Attr(anchor, "href");
                if (string.IsNullOrWhiteSpace(fragmentHref))
                    continue;

                // Value concatenates the text of nested elements; CollapseWhitespace only trims
                // ends and spaces before line breaks.
                var label = CollapseWhitespace(anchor.Value);
                if (string.IsNullOrWhiteSpace(label))
                    continue;

                // Example: "ch1.xhtml#sec2" inside "OEBPS/nav.xhtml" becomes "OEBPS/ch1.xhtml", so
                // every anchor into a file maps to that file.
                var target = StripFragment(CombineZipPath(baseDir, fragmentHref));
                if (!labels.ContainsKey(target))
                    labels[target] = label;
            }
        }
        catch
        {
            // ignore TOC parse failures
        }
    }

    private static void CollectLabelsFromNcx(
        ZipArchive zip,
        string ncxHref,
        Dictionary<string, string?> labels)
    {
        try
        {
            var entry = FindEntry(zip, ncxHref);
            if (entry is null)
                return;

            var doc = LoadXml(entry);
            var baseDir = GetDirectoryName(ncxHref);

            foreach (var navPoint in doc.Descendants().Where(e =>
                         e.Name.LocalName.Equals("navPoint", StringComparison.OrdinalIgnoreCase)))
            {
                // Takes the first text and content descendants in document order; nested navPoints
                // are also visited separately by the outer loop.
                var text = navPoint.Descendants().FirstOrDefault(e =>
                    e.Name.LocalName.Equals("text", StringComparison.OrdinalIgnoreCase))?.Value?.Trim();

                var content = navPoint.Descendants().FirstOrDefault(e =>
                    e.Name.LocalName.Equals("content", StringComparison.OrdinalIgnoreCase));
                var src = content?.Attributes().FirstOrDefault(a =>
                    a.Name.LocalName.Equals("src", StringComparison.OrdinalIgnoreCase))?.Value;

                if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(src))
                    continue;

                var target = StripFragment(CombineZipPath(baseDir, src));
                if (!labels.ContainsKey(target))
                    labels[target] = text;
            }
        }
        catch
        {
            // ignore NCX parse failures
        }
    }

    /// <summary>
    /// The order of steps matters. Scripts and styles are removed before the body is extracted, so
    /// their contents reach neither the XML parse nor the regex fallback. Images are inlined next,
    /// and attribute stripping runs last over the final markup, data URIs included. A missing or
    /// blank entry yields a localized placeholder paragraph instead of failing the whole book.
    /// </summary>
    private static string PrepareChapterHtml(ZipArchive zip, EpubChapter chapter)
    {
        var xhtml = ReadEntryText(zip, chapter.Href) ?? "";
        if (string.IsNullOrWhiteSpace(xhtml))
            return "<p><em>" +
                   WebUtility.HtmlEncode(GalroVik.Preview.Localization.LibraryStrings.Epub_ChapterUnreadable) +
                   "</em></p>";

        xhtml = ScriptStyleTags.Replace(xhtml, " ");

        var bodyHtml = ExtractBodyInnerHtml(xhtml);
        var chapterDir = GetDirectoryName(chapter.Href);
        bodyHtml = InlineImages(zip, chapterDir, bodyHtml);
        bodyHtml = StripActiveAttributes(bodyHtml);

        return bodyHtml;
    }

    /// <summary>
    /// Tries a strict XML parse first and returns the serialized child nodes of body. If parsing
    /// fails or the body is empty, a regex captures everything between body tags. Without a body
    /// tag at all, it removes the XML declaration, doctype, html tags and head block and returns
    /// the rest.
    /// </summary>
    private static string ExtractBodyInnerHtml(string xhtml)
    {
        try
        {
            var doc = XDocument.Parse(xhtml, LoadOptions.PreserveWhitespace);
            var body = doc.Descendants().FirstOrDefault(e =>
                e.Name.LocalName.Equals("body", StringComparison.OrdinalIgnoreCase));

            if (body is not null)
            {
                var sb = new StringBuilder();
                // Each node's ToString writes it as markup, so elements and escaped text are kept
                // as XML.
                foreach (var node in body.Nodes())
                    sb.Append(node);

                var inner = sb.ToString();
                if (!string.IsNullOrWhiteSpace(inner))
                    return inner;
            }
        }
        catch
        {
            // fall back to regex
        }

        // The greedy capture runs from the first opening body tag to the last closing one.
        var match = Regex.Match(
            xhtml,
            "<body\\b[^>]*>([\\s\\S]*)</body>",
            RegexOptions.IgnoreCase);

        if (match.Success)
            return match.Groups[1].Value;

        var withoutHead = Regex.Replace(
            Regex.Replace(
                Regex.Replace(
                    Regex.Replace(xhtml, "<\\?xml[\\s\\S]*?\\?>", "", RegexOptions.IgnoreCase),
                    "<!DOCTYPE[\\s\\S]*?>", "", RegexOptions.IgnoreCase),
                "</?html\\b[^>]*>", "", RegexOptions.IgnoreCase),
            "<head\\b[^>]*>[\\s\\S]*?</head>", "", RegexOptions.IgnoreCase);

        return withoutHead;
    }

    /// <summary>
    /// Rewrites only img tags whose src is quoted. data:, http: and https: sources, and images that
    /// cannot be found or typed, are returned unchanged. Groups 1 and 4 keep the attributes before
    /// and after src.
    /// </summary>
    private static string InlineImages(ZipArchive zip, string chapterDir, string html)
    {
        return ImgSrc.Replace(html, match =>
        {
            var before = match.Groups[1].Value;
            var quote = match.Groups[2].Value;
            var rawSrc = match.Groups[3].Value.Trim();
            var after = match.Groups[4].Value;

            if (rawSrc.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
                rawSrc.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                rawSrc.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return match.Value;
            }

            // A relative src resolves against the chapter's folder. Example: "../images/a.png"
            // from "OEBPS/text" becomes "OEBPS/images/a.png".
            var entryPath = StripFragment(CombineZipPath(chapterDir, rawSrc));
            var dataUri = TryImageDataUri(zip, entryPath);
            if (dataUri is null)
                return match.Value;

            return "<img" + before + "src=" + quote + dataUri + quote + after + ">";
        });
    }

    /// <summary>
    /// The declared uncompressed length is checked before reading, then the actual byte count is
    /// checked again; an empty entry returns null. Any read error also returns null, so the image
    /// keeps its src.
    /// </summary>
    private static string? TryImageDataUri(ZipArchive zip, string entryPath)
    {
        var entry = FindEntry(zip, entryPath);
        if (entry is null || entry.Length > MaxImageBytes)
            return null;

        try
        {
            using var stream = entry.Open();
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            var bytes = ms.ToArray();
            if (bytes.Length == 0 || bytes.Length > MaxImageBytes)
                return null;

            // The file extension decides first; signature sniffing is used only for names with an
            // unknown extension.
            var mime = ImageMime(Path.GetExtension(entry.FullName))
                       ?? SniffImageMime(bytes);

            if (mime is null)
                return null;

            return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a sidebar with one button per chapter and renders chapter 0 straight into main. The
    /// remaining markup travels as a JSON string array, base64-encoded over UTF-8; the base64
    /// alphabet contains no quotes or angle brackets, so the payload cannot break out of the inline
    /// script. A click replaces main's innerHTML with chapters[data-i], moves the active class and
    /// scrolls to the top.
    /// </summary>
    private static string WrapReader(
        string title,
        IReadOnlyList<EpubChapter> chapters,
        IReadOnlyList<string> embeddedHtml)
    {
        var safeTitle = WebUtility.HtmlEncode(title);
        var tocButtons = new StringBuilder();

        // The button count is the shorter of the two lists; TryConvert passes lists of equal
        // length.
        for (var i = 0; i < chapters.Count && i < embeddedHtml.Count; i++)
        {
            // Buttons show DisplayLabel, the localized fallback, rather than the English
            // IndexLabel used for plain text.
            var label = WebUtility.HtmlEncode(chapters[i].DisplayLabel);
            var active = i == 0 ? " class=\"active\"" : "";
            tocButtons.Append(CultureInfo.InvariantCulture,
                $"<button type=\"button\" data-i=\"{i}\"{active}>{label}</button>");
        }

        // The script decodes with atob into bytes and then TextDecoder utf-8, because atob alone
        // yields one character per byte and would garble non-ASCII text.
        var chaptersJson = JsonSerializer.Serialize(embeddedHtml.ToArray());
        var chaptersBase64 = Convert.ToBase64String(
            Encoding.UTF8.GetBytes(chaptersJson));

        var tocMarkup = tocButtons.Length > 0
            ? tocButtons.ToString()
            : "";

        // The first chapter's markup is inserted as is; the placeholder appears only when no
        // chapter markup exists.
        var firstChapterContent = embeddedHtml.Count > 0
            ? embeddedHtml[0]
            : "<p><em>" + WebUtility.HtmlEncode(
                GalroVik.Preview.Localization.LibraryStrings.Epub_NoChapterContent) + "</em></p>";

        return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"/><title>" + safeTitle + "</title><style>\r\n" +
               "html,body{margin:0;padding:0;height:100%;}\r\n" +
               "body{display:flex;font-family:\"Georgia\",\"Times New Roman\",Times,serif;color:#1f2937;background:#f8fafc;}\r\n" +
               ".toc{width:240px;min-width:180px;max-width:280px;background:#0f172a;color:#e2e8f0;overflow:auto;padding:16px 12px;box-sizing:border-box;}\r\n" +
               ".toc h1{font-family:\"Segoe UI\",system-ui,sans-serif;font-size:14px;font-weight:600;margin:0 0 12px 0;line-height:1.35;color:#f8fafc;}\r\n" +
               ".toc button{display:block;width:100%;text-align:left;border:0;background:transparent;color:#cbd5e1;padding:8px 10px;margin:0 0 2px;border-radius:6px;cursor:pointer;font:inherit;font-size:12.5px;line-height:1.35;}\r\n" +
               ".toc button:hover{background:#1e293b;color:#fff;}\r\n" +
               ".toc button.active{background:#2563eb;color:#fff;}\r\n" +
               ".toc .more{font-family:\"Segoe UI\",system-ui,sans-serif;font-size:11px;color:#94a3b8;margin:12px 4px 0;}\r\n" +
               "main{flex:1;overflow:auto;padding:28px 36px;box-sizing:border-box;background:#ffffff;max-width:816px;margin:24px auto;min-height:calc(100vh - 48px);box-shadow:0 8px 32px rgba(15,23,42,.12);border-radius:4px;}\r\n" +
               "main img{max-width:100%;height:auto;}\r\n" +
               "main p{margin:0 0 0.75em 0;line-height:1.5;}\r\n" +
               "main h1,main h2,main h3{margin:1em 0 0.5em;}\r\n" +
               "@media (max-width:720px){body{flex-direction:column;}.toc{width:100%;max-width:none;max-height:180px;}}\r\n" +
               "</style></head><body id=\"evtarel-epub-preview\">" +
               "\r\n<aside class=\"toc\"><h1>" + safeTitle + "</h1><nav id=\"epub-nav\">" + tocMarkup +
               "</nav>" +
               "</aside><main id=\"epub-chapter\">" + firstChapterContent +
               "</main><script>(function(){" +
               "var b64=\"" + chaptersBase64 + "\";" +
               "var bin=atob(b64);var bytes=new Uint8Array(bin.length);for(var i=0;i<bin.length;i++)bytes[i]=bin.charCodeAt(i);" +
               "var chapters=JSON.parse(new TextDecoder(\"utf-8\").decode(bytes));" +
               "var nav=document.getElementById(\"epub-nav\");var main=document.getElementById(\"epub-chapter\");" +
               "if(!nav||!main)return;" +
               "nav.addEventListener(\"click\",function(e){" +
               "var btn=e.target.closest(\"button[data-i]\");if(!btn)return;" +
               "var i=parseInt(btn.getAttribute(\"data-i\"),10);" +
               "if(isNaN(i)||i<0||i>=chapters.length)return;" +
               "main.innerHTML=chapters[i];" +
               "nav.querySelectorAll(\"button\").forEach(function(b){b.classList.toggle(\"active\",b===btn);});" +
               "main.scrollTop=0;" +
               "});})();</script></body></html>";
    }

    /// <summary>
    /// Within each tag, drops any attribute whose name starts with "on", and any whose value begins
    /// with javascript: or vbscript: after quotes are trimmed, entities decoded and whitespace and
    /// control characters removed. Example: href="java&amp;#x09;script:x" decodes to a tab, the tab
    /// is deleted, and the attribute is dropped.
    /// </summary>
    private static string StripActiveAttributes(string html) =>
        HtmlTags.Replace(html, tag => TagAttr.Replace(tag.Value, a =>
        {
            var value = Regex.Replace(
                WebUtility.HtmlDecode(a.Groups[2].Value.Trim('"', '\'')), "[\\s\\x00-\\x1f]", "");
            return a.Groups[1].Value.StartsWith("on", StringComparison.OrdinalIgnoreCase) ||
                   Regex.IsMatch(value, "^(javascript|vbscript):", RegexOptions.IgnoreCase)
                ? ""
                : a.Value;
        }));

    private static string TruncateIfNeeded(string html)
    {
        return html;
    }

    /// <summary>
    /// Script and style bodies are removed before tags so their contents do not leak into the text.
    /// Entities are decoded after tag removal, so "&amp;lt;b&amp;gt;" ends up as literal text
    /// rather than being stripped as a tag.
    /// </summary>
    private static string StripToPlainText(string htmlOrXml)
    {
        var cleaned = ScriptStyleTags.Replace(htmlOrXml ?? "", " ");
        cleaned = HtmlTags.Replace(cleaned, " ");
        cleaned = WebUtility.HtmlDecode(cleaned);
        return CollapseWhitespace(cleaned);
    }

    /// <summary>
    /// Removes spaces or tabs that directly precede a newline, converts CRLF to LF and trims the
    /// ends; runs of spaces within a line and blank lines are kept.
    /// </summary>
    private static string CollapseWhitespace(string text)
    {
        text = Regex.Replace(text ?? "", "[ \\t]+\\r?\\n", "\n");
        return text.Replace("\r\n", "\n", StringComparison.Ordinal).Trim();
    }

    /// <summary>
    /// Decodes as UTF-8 unless a byte order mark names another encoding; returns null when the
    /// entry does not exist.
    /// </summary>
    private static string? ReadEntryText(ZipArchive zip, string path)
    {
        var entry = FindEntry(zip, path);
        if (entry is null)
            return null;

        using var stream = entry.Open();
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    private static XDocument LoadXml(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        return XDocument.Load(stream, LoadOptions.PreserveWhitespace);
    }

    /// <summary>
    /// Exact lookup first; the linear scan catches entries stored with backslashes, leading slashes
    /// or different letter case.
    /// </summary>
    private static ZipArchiveEntry? FindEntry(ZipArchive zip, string name)
    {
        var normalized = NormalizeZipPath(name);
        return zip.GetEntry(normalized)
               ?? zip.Entries.FirstOrDefault(e =>
                   string.Equals(NormalizeZipPath(e.FullName), normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Null becomes empty. Example: "\\OEBPS\\a.xhtml " becomes "OEBPS/a.xhtml".
    /// </summary>
    private static string NormalizeZipPath(string path) =>
        (path ?? "").Replace('\\', '/').Trim().TrimStart('/');

    private static string GetDirectoryName(string path)
    {
        var normalized = NormalizeZipPath(path);
        var slash = normalized.LastIndexOf('/');
        // A path with no slash yields "", meaning the archive root.
        return slash > 0 ? normalized[..slash] : "";
    }

    /// <summary>
    /// An href with a leading slash is taken from the archive root and dir is ignored; that path is
    /// normalized, but its dot segments are not resolved.
    /// </summary>
    private static string CombineZipPath(string dir, string href)
    {
        var cleanHref = (href ?? "").Replace('\\', '/').Trim();
        if (cleanHref.StartsWith('/'))
            return NormalizeZipPath(cleanHref);

        var prefix = NormalizeZipPath(dir);
        var combined = string.IsNullOrEmpty(prefix)
            ? cleanHref
            : prefix + "/" + cleanHref;

        return NormalizeZipPath(ResolveDotSegments(combined));
    }

    /// <summary>
    /// A ".." above the root is dropped rather than failing, and empty segments from doubled
    /// slashes vanish. Example: "../../a.png" resolves to "a.png".
    /// </summary>
    private static string ResolveDotSegments(string path)
    {
        var parts = new List<string>();
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".")
                continue;
            if (part == "..")
            {
                if (parts.Count > 0)
                    parts.RemoveAt(parts.Count - 1);
                continue;
            }
            parts.Add(part);
        }

        return string.Join('/', parts);
    }

    /// <summary>
    /// Cuts at the first '#'; a query string is left in place.
    /// </summary>
    private static string StripFragment(string path)
    {
        var hash = path.IndexOf('#');
        return hash < 0 ? path : path[..hash];
    }

    /// <summary>
    /// Any media type containing "html" matches, which covers text/html and application/xhtml+xml.
    /// Otherwise the extension decides, so an item with an empty or wrong type but an .xhtml, .html
    /// or .htm name still counts.
    /// </summary>
    private static bool IsHtmlMedia(string mediaType, string href)
    {
        if (mediaType.Contains("html", StringComparison.OrdinalIgnoreCase) ||
            mediaType.Contains("xhtml", StringComparison.OrdinalIgnoreCase) ||
            (mediaType.Contains("xml", StringComparison.OrdinalIgnoreCase) &&
             href.EndsWith(".xhtml", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        var ext = Path.GetExtension(href);
        return ext.Equals(".xhtml", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".html", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".htm", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null element yields null; otherwise returns the first attribute with this local name in
    /// any namespace, ignoring case.
    /// </summary>
    private static string? Attr(XElement? e, string localName) =>
        e?.Attributes().FirstOrDefault(a =>
            a.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase))?.Value;

    private sealed class EpubPackage
    {
        public string Title { get; set; } = "";
        public List<EpubChapter> Chapters { get; } = new();
    }

    /// <summary>
    /// Index is the zero-based position among accepted chapters; both labels show Index + 1.
    /// </summary>
    private sealed record EpubChapter(int Index, string Href, string? NavLabel)
    {
        /// <summary>
        /// Used in plain text. The fallback is fixed English "Chapter N", whereas DisplayLabel uses
        /// the localized format string.
        /// </summary>
        public string? IndexLabel => NavLabel ?? $"Chapter {Index + 1}";

        public string DisplayLabel =>
            NavLabel ?? GalroVik.Preview.Localization.LibraryStrings.Format(
                GalroVik.Preview.Localization.LibraryStrings.Epub_ChapterFallback, Index + 1);
    }

    private sealed record ManifestItem(string Id, string Href, string MediaType, string Properties);

    private static string NormalizeExtension(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
            return string.Empty;

        var normalized = extension.Trim().ToLowerInvariant();
        return normalized.StartsWith('.') ? normalized : "." + normalized;
    }

    /// <summary>
    /// The extension is looked up with its dot, ignoring case; any other extension yields null.
    /// </summary>
    internal static string? ImageMime(string ext) => ext.ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".bmp" => "image/bmp",
        ".webp" => "image/webp",
        ".svg" => "image/svg+xml",
        _ => null
    };

    /// <summary>
    /// Recognizes four raster formats by their leading signature bytes; WebP and SVG are recognized
    /// only by extension.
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
    /// The backreference makes each match end at the closing tag of the same name, as lazily as
    /// possible; an unclosed script or style tag does not match.
    /// </summary>
    private static readonly Regex ScriptStyleTags = new(
        "<(script|style)[^>]*>[\\s\\S]*?</\\1>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches any run between angle brackets; a '&gt;' inside an attribute value ends the match
    /// early.
    /// </summary>
    private static readonly Regex HtmlTags = new(
        "<[^>]+>",
        RegexOptions.Compiled);

    /// <summary>
    /// Group 1 is the name and group 2 the raw value, quotes included; attributes without a value
    /// do not match and are left alone. The leading whitespace is part of the match, so a removed
    /// attribute takes its preceding space with it.
    /// </summary>
    private static readonly Regex TagAttr = new(
        "\\s([\\w:.-]+)\\s*=\\s*(\"[^\"]*\"|'[^']*'|[^\\s\"'>]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Group 2 captures the opening quote, and \2 requires the same quote to close. The src value
    /// cannot contain any quote character, and an unquoted src does not match.
    /// </summary>
    private static readonly Regex ImgSrc = new(
        "<img\\b([^>]*?)\\bsrc\\s*=\\s*([\"'])([^\"']+)\\2([^>]*)>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
