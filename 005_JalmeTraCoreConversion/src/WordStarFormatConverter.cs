using JalmeTra.Core.Conversion.WordStar;

namespace JalmeTra.Core.Conversion;

public sealed record WordStarConvertResult(bool Success, string? Error);

/// <summary>Converts WordStar documents with the program's own parser and writers.</summary>
public static class WordStarFormatConverter
{
    private const int SniffLength = 8192;

    /// <summary>
    /// A listed extension alone is enough; the content is sniffed only when the extension does not
    /// match.
    /// </summary>
    public static bool IsWordStarInput(string path) =>
        WordStarParser.Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase) || SniffIsWordStar(path);

    /// <summary>
    /// The WordStar 5+ header, or text that shows at least two WordStar traits: soft returns
    /// (0x8D 0x0A), high-bit word endings, dot-command lines, paired attribute toggles.
    /// </summary>
    public static bool SniffIsWordStar(string path)
    {
        var data = LegacyContentSignatures.ReadHead(path, SniffLength);
        if (data.Length < 16)
            return false;
        if (WordStarParser.HasWordStar5Header(data))
            return true;

        int softReturns = 0, highBitWordEnds = 0, dotCommands = 0, other = 0;
        var toggles = new int[32];
        for (var i = 0; i < data.Length; i++)
        {
            var b = data[i];
            // A NUL byte before Ctrl-Z rejects the file outright.
            if (b == 0x00)
                return false;
            if (b == 0x1A)
                break;
            if (b == 0x8D && i + 1 < data.Length && data[i + 1] == 0x0A)
                softReturns++;
            else if (b >= 0xA1 && char.IsLetterOrDigit((char)(b & 0x7F)) && i + 1 < data.Length && data[i + 1] is 0x20 or 0xA0 or 0x8D or 0x0D)
                highBitWordEnds++;
            else if (b is 0x02 or 0x13 or 0x19)
                toggles[b]++;
            else if (b < 0x20 && b is not (0x09 or 0x0A or 0x0C or 0x0D or 0x04 or 0x0F or 0x1E or 0x1F) || b >= 0x80 && b < 0xA0 && b != 0x8D && b != 0x8A)
                other++;
            // The second letter may carry the high bit.
            if ((i == 0 || data[i - 1] == 0x0A) && b == '.' && i + 2 < data.Length && char.IsLetter((char)data[i + 1]) && char.IsLetter((char)(data[i + 2] & 0x7F)))
                dotCommands++;
        }

        // Stray control or 0x80–0x9F bytes above 2% of the bytes read reject the file, even when
        // Ctrl-Z ended the scan early; an 8192-byte head allows 163.
        if (other > data.Length / 50)
            return false;
        // Each toggle byte must occur an even number of times, and at least one of them must
        // occur: two 0x02 pass, three fail.
        var pairedToggles = toggles[0x02] + toggles[0x13] + toggles[0x19] > 0 &&
                            toggles[0x02] % 2 == 0 && toggles[0x13] % 2 == 0 && toggles[0x19] % 2 == 0;
        // A trait counts once however often it occurs, and high-bit word endings need at least
        // three.
        var traits = (softReturns > 0 ? 1 : 0) + (highBitWordEnds >= 3 ? 1 : 0) + (dotCommands > 0 ? 1 : 0) + (pairedToggles ? 1 : 0);
        return traits >= 2;
    }

    public static bool SupportsDirectOutput(OutputFormat format) => NativeDocumentWriter.Supports(format);

    public static async Task<WordStarConvertResult> ConvertAsync(
        string inputPath, string outputPath, OutputFormat format, IHtmlToPdfRenderer? pdfRenderer,
        CancellationToken cancellationToken)
    {
        try
        {
            var paragraphs = WordStarParser.Parse(await File.ReadAllBytesAsync(inputPath, cancellationToken).ConfigureAwait(false));
            // Reported as a failure rather than writing an empty document.
            if (paragraphs.Count == 0)
                return new WordStarConvertResult(false, "The WordStar file has no text to convert.");
            var error = await NativeDocumentWriter.WriteAsync(outputPath, format, Path.GetFileNameWithoutExtension(inputPath),
                paragraphs, pdfRenderer, "WordStar", cancellationToken).ConfigureAwait(false);
            return new WordStarConvertResult(error is null, error);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return new WordStarConvertResult(false, ex.Message);
        }
    }
}
