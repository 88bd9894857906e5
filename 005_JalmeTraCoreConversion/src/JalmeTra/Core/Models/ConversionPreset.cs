namespace JalmeTra.Core.Models;

/// <summary>A named set of conversion choices the user saved. Modes are stored by their enum names.</summary>
public sealed class ConversionPreset
{
    public string Name { get; set; } = "";
    public List<string> Formats { get; set; } = [];
    public string OutputMode { get; set; } = "";
    public string OutputDirectory { get; set; } = "";
    public bool KeepFolderStructure { get; set; }
    public string ConflictResolution { get; set; } = "";
    public string FilenamePattern { get; set; } = "{name}";
    public bool PreserveMetadata { get; set; }
    public bool ExtractMetadata { get; set; }
    public bool MetadataOnly { get; set; }
    public bool EmbedPdfFonts { get; set; }
    public bool UseFontMappings { get; set; }
}
