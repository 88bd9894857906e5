using JalmeTra.Core.Conversion.Sam;
using JalmeTra.Core.Native.Sam;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Samna Word documents, the Samna-era predecessors of Ami Pro: the same "[ver]" text layout with
/// a format version below 3 (Ami Pro writes 3 and up). Parsed and written like Ami Pro.
/// </summary>
public static class SamnaWordConverter
{
    public static bool SniffIsSamnaWord(string path) =>
        SamParser.TryReadVersion(LegacyContentSignatures.ReadHead(path, 64), out var version) && version < 3;

    public static Task<SamMultiConvertResult> ConvertManyAsync(
        string inputPath, List<(OutputFormat Format, string OutputPath)> requests, SamConvertOptions options,
        CancellationToken cancellationToken, Action<int, int> onJobProgress) =>
        SamConverter.ConvertParsedAsync(inputPath, requests, options, cancellationToken, onJobProgress, "Samna Word",
            SniffIsSamnaWord, SamParser.Parse);
}
