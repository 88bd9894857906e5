/*
 * Small helpers for the main window: one styles a layout toggle button as active or inactive, one
 * checks whether a name appears in a token list ignoring case, and two immutable row types carry
 * display text and file lists.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalmeTra.Core.Conversion;

namespace JalmeTra.App.Views;

public partial class MainWindow : Window
{
    private static void ApplyLayoutButtonState(Button? button, bool active, Brush? accent, Brush muted)
    {
        if (button is null)
        {
            return;
        }
        // An active button takes the accent brush, or SteelBlue when no accent is given; an
        // inactive one goes transparent with the muted foreground.
        button.Background = active ? accent ?? Brushes.SteelBlue : Brushes.Transparent;
        button.Foreground = active ? Brushes.White : muted;
    }

    private static bool HasToken(string name, IEnumerable<string> tokens)
    {
        // The comparison is ordinal and ignores case, so "Flac" matches "FLAC". An empty token
        // list returns false.
        return tokens.Any(token => token.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    private sealed class RecentLibraryRow
    {
        public required string DisplayName { get; init; }
        public required string FolderPath { get; init; }
        public required string MetaLine { get; init; }
    }

    private sealed class OutputPlanTypeRow
    {
        public required string LineText { get; init; }
        public required List<WpdFileInfo> Files { get; init; }
    }
}
