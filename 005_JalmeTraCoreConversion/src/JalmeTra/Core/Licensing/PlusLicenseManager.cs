/*
 * Builds a second LicenseManager from the product settings, with "Plus" added to the product id
 * and the storage name and the Plus prefix as its key prefix. Activation and status checks go
 * straight to that manager.
 */
using JalmeTra.Core.Conversion;

namespace JalmeTra.Core.Licensing;

/// <summary>
/// The Plus add-on's key: LicenseManager's validation and storage, for the product's Plus prefix,
/// kept apart from the Standard key.
/// </summary>
public sealed class PlusLicenseManager
{
    private readonly LicenseManager _manager;

    public string LicensePrefix { get; }

    public PlusLicenseManager(ProductConfiguration product)
    {
        // The null-forgiving operator assumes the product defines a Plus prefix.
        LicensePrefix = product.PlusLicensePrefix!;
        _manager = new LicenseManager(new ProductConfiguration
        {
            ProductId = product.ProductId + "Plus",
            DisplayName = product.DisplayName,
            SourceFormatLabel = product.SourceFormatLabel,
            InputExtensions = product.InputExtensions,
            SupportedOutputFormats = product.SupportedOutputFormats,
            OutputFamily = product.OutputFamily,
            LicensePrefix = LicensePrefix,
            StorageBaseName = product.StorageBaseName + "Plus",
            EulaResourceBaseName = product.EulaResourceBaseName
        });
    }

    /// <summary>
    /// A trial or expired state counts as not licensed.
    /// </summary>
    public bool IsLicensed => _manager.GetStatus().State == LicenseState.Licensed;

    public LicenseActivationResult Activate(string licenseKey) => _manager.Activate(licenseKey);
}
