/*
 * Takes a file that sniffs as WordPerfect, extracts its text and writes that text in one of
 * several text or document formats. Each line of the extracted text becomes a paragraph of plain
 * runs, and one writer per format turns those runs into its output: plain text, Markdown, HTML,
 * RTF, DOCX through the Open XML SDK, or ODT built by hand as a zip package. PDF is produced by
 * passing the same HTML to an injected renderer. Problems are returned as a reason string, except
 * cancellation, which is rethrown.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;
using JalmeTra.Core.Conversion.Wpd;
using JalmeTra.Core.Metadata;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Native-managed fallback for WordPerfect files. Turns the extracted text into
/// the requested format. Images, spreadsheets, presentations and EPUB are intentionally
/// not synthesized here — only text/document outputs.
/// </summary>
public static class WpdNativeConverter
{
    /// <summary>
    /// TryConvertAsync checks this first, so input that is not WordPerfect is turned away before
    /// any text is extracted.
    /// </summary>
    public static bool CanHandle(string path) => WpdParser.SniffIsWpd(path);

    /// <summary>Formats this fallback can write directly (doc/text outputs only).</summary>
    public static bool SupportsDirectOutput(OutputFormat format) => format switch
    {
        OutputFormat.Txt or OutputFormat.Html or OutputFormat.Markdown
            or OutputFormat.Docx or OutputFormat.Rtf or OutputFormat.Odt
            or OutputFormat.Pdf or OutputFormat.Auto =>
            true,
        OutputFormat.Xlsx or OutputFormat.Xls or OutputFormat.Csv or OutputFormat.Ods
            or OutputFormat.Pptx or OutputFormat.Jpg or OutputFormat.Png or OutputFormat.Gif
            or OutputFormat.Bmp or OutputFormat.Tiff or OutputFormat.Webp or OutputFormat.Epub =>
            false,
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, null)
    };

    /// <summary>
    /// Best-effort native conversion. Returns (true, null) on success, (false, null)
    /// when the file is not WordPerfect, or (false, reason) when the document has no
    /// extractable text, the target format is beyond the fallback's reach, or writing fails.
    /// </summary>
    public static async Task<(bool Ok, string? Reason)> TryConvertAsync(
        string inputPath, string outputPath, OutputFormat format,
        IHtmlToPdfRenderer pdfRenderer, CancellationToken cancellationToken = default)
    {
        // A null reason means the file simply isn't WordPerfect, which callers can tell apart from
        // a WordPerfect file that failed to convert.
        if (!CanHandle(inputPath))
            return (false, null);

        var text = WpdTextExtractor.ExtractText(inputPath, 500000);
        // Text made only of whitespace counts as unreadable, so SplitParagraphs is never handed a
        // blank string from here.
        if (string.IsNullOrWhiteSpace(text))
            return (false, "The WordPerfect file could not be read as text.");

        // Auto resolves to DOCX here, so the checks and the switch below see a concrete format.
        var effective = format == OutputFormat.Auto ? OutputFormat.Docx : format;
        // Unsupported formats are rejected before the try block, so no output directory is created
        // and nothing is written for them.
        if (!SupportsDirectOutput(effective) || effective.IsImageFormat() ||
            effective is OutputFormat.Xlsx or OutputFormat.Xls or OutputFormat.Csv
                or OutputFormat.Ods or OutputFormat.Pptx)
        {
            // The leading dot is trimmed and the rest upper-cased, so an extension of ".xlsx"
            // shows as "XLSX" in the message.
            var extension = effective.GetExtension().TrimStart('.').ToUpperInvariant();
            return (false, $"{extension} output isn't available from the WordPerfect text fallback.");
        }

        try
        {
            // An empty parent means a bare file name, which is written to the current directory
            // without creating anything.
            var parent = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
                Directory.CreateDirectory(parent);

            var paragraphs = SplitParagraphs(text);
            var title = Path.GetFileNameWithoutExtension(inputPath);
            var runs = TextRun.Plain(paragraphs);

            switch (effective)
            {
                case OutputFormat.Txt:
                    // TXT writes the extracted text as it came, not the trimmed paragraphs, as
                    // UTF-8 without a byte-order mark.
                    File.WriteAllText(outputPath, text, new UTF8Encoding(false));
                    break;
                case OutputFormat.Markdown:
                    // Each source line is separated from the next by a blank line, so every line
                    // becomes its own Markdown paragraph.
                    File.WriteAllText(outputPath,
                        string.Join(Environment.NewLine + Environment.NewLine, paragraphs),
                        new UTF8Encoding(false));
                    break;
                case OutputFormat.Html:
                    File.WriteAllText(outputPath, ToHtml(title, runs),
                        new UTF8Encoding(false));
                    break;
                case OutputFormat.Docx:
                    WriteDocx(outputPath, runs);
                    break;
                case OutputFormat.Rtf:
                    File.WriteAllText(outputPath, ToRtf(runs), Encoding.ASCII);
                    break;
                case OutputFormat.Odt:
                    WriteOdt(outputPath, title, runs);
                    break;
                case OutputFormat.Pdf:
                    // The property pattern rejects both a null renderer and one that reports it is
                    // unavailable.
                    if (pdfRenderer is not { IsAvailable: true })
                        return (false, "Could not load this WordPerfect file, and PDF fallback needs the Microsoft Edge WebView2 runtime.");

                    // The PDF is rendered from the same HTML the Html case writes, so both outputs
                    // share paragraph and style handling.
                    var html = ToHtml(title, runs);
                    if (!await pdfRenderer.RenderAsync(html, outputPath, PdfPageSetup.Default, cancellationToken))
                        return (false, "The PDF renderer could not write this WordPerfect document.");
                    break;
                case OutputFormat.Auto:
                    WriteDocx(outputPath, runs);
                    break;
                case OutputFormat.Epub:
                case OutputFormat.Xlsx:
                case OutputFormat.Xls:
                case OutputFormat.Csv:
                case OutputFormat.Ods:
                case OutputFormat.Pptx:
                case OutputFormat.Jpg:
                case OutputFormat.Png:
                case OutputFormat.Gif:
                case OutputFormat.Bmp:
                case OutputFormat.Tiff:
                case OutputFormat.Webp: // EPUB, spreadsheets/presentation, and images: not synthesized here.
                    return (false, $"{effective.GetExtension().TrimStart('.').ToUpperInvariant()} output isn't available from the WordPerfect text fallback.");
                default:
                    throw new ArgumentOutOfRangeException(nameof(format), effective, null);
            }

            // Success is judged by whether the output file exists once its writer has returned.
            return File.Exists(outputPath)
                ? (true, null)
                : (false, "Native WordPerfect fallback did not create an output file.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers see it as cancellation rather than as a failed
            // conversion with a message.
            throw;
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Turns CRLF and lone CR into LF, makes each line a paragraph with trailing whitespace
    /// trimmed, and drops blank lines at the start and end while keeping blank lines inside. For
    /// example, "\r\nA  \r\n\r\nB\r\n" becomes ["A", "", "B"].
    /// </summary>
    private static List<string> SplitParagraphs(string text)
    {
        var paragraphs = text.Replace("\r\n", "\n").Replace('\r', '\n')
                             .Split('\n')
                             .Select(p => p.TrimEnd())
                             .ToList();

        while (paragraphs.Count > 0 && string.IsNullOrWhiteSpace(paragraphs[0]))
            paragraphs.RemoveAt(0);
        while (paragraphs.Count > 0 && string.IsNullOrWhiteSpace(paragraphs[^1]))
            paragraphs.RemoveAt(paragraphs.Count - 1);

        // If every line was blank, the single trimmed text is returned so callers always get at
        // least one paragraph.
        return paragraphs.Count > 0 ? paragraphs : [text.Trim()];
    }

    internal static string ToHtml(string title, IReadOnlyList<IReadOnlyList<TextRun>> paragraphs)
    {
        var body = new StringBuilder();
        foreach (var paragraph in paragraphs)
        {
            // All() is true for a paragraph with no runs as well as one with only blank runs.
            // Either way a non-breaking space is written so the empty line keeps its height.
            if (paragraph.All(run => string.IsNullOrWhiteSpace(run.Text)))
                body.Append("<p>&nbsp;</p>");
            else
            {
                body.Append("<p>");
                foreach (var run in paragraph)
                {
                    // Tags open in the order b, i, u and close in reverse, so nesting stays well
                    // formed for any mix of flags.
                    body.Append(run.Bold ? "<b>" : "").Append(run.Italic ? "<i>" : "").Append(run.Underline ? "<u>" : "")
                        .Append(WebUtility.HtmlEncode(run.Text))
                        .Append(run.Underline ? "</u>" : "").Append(run.Italic ? "</i>" : "").Append(run.Bold ? "</b>" : "");
                }
                body.Append("</p>");
            }
        }
        return $"""
            <!DOCTYPE html>
            <html><head><meta charset="utf-8"><title>{WebUtility.HtmlEncode(title)}</title></head>
            <body>{body}</body></html>
            """;
    }

    internal static string ToRtf(IReadOnlyList<IReadOnlyList<TextRun>> paragraphs)
    {
        // The header declares Times New Roman as font 0 at \fs24, which is 12 points because RTF
        // sizes are in half-points.
        var rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Times New Roman;}}\f0\fs24");
        foreach (var paragraph in paragraphs)
        {
            // \par is written before each paragraph's runs rather than after them.
            rtf.Append(@"\par ");
            foreach (var run in paragraph)
            {
                // Each run gets its own group so its bold, italic and underline end at the closing
                // brace. The space ends the control words so the text isn't read as part of them.
                rtf.Append('{').Append(run.Bold ? @"\b" : "").Append(run.Italic ? @"\i" : "").Append(run.Underline ? @"\ul" : "").Append(' ');
                foreach (var character in run.Text)
                {
                    switch (character)
                    {
                        case '\\': rtf.Append(@"\\"); break;
                        case '{': rtf.Append(@"\{"); break;
                        case '}': rtf.Append(@"\}"); break;
                        default:
                            if (character > 127) rtf.Append($"\\u{(int)character}?");
                            else rtf.Append(character);
                            break;
                    }
                }
                rtf.Append('}');
            }
        }
        rtf.Append('}');
        return rtf.ToString();
    }

    internal static void WriteDocx(string outputPath, IReadOnlyList<IReadOnlyList<TextRun>> paragraphs)
    {
        // Any existing file is removed so the package is always built from scratch.
        if (File.Exists(outputPath))
            File.Delete(outputPath);

        using var document = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document);
        var main = document.AddMainDocumentPart();
        main.Document = new Document(new Body());
        var body = main.Document.Body!;

        foreach (var paragraph in paragraphs)
        {
            body.Append(new Paragraph(paragraph.Select(run =>
            {
                var properties = new RunProperties();
                if (run.Bold) properties.Append(new Bold());
                if (run.Italic) properties.Append(new Italic());
                if (run.Underline) properties.Append(new Underline { Val = UnderlineValues.Single });
                // Preserve keeps leading and trailing spaces in a run, which Word would otherwise
                // collapse.
                return new Run(properties, new Text(run.Text) { Space = SpaceProcessingModeValues.Preserve });
            })));
        }

        // An empty paragraph list still produces a body with one empty paragraph.
        if (!body.Elements<Paragraph>().Any())
            body.Append(new Paragraph());

        main.Document.Save();
    }

    internal static void WriteOdt(string outputPath, string title, IReadOnlyList<IReadOnlyList<TextRun>> paragraphs)
    {
        // ZipFile.Open in Create mode throws if the file already exists, so an earlier output has
        // to be removed first.
        if (File.Exists(outputPath))
            File.Delete(outputPath);

        var content = new StringBuilder();
        // The automatic styles are written before the body so the T1 to T7 names used by the spans
        // are declared.
        content.Append($"""
            <?xml version="1.0" encoding="UTF-8"?>
            <office:document-content xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0" xmlns:text="urn:oasis:names:tc:opendocument:xmlns:text:1.0" xmlns:style="urn:oasis:names:tc:opendocument:xmlns:style:1.0" xmlns:fo="urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0" office:version="1.2">
            {OdtSpanStyles}
            <office:body><office:text>
            """);
        foreach (var paragraph in paragraphs)
        {
            content.Append("<text:p>");
            foreach (var run in paragraph)
            {
                // The flags form a bit mask that matches OdtSpanStyles. For example, bold plus
                // underline gives 1 | 4 = 5, which selects style T5.
                var style = (run.Bold ? 1 : 0) | (run.Italic ? 2 : 0) | (run.Underline ? 4 : 0);
                // A run with no formatting is written without a span. HtmlEncode escapes &, < and
                // > so the text is valid XML content.
                content.Append(style == 0 ? "" : $"<text:span text:style-name=\"T{style}\">")
                    .Append(WebUtility.HtmlEncode(run.Text))
                    .Append(style == 0 ? "" : "</text:span>");
            }
            content.Append("</text:p>");
        }
        content.Append("</office:text></office:body></office:document-content>");

        const string manifest = """
            <?xml version="1.0" encoding="UTF-8"?>
            <manifest:manifest xmlns:manifest="urn:oasis:names:tc:opendocument:xmlns:manifest:1.0" manifest:version="1.2">
              <manifest:file-entry manifest:full-path="/" manifest:media-type="application/vnd.oasis.opendocument.text"/>
              <manifest:file-entry manifest:full-path="content.xml" manifest:media-type="text/xml"/>
              <manifest:file-entry manifest:full-path="meta.xml" manifest:media-type="text/xml"/>
            </manifest:manifest>
            """;

        var meta = $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <office:document-meta xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0" xmlns:dc="http://purl.org/dc/elements/1.1/" office:version="1.2">
              <office:meta><dc:title>{WebUtility.HtmlEncode(title)}</dc:title></office:meta>
            </office:document-meta>
            """;

        // The mimetype entry is written first and stored uncompressed, as ODF packaging expects,
        // so readers can identify the file from its first bytes.
        using var zip = ZipFile.Open(outputPath, ZipArchiveMode.Create);
        using (var mimetypeStream = zip.CreateEntry("mimetype", CompressionLevel.NoCompression).Open())
            mimetypeStream.Write(Encoding.ASCII.GetBytes("application/vnd.oasis.opendocument.text"));
        // The manifest lists the package root, content.xml and meta.xml.
        WriteZipEntry(zip, "META-INF/manifest.xml", manifest);
        WriteZipEntry(zip, "content.xml", content.ToString());
        WriteZipEntry(zip, "meta.xml", meta);
    }

    /// <summary>Automatic text styles T1..T7: bit 1 bold, 2 italic, 4 underline.</summary>
    private static string OdtSpanStyles =>
        "<office:automatic-styles>" + string.Concat(Enumerable.Range(1, 7).Select(i =>
            $"<style:style style:name=\"T{i}\" style:family=\"text\"><style:text-properties" +
            ((i & 1) != 0 ? " fo:font-weight=\"bold\"" : "") + ((i & 2) != 0 ? " fo:font-style=\"italic\"" : "") +
            ((i & 4) != 0 ? " style:text-underline-style=\"solid\" style:text-underline-width=\"auto\" style:text-underline-color=\"font-color\"" : "") +
            "/></style:style>")) + "</office:automatic-styles>";

    /// <summary>
    /// Writes one compressed entry as UTF-8 without a byte-order mark. The writer is disposed
    /// before the entry stream, so its buffered text is flushed into the entry.
    /// </summary>
    private static void WriteZipEntry(ZipArchive zip, string name, string text)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(text);
    }
}
