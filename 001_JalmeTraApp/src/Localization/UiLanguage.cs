using System.Windows;
using System.Windows.Controls;
using GalroVik.Preview.Localization;

namespace JalmeTra.App.Localization;

/// <summary>
/// The main window's language menu. The choice is saved through GalroVik.Preview's
/// LibraryUiLanguage, which writes Settings.UiLanguage through the host's PersistHostUiLanguage and
/// offers the restart.
/// </summary>
public static class UiLanguage
{
    /// <summary>Labels each item (its Tag is the culture) in the current language and ticks the saved one.</summary>
    public static void ApplyLanguageMenu(ContextMenu menu, string saved)
    {
        var current = LibraryUiLanguage.NormalizeTag(saved);
        foreach (var item in menu.Items.OfType<MenuItem>())
        {
            if (item.Tag is not string tag)
                continue;
            item.Header = LibraryUiLanguage.MenuLabel(tag);
            item.IsCheckable = true;
            item.IsChecked = string.Equals(tag, current, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static void PersistAndRestart(string tag, Window owner)
    {
        App.EnsurePreviewConfigured();
        LibraryUiLanguage.PersistAndRestart(tag, owner);
    }
}
