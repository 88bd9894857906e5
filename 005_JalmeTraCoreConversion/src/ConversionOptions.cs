using System.Collections.Generic;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Settings for one conversion; Default embeds PDF fonts and carries no font replacement rules.
/// </summary>
public sealed class ConversionOptions
{
    public static ConversionOptions Default { get; } = new();

    public bool EmbedPdfFonts { get; init; } = true;

    /// <summary>LibreOffice font replacement rules for missing vendor fonts (e.g. WP Typographic).</summary>
    public IReadOnlyList<FontMappingEntry> FontMappings { get; init; } = [];
}
