/*
 * Defines four fixed product profiles as static singletons. Each is a ProductConfiguration
 * combining input extensions, signature prefixes for content probing, allowed output formats,
 * license prefixes, storage folder name, EULA resource name and trial file limit. Three profiles
 * target a single family of legacy formats. LegacyFileConverter takes its extensions from
 * FormatRegistry and sets UseFormatRegistry, which makes HasInputExtension also accept iWork
 * documents and TeX projects.
 */
namespace JalmeTra.Core.Conversion;

public static class ProductConfigurations
{
    /// <summary>
    /// Only this profile and LegacyFileConverter set PlusLicensePrefix; the other two leave it
    /// null. StagingExtension here is ".wpd", its only input extension.
    /// </summary>
    public static ProductConfiguration WordPerfect { get; } = new()
    {
        ProductId = "WordPerfect",
        DisplayName = "WordPerfect File Converter",
        SourceFormatLabel = "WordPerfect",
        InputExtensions = new[] { ".wpd" },
        SignaturePrefixes = new[] { new byte[] { 0xFF, (byte)'W', (byte)'P', (byte)'C' } },
        SupportedOutputFormats = new[]
        {
            OutputFormat.Docx,
            OutputFormat.Pdf,
            OutputFormat.Rtf,
            OutputFormat.Txt,
            OutputFormat.Odt,
            OutputFormat.Html,
            OutputFormat.Markdown
        },
        OutputFamily = OutputFamily.Document,
        LicensePrefix = "WPDC",
        PlusLicensePrefix = "WPDP",
        StorageBaseName = "JalmeTra",
        EulaResourceBaseName = "wpd",
        TrialFileLimit = 15
    };

    /// <summary>
    /// MatchesSignature reads as many head bytes as the longest prefix, 8 here, and accepts a match
    /// on any entry, so a file that starts with any of these nine sequences qualifies.
    /// StagingExtension is ".123" because it is listed first.
    /// </summary>
    public static ProductConfiguration Lotus123 { get; } = new()
    {
        ProductId = "Lotus123",
        DisplayName = "Lotus 1-2-3 File Converter",
        SourceFormatLabel = "Lotus 1-2-3",
        InputExtensions = new[] { ".123", ".wk1", ".wk2", ".wk3", ".wk4", ".wks" },
        SignaturePrefixes = new[]
        {
            new byte[] { 0x00, 0x00, 0x02, 0x00, 0x04, 0x04 },
            new byte[] { 0x00, 0x00, 0x02, 0x00, 0x05, 0x04 },
            new byte[] { 0x00, 0x00, 0x02, 0x00, 0x06, 0x04 },
            new byte[] { 0x00, 0x00, 0x02, 0x00, 0x07, 0x04 },
            new byte[] { 0x00, 0x00, 0x1A, 0x00, 0x00, 0x10 },
            new byte[] { 0x00, 0x00, 0x1A, 0x00, 0x02, 0x10 },
            new byte[] { 0x00, 0x00, 0x1A, 0x00, 0x03, 0x10 },
            new byte[] { 0x00, 0x00, 0x1A, 0x00, 0x05, 0x10 },
            new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }
        },
        SupportedOutputFormats = new[]
        {
            OutputFormat.Xlsx,
            OutputFormat.Pdf,
            OutputFormat.Html,
            OutputFormat.Markdown,
            OutputFormat.Csv,
            OutputFormat.Xls
        },
        OutputFamily = OutputFamily.Spreadsheet,
        LicensePrefix = "LOTC",
        StorageBaseName = "LotusConverter",
        EulaResourceBaseName = "lotus",
        TrialFileLimit = 15
    };

    /// <summary>
    /// Its single prefix is the same byte sequence as Lotus123's last entry, so a file starting
    /// with it matches both profiles by content alone.
    /// </summary>
    public static ProductConfiguration QuattroPro { get; } = new()
    {
        ProductId = "QuattroPro",
        DisplayName = "Quattro Pro File Converter",
        SourceFormatLabel = "Quattro Pro",
        InputExtensions = new[] { ".qpw", ".wq1", ".wq2", ".wb1", ".wb2", ".wb3" },
        SignaturePrefixes = new[] { new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 } },
        SupportedOutputFormats = new[]
        {
            OutputFormat.Xlsx,
            OutputFormat.Pdf,
            OutputFormat.Html,
            OutputFormat.Markdown,
            OutputFormat.Csv,
            OutputFormat.Xls
        },
        OutputFamily = OutputFamily.Spreadsheet,
        LicensePrefix = "QPRO",
        StorageBaseName = "QuattroProConverter",
        EulaResourceBaseName = "quattro",
        TrialFileLimit = 15
    };

    /// <summary>
    /// TrialFileLimit is 10, below the default of 15 that the other profiles restate. Its four-byte
    /// prefixes are shorter than others, so every file matching the WordPerfect prefix or the first
    /// four Lotus123 prefixes also matches here. StagingExtension is whatever FormatRegistry lists
    /// first.
    /// </summary>
    public static ProductConfiguration LegacyFileConverter { get; } = new()
    {
        ProductId = "LegacyFileConverter",
        DisplayName = "Legacy File Converter",
        SourceFormatLabel = "legacy file",
        InputExtensions = FormatRegistry.AllExtensions,
        SignaturePrefixes = new[]
        {
            new byte[] { 0xFF, (byte)'W', (byte)'P', (byte)'C' },
            new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 },
            new byte[] { 0x50, 0x4B, 0x03, 0x04 },
            new byte[] { 0x00, 0x00, 0x02, 0x00 }
        },
        SupportedOutputFormats = new[]
        {
            OutputFormat.Pdf,
            OutputFormat.Docx,
            OutputFormat.Xlsx,
            OutputFormat.Pptx,
            OutputFormat.Markdown,
            OutputFormat.Html,
            OutputFormat.Epub,
            OutputFormat.Rtf,
            OutputFormat.Odt,
            OutputFormat.Txt,
            OutputFormat.Csv,
            OutputFormat.Jpg,
            OutputFormat.Png,
            OutputFormat.Gif,
            OutputFormat.Bmp,
            OutputFormat.Tiff,
            OutputFormat.Webp,
            OutputFormat.Ods,
            OutputFormat.Sqlite,
            OutputFormat.Xls,
            OutputFormat.Mp4,
            OutputFormat.M4a,
            OutputFormat.Mp3,
            OutputFormat.Flac,
            OutputFormat.Wav,
            OutputFormat.Ogg,
            OutputFormat.Webm,
            OutputFormat.Mkv
        },
        OutputFamily = OutputFamily.Document,
        UseFormatRegistry = true,
        LicensePrefix = "LFCV",
        PlusLicensePrefix = "LFCP",
        StorageBaseName = "LegacyFileConverter",
        EulaResourceBaseName = "legacy",
        TrialFileLimit = 10
    };
}
