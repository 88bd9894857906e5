using System.Text;
using JalmeTra.Core.Native.Sam;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Samna Word documents, the DOS-era predecessors of Ami Pro, recognised by their opening bytes
/// 1A 53 00 00. Their layout beyond that is not publicly described, so the text is recovered by
/// filtering the bytes: each line break ends a paragraph, control bytes are dropped, and a line is
/// kept only when it holds a run of at least four printable ASCII characters, which passes over
/// the binary header and tables. Bytes above 0x7F are read as code page 437.
/// </summary>
public static class SamnaWordConverter
{
    private static readonly Encoding DosCodePage = CodePagesEncodingProvider.Instance.GetEncoding(437)!;

    public static bool SniffIsSamnaWord(string path) =>
        LegacyContentSignatures.ReadHead(path, 4).AsSpan().SequenceEqual("\u001AS\0\0"u8);

    public static Task<SamMultiConvertResult> ConvertManyAsync(
        string inputPath, List<(OutputFormat Format, string OutputPath)> requests, SamConvertOptions options,
        CancellationToken cancellationToken, Action<int, int> onJobProgress) =>
        SamConverter.ConvertParsedAsync(inputPath, requests, options, cancellationToken, onJobProgress, "Samna Word",
            SniffIsSamnaWord, Parse);

    internal static List<IReadOnlyList<TextRun>> Parse(byte[] data)
    {
        var paragraphs = new List<IReadOnlyList<TextRun>>();
        var line = new List<byte>();
        int run = 0, longestRun = 0;
        for (var i = 4; i <= data.Length; i++)
        {
            var b = i < data.Length ? data[i] : (byte)'\n';
            if (b is (byte)'\r' or (byte)'\n')
            {
                var text = DosCodePage.GetString(line.ToArray()).Trim();
                if (longestRun >= 4 && text.Length > 0)
                    paragraphs.Add([new TextRun(text)]);
                line.Clear();
                run = longestRun = 0;
                continue;
            }

            run = b is >= 0x20 and < 0x7F ? run + 1 : 0;
            longestRun = Math.Max(longestRun, run);
            if (b >= 0x20 && b != 0x7F || b == '\t')
                line.Add(b);
        }

        return paragraphs;
    }
}
