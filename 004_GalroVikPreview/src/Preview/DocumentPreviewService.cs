/*
 * Produces a plain-text preview of a document file. The text provider from the bootstrap options
 * is asked first. If it declines, files with a listed text extension are read directly: their head
 * is decoded by checking for a byte-order mark, cut to a character limit, and line endings are
 * unified to LF. Failures other than cancellation come back as an error result rather than an
 * exception.
 */
using System.IO;
using System.Text;
using System.Threading;
using GalroVik.Preview.Localization;

namespace GalroVik.Preview.Preview;

public sealed class DocumentPreviewService
{
    private const int DefaultMaxCharacters = 12000;

    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".csv", ".md", ".markdown", ".html", ".htm", ".xml",
        ".rtf", ".dif", ".slk", ".log"
    };

    /// <summary>
    /// A provider that claims the file wins over the extension list, so it can enable formats not
    /// listed here. A file that does not exist is never previewable.
    /// </summary>
    public static bool IsPreviewable(string path)
    {
        if (!File.Exists(path))
            return false;

        if (PreviewBootstrap.Options.DocumentTextProvider?.CanHandle(path) == true)
            return true;

        var ext = Path.GetExtension(path);
        return !string.IsNullOrEmpty(ext) && TextExtensions.Contains(ext);
    }

    public async Task<DocumentPreviewResult> GetPreviewAsync(
        string filePath,
        int maxCharacters = DefaultMaxCharacters,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(filePath))
            return DocumentPreviewResult.Error(LibraryStrings.Preview_FileNotFound);

        try
        {
            string text;
            string formatLabel;

            var provider = PreviewBootstrap.Options.DocumentTextProvider;
            if (provider != null && provider.CanHandle(filePath))
            {
                // The provider fills the text itself. When it fails without giving a message, the
                // generic could-not-read string is used.
                if (!provider.TryGetPreviewText(filePath, maxCharacters, out text!, out var error))
                    return DocumentPreviewResult.Error(error ?? LibraryStrings.Preview_CouldNotReadFile);
                formatLabel = provider.GetFormatLabel(filePath);
            }
            else
            {
                text = await ReadTextSnippetAsync(filePath, maxCharacters, cancellationToken);
                // The format label comes from the extension, so report.csv gives CSV. A name with
                // no extension gets the generic text label.
                var ext = Path.GetExtension(filePath).TrimStart('.').ToUpperInvariant();
                formatLabel = string.IsNullOrEmpty(ext) ? LibraryStrings.Preview_FormatText : LibraryStrings.Format(LibraryStrings.Preview_FormatExtText, ext);
            }

            var fileInfo = new FileInfo(filePath);
            return new DocumentPreviewResult
            {
                Success = true,
                FormatLabel = formatLabel,
                FileName = fileInfo.Name,
                FileSize = fileInfo.Length,
                PreviewText = text,
                Truncated = text.Length >= maxCharacters
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so a caller awaiting with a token sees it, instead of it
            // becoming an error result.
            throw;
        }
        catch (Exception ex)
        {
            return DocumentPreviewResult.Error(ex.Message);
        }
    }

    private static async Task<string> ReadTextSnippetAsync(
        string filePath,
        int maxCharacters,
        CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(filePath);
        // Allows up to four bytes per character: with the default of 12000 the buffer is 48000
        // bytes, or the whole file if that is smaller. An empty file gives an empty buffer and an
        // empty string.
        var buffer = new byte[Math.Min(stream.Length, maxCharacters * 4)];
        var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
        var encoding = DetectEncoding(buffer.AsSpan(0, read));
        var text = encoding.GetString(buffer, 0, read);
        // Decoding can give more characters than wanted, for example one per byte under a
        // single-byte code page, so the text is cut again here.
        if (text.Length > maxCharacters)
            text = text[..maxCharacters];

        // CRLF is replaced first so each pair becomes one LF rather than two.
        return text.Replace("\r\n", "\n").Replace('\r', '\n');
    }

    /// <summary>
    /// Checks for the UTF-8, UTF-16 little-endian and UTF-16 big-endian byte-order marks. Without
    /// one it assumes code page 1252, and if that code page cannot be obtained it uses UTF-8.
    /// </summary>
    private static Encoding DetectEncoding(ReadOnlySpan<byte> data)
    {
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            return Encoding.UTF8;
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
            return Encoding.Unicode;
        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
            return Encoding.BigEndianUnicode;
        try { return Encoding.GetEncoding(1252); }
        catch { return Encoding.UTF8; }
    }
}

/// <summary>
/// On failure, only Success and ErrorMessage are set; the other properties keep their empty
/// defaults.
/// </summary>
public sealed class DocumentPreviewResult
{
    public bool Success { get; init; }
    public string FormatLabel { get; init; } = "";
    public string FileName { get; init; } = "";
    public long FileSize { get; init; }
    public string PreviewText { get; init; } = "";
    public bool Truncated { get; init; }
    public string? ErrorMessage { get; init; }

    public static DocumentPreviewResult Error(string message) => new()
    {
        Success = false,
        ErrorMessage = message
    };
}
