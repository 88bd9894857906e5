/*
 * Declares a three-value palette grouping and a flags enum whose conditions combine bitwise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Services;

internal enum CommandPaletteGroup { GoTo, Actions, Options }

[Flags]
internal enum CommandPaletteAvailability
{
    /// <summary>
    /// Always is zero, so HasFlag(Always) is true for every value.
    /// </summary>
    Always = 0,
    RequiresAi = 1,
    RequiresSavedLibraries = 2,
    WhenRailExpanded = 4,
    WhenRailCollapsed = 8,
    WhenPropertiesVisible = 16,
    WhenPropertiesHidden = 32,
    WhenVerticalGatherOff = 64,
    WhenVerticalGatherOn = 128,
}
