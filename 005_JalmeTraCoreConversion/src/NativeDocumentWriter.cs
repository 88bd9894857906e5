/*
 * Turns parsed paragraphs, each a list of attributed text runs, into one output file per call.
 * WriteAsync refuses formats that Supports does not list and creates the output folder. It then
 * picks a writer by format: plain text and Markdown are built here; HTML, DOCX, RTF and ODT come
 * from WpdNativeConverter; PDF renders WpdNativeConverter's HTML through the renderer the caller
 * passes. Failures come back as messages rather than exceptions, and success is judged by whether
 * the output file exists afterwards.
 */
using System.Text;

namespace JalmeTra.Core.Conversion;

/// <summary>A piece of paragraph text with the character attributes the native writers carry.</summary>
internal sealed record TextRun(string Text, bool Bold = false, bool Italic = false, bool Underline = false)
{
    /// <summary>
    /// Wraps each string as a one-run paragraph with no attributes, so plain text fits the
    /// run-based writers.
    /// </summary>
    public static List<IReadOnlyList<TextRun>> Plain(IEnumerable<string> paragraphs) =>
        paragraphs.Select(p => (IReadOnlyList<TextRun>)[new TextRun(p)]).ToList();
}

/// <summary>
/// Writes parsed paragraphs to the text and document formats, through WpdNativeConverter's
/// writers; PDF goes through the HTML-to-PDF renderer the caller passes.
/// </summary>
internal static class NativeDocumentWriter
{
    /// <summary>
    /// Epub and Auto are not in this list, so WriteAsync refuses them; SamConverter turns Auto into
    /// Docx and sends EPUB through a DOCX first.
    /// </summary>
    public static bool Supports(OutputFormat format) =>
        format is OutputFormat.Docx or OutputFormat.Pdf or OutputFormat.Rtf or OutputFormat.Odt
            or OutputFormat.Html or OutputFormat.Markdown or OutputFormat.Txt;

    /// <summary>Writes one output; returns null on success, else the reason.</summary>
    public static async Task<string?> WriteAsync(
        string outputPath, OutputFormat format, string title, IReadOnlyList<IReadOnlyList<TextRun>> paragraphs,
        IHtmlToPdfRenderer? pdfRenderer, string sourceKind, CancellationToken cancellationToken)
    {
        // The message names the format by its extension, with the dot removed and upper-cased.
        if (!Supports(format))
            return $"{format.GetExtension().TrimStart('.').ToUpperInvariant()} output isn't available for {sourceKind} files.";

        var parent = Path.GetDirectoryName(outputPath);
        // A bare file name has no directory part, so nothing is created then.
        if (!string.IsNullOrEmpty(parent))
            Directory.CreateDirectory(parent);

        switch (format)
        {
            case OutputFormat.Txt:
                // Attributes are dropped and runs joined; paragraphs are separated by one platform
                // newline, with none at the end. UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllText(outputPath,
                    string.Join(Environment.NewLine, paragraphs.Select(p => string.Concat(p.Select(r => r.Text)))),
                    new UTF8Encoding(false));
                break;
            case OutputFormat.Markdown:
                // A blank line between paragraphs makes each one a separate Markdown paragraph.
                File.WriteAllText(outputPath,
                    string.Join(Environment.NewLine + Environment.NewLine, paragraphs.Select(ToMarkdown)),
                    new UTF8Encoding(false));
                break;
            case OutputFormat.Html:
                File.WriteAllText(outputPath, WpdNativeConverter.ToHtml(title, paragraphs), new UTF8Encoding(false));
                break;
            case OutputFormat.Docx:
                WpdNativeConverter.WriteDocx(outputPath, paragraphs);
                break;
            case OutputFormat.Rtf:
                // With ASCII encoding, any non-ASCII character in ToRtf's output is written as
                // '?'.
                File.WriteAllText(outputPath, WpdNativeConverter.ToRtf(paragraphs), Encoding.ASCII);
                break;
            case OutputFormat.Odt:
                WpdNativeConverter.WriteOdt(outputPath, title, paragraphs);
                break;
            case OutputFormat.Pdf:
                // A null renderer and an unavailable one get the same message.
                if (pdfRenderer is not { IsAvailable: true })
                    return $"PDF output from {sourceKind} files needs the HTML-to-PDF renderer (Microsoft Edge WebView2 runtime), which is not available.";
                if (!await pdfRenderer.RenderAsync(WpdNativeConverter.ToHtml(title, paragraphs), outputPath, PdfPageSetup.Default, cancellationToken).ConfigureAwait(false))
                    return $"The PDF renderer could not write this {sourceKind} document.";
                break;
        }

        return File.Exists(outputPath) ? null : $"The {sourceKind} converter did not create an output file.";
    }

    /// <summary>
    /// Escapes each run, then wraps bold and italic runs in markers placed inside the run's
    /// surrounding whitespace, because Markdown emphasis does not open or close next to a space.
    /// Example: a bold italic run " hi " becomes " ***hi*** ".
    /// </summary>
    private static string ToMarkdown(IReadOnlyList<TextRun> paragraph)
    {
        var text = new StringBuilder();
        foreach (var run in paragraph)
        {
            // The backslash is escaped first, so the backslashes added for '*' and '_' are not
            // doubled again.
            var escaped = run.Text.Replace("\\", "\\\\").Replace("*", "\\*").Replace("_", "\\_");
            // Whitespace-only runs stay unmarked, which also keeps trimmed[0] below from indexing
            // an empty string.
            if (string.IsNullOrWhiteSpace(escaped) || !(run.Bold || run.Italic))
            {
                text.Append(escaped);
                continue;
            }

            var marker = run.Bold && run.Italic ? "***" : run.Bold ? "**" : "*";
            var trimmed = escaped.Trim();
            // The leading whitespace is the text before the first occurrence of trimmed's first
            // character, and the trailing part is what follows the last occurrence of its last
            // character.
            text.Append(escaped[..escaped.IndexOf(trimmed[0])]).Append(marker).Append(trimmed).Append(marker)
                .Append(escaped[(escaped.LastIndexOf(trimmed[^1]) + 1)..]);
        }

        return text.ToString();
    }
}
