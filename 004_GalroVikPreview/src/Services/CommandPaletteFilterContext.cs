namespace GalroVik.Preview.Services;

/// <summary>
/// Carries the live shell state used to filter Command Palette commands.
/// </summary>
internal sealed record CommandPaletteFilterContext(
    bool AiAssistantEnabled,
    bool HasSavedLibraries,
    bool RailExpanded,
    bool PropertiesVisible,
    bool VerticalGatherEnabled);
