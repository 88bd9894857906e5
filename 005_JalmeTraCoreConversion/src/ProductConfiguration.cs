namespace JalmeTra.Core.Conversion;

/// <summary>
/// Per-product setup: accepted inputs, signatures, outputs, license prefixes and trial limits.
/// </summary>
public sealed class ProductConfiguration
{
    public required string ProductId { get; init; }
    public required string DisplayName { get; init; }
    public required string SourceFormatLabel { get; init; }
    public required IReadOnlyList<string> InputExtensions { get; init; }

    /// <summary>File magic bytes used for signature-based probing.</summary>
    public IReadOnlyList<byte[]> SignaturePrefixes { get; init; } = Array.Empty<byte[]>();

    public required IReadOnlyList<OutputFormat> SupportedOutputFormats { get; init; }
    public required OutputFamily OutputFamily { get; init; }
    public required string LicensePrefix { get; init; }

    /// <summary>Optional separate license prefix (e.g. LFCP for Plus).</summary>
    public string? PlusLicensePrefix { get; init; }

    /// <summary>Base name of the product's storage folder.</summary>
    public required string StorageBaseName { get; init; }

    public required string EulaResourceBaseName { get; init; }

    /// <summary>
    /// Number of files the trial converts; defaults to 15 when not set.
    /// </summary>
    public int TrialFileLimit { get; init; } = 15;

    /// <summary>Staging file extension: the first input extension, or empty when there is none.</summary>
    public string StagingExtension => InputExtensions.Count > 0 ? InputExtensions[0] : string.Empty;

    /// <summary>Also accepts iWork documents and TeX projects as input.</summary>
    public bool UseFormatRegistry { get; init; }

    public bool HasInputExtension(string filePath)
    {
        // Empty paths and companion-only files are never accepted, even when their extension
        // matches.
        if (string.IsNullOrEmpty(filePath) || CompanionInputFiles.IsCompanionOnly(filePath))
            return false;

        // Registry-only checks run before the extension list, so iWork and TeX inputs are accepted
        // whatever their extension.
        if (UseFormatRegistry && IWorkFormats.IsIWorkDocumentName(filePath))
            return true;

        if (UseFormatRegistry && LatexDocumentConverter.IsTexProjectArchive(filePath))
            return true;

        if (UseFormatRegistry && LatexDocumentConverter.IsTexProjectDirectory(filePath))
            return true;

        foreach (var ext in InputExtensions)
        {
            // Plain suffix match with case ignored, so "report.WPD" matches ".wpd"; the extensions
            // include their leading dot.
            if (filePath.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>True when the file starts with one of <see cref="SignaturePrefixes"/>.</summary>
    public bool MatchesSignature(string filePath)
    {
        if (SignaturePrefixes.Count == 0)
            return false;

        var head = LegacyContentSignatures.ReadHead(filePath, SignaturePrefixes.Max(p => p.Length));
        return SignaturePrefixes.Any(prefix => prefix.Length > 0 && head.AsSpan().StartsWith(prefix));
    }
}
