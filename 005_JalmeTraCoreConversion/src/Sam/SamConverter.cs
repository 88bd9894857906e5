/*
 * Holds the option and result types and the shared loop that turns one parsed source file into
 * several outputs. ConvertParsedAsync sniffs and parses the file once, with the functions it is
 * given. It then calls NativeDocumentWriter for each request in order. A failed request is logged
 * and the rest still run, and the first error is kept. EPUB requests are written as a temporary
 * DOCX instead and handed back for LibreOffice to finish, and the caller deletes that file.
 */
using JalmeTra.Core.Conversion;
using JalmeTra.Core.Conversion.Sam;

namespace JalmeTra.Core.Native.Sam;

public sealed class SamConvertOptions
{
    public bool IncludeEmbeddedGraphics { get; init; }
    /// <summary>
    /// Used only for PDF requests; when it is null, PDF requests fail with a message.
    /// </summary>
    public IHtmlToPdfRenderer? PdfRenderer { get; init; }
}

public sealed class SamMultiConvertResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// Each format written with its output path, in request order; EPUB requests are never listed
    /// here.
    /// </summary>
    public List<(OutputFormat, string)> Written { get; init; } = [];

    /// <summary>EPUB was asked for: LibreOffice finishes it from <see cref="EpubSourceDocxPath"/>.</summary>
    public bool EpubNeedsOfficeExport { get; init; }
    public string? EpubSourceDocxPath { get; init; }

    /// <summary>A temporary DOCX the caller deletes when done.</summary>
    public string? TempDocxOwnedByCaller { get; init; }
}

/// <summary>
/// Converts an Ami Pro document: parsed once, then written to every requested format. EPUB is
/// left to LibreOffice, from a temporary DOCX written here.
/// </summary>
public static class SamConverter
{
    /// <summary>
    /// Optional sink for diagnostic lines; null turns them off. Because it is static, every
    /// conversion shares it.
    /// </summary>
    public static Action<string>? DebugLog { get; set; }

    public static bool SniffIsSam(string path) => SamParser.SniffIsSam(path);

    /// <summary>
    /// Ami Pro entry point; SamnaWordConverter reuses the same loop with its own sniff and parse
    /// functions.
    /// </summary>
    public static Task<SamMultiConvertResult> ConvertManyAsync(
        string inputPath, List<(OutputFormat Format, string OutputPath)> requests, SamConvertOptions options,
        CancellationToken cancellationToken, Action<int, int> onJobProgress) =>
        ConvertParsedAsync(inputPath, requests, options, cancellationToken, onJobProgress, "Ami Pro",
            SamParser.SniffIsSam, SamParser.Parse);

    internal static async Task<SamMultiConvertResult> ConvertParsedAsync(
        string inputPath, List<(OutputFormat Format, string OutputPath)> requests, SamConvertOptions options,
        CancellationToken cancellationToken, Action<int, int> onJobProgress, string sourceKind,
        Func<string, bool> sniff, Func<byte[], List<IReadOnlyList<TextRun>>> parse)
    {
        List<IReadOnlyList<TextRun>> paragraphs;
        try
        {
            // Only I/O and access errors become results; other exceptions from sniff or parse, and
            // cancellation, reach the caller.
            if (!sniff(inputPath))
                return new SamMultiConvertResult { Error = $"The file is not an {sourceKind} document." };
            paragraphs = parse(await File.ReadAllBytesAsync(inputPath, cancellationToken).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new SamMultiConvertResult { Error = ex.Message };
        }

        DebugLog?.Invoke($"SamConverter: {Path.GetFileName(inputPath)} parsed as {sourceKind}, {paragraphs.Count} paragraph(s)");
        // A parse that yields no paragraphs fails the whole file before any output is attempted.
        if (paragraphs.Count == 0)
            return new SamMultiConvertResult { Error = $"The {sourceKind} document has no text to convert." };

        // The title used for HTML and ODT output comes from the input name, so letter.sam gives
        // "letter".
        var title = Path.GetFileNameWithoutExtension(inputPath);
        var written = new List<(OutputFormat, string)>();
        string? firstError = null;
        string? epubDocx = null;
        foreach (var (format, outputPath) in requests)
        {
            // Cancellation is checked between requests, so outputs already written stay on disk.
            cancellationToken.ThrowIfCancellationRequested();
            string? error;
            if (format == OutputFormat.Epub)
            {
                // Each EPUB request gets a fresh name in the temp folder; epubDocx holds the last
                // one.
                epubDocx = Path.Combine(Path.GetTempPath(), "sam-epub-" + Guid.NewGuid().ToString("N") + ".docx");
                error = await NativeDocumentWriter.WriteAsync(epubDocx, OutputFormat.Docx, title, paragraphs, null, sourceKind, cancellationToken).ConfigureAwait(false);
                // A failed DOCX clears the path, so the result does not report an EPUB source.
                if (error is not null)
                    epubDocx = null;
            }
            else
            {
                // Auto is written as DOCX but recorded under Auto in Written.
                var target = format == OutputFormat.Auto ? OutputFormat.Docx : format;
                error = await NativeDocumentWriter.WriteAsync(outputPath, target, title, paragraphs, options.PdfRenderer, sourceKind, cancellationToken).ConfigureAwait(false);
                if (error is null)
                {
                    written.Add((format, outputPath));
                    // Progress counts successes only, out of all requests including EPUB, so it
                    // can end below the total, for example at 2 of 3.
                    onJobProgress(written.Count, requests.Count);
                }
            }

            if (error is not null)
            {
                DebugLog?.Invoke($"SamConverter: {format} failed: {error}");
                // Later failures are only logged; Error carries the first one.
                firstError ??= error;
            }
        }

        // Success needs only one output or an EPUB DOCX, so it can be true while Error is set.
        return new SamMultiConvertResult
        {
            Success = written.Count > 0 || epubDocx is not null,
            Error = firstError,
            Written = written,
            EpubNeedsOfficeExport = epubDocx is not null,
            EpubSourceDocxPath = epubDocx,
            TempDocxOwnedByCaller = epubDocx,
        };
    }
}
