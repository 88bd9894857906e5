using System.IO;
using JalmeTra.Core.Conversion;

namespace HEICConverter.Core.Licensing;

/// <summary>
/// The HEIC Converter's product setup for JalmeTra.Core's LicenseManager, whose validator and the
/// store client already know the HEIC and HEIP key prefixes.
/// </summary>
public static class HeicProduct
{
    public static ProductConfiguration Configuration { get; } = new()
    {
        ProductId = "HEICConverter",
        DisplayName = "HEIC Converter",
        SourceFormatLabel = "HEIC",
        InputExtensions = new[] { ".heic", ".heif" },
        SupportedOutputFormats = new[] { OutputFormat.Jpg, OutputFormat.Png, OutputFormat.Webp, OutputFormat.Pdf },
        OutputFamily = OutputFamily.Image,
        LicensePrefix = "HEIC",
        PlusLicensePrefix = "HEIP",
        StorageBaseName = "HEICConverter",
        EulaResourceBaseName = "heic",
        TrialFileLimit = 15
    };

    /// <summary>The product's per-user folder, where its history and settings live.</summary>
    public static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Configuration.StorageBaseName);
}
