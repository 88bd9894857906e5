using System.Collections.Generic;

namespace GalroVik.Preview.Services;

/// <summary>
/// An immutable command exposed through the Command Palette.
/// </summary>
internal sealed record CommandPaletteCommand(
    string Id,
    string Title,
    string Subtitle,
    CommandPaletteGroup Group,
    string ShortcutDisplay,
    IReadOnlyList<string> Aliases,
    string IconGlyph,
    int EmptyQueryRank,
    CommandPaletteAvailability Availability = CommandPaletteAvailability.Always)
{
    /// <summary>
    /// Gets the heading of the group the command belongs to.
    /// </summary>
    public string GroupLabel => Group switch
    {
        CommandPaletteGroup.GoTo => "Go to",
        CommandPaletteGroup.Actions => "Actions",
        CommandPaletteGroup.Options => "Options",
        _ => throw new System.ArgumentOutOfRangeException(nameof(Group), Group, null),
    };
}
