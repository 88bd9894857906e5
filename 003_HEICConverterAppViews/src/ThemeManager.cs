/*
 * Loads the Light or Dark resource dictionary from the app package, chosen by the saved DarkMode
 * setting, and swaps it into the application's merged dictionaries. Toggling flips and saves the
 * setting before applying again.
 */
using System.Windows;

namespace HEICConverter.App;

/// <summary>Swaps the Light and Dark theme dictionaries and remembers the choice.</summary>
internal static class ThemeManager
{
    /// <summary>
    /// The dictionary this class merged last, so the next Apply removes only it and leaves other
    /// merged dictionaries in place.
    /// </summary>
    private static ResourceDictionary? _current;

    public static bool IsDarkMode => Settings.Default.DarkMode;

    public static void Apply()
    {
        var theme = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/src/Themes/{(IsDarkMode ? "Dark" : "Light")}.xaml", UriKind.Absolute)
        };
        var merged = Application.Current.Resources.MergedDictionaries;
        if (_current != null)
            merged.Remove(_current);
        // Added at the end, where WPF looks first among merged dictionaries, so its keys take
        // precedence over earlier ones.
        merged.Add(theme);
        _current = theme;
    }

    public static void ToggleTheme()
    {
        Settings.Default.DarkMode = !Settings.Default.DarkMode;
        Settings.Default.Save();
        Apply();
    }
}
