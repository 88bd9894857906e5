/*
 * Decides whether the UI should be dark from the stored ThemeMode, falling back to the Windows
 * apps theme when the mode is System or unrecognized. EnsureInitialized derives ThemeMode once
 * from DarkMode, and SetExplicitMode writes both settings together and saves them.
 */
using System;
using Microsoft.Win32;

namespace JalmeTra.App;

internal static class ThemePreference
{
    public const string System = "System";
    public const string Light = "Light";
    public const string Dark = "Dark";

    public static void EnsureInitialized()
    {
        if (Settings.Default.ThemeModeInitialized)
        {
            return;
        }
        // A stored DarkMode becomes an explicit mode only once the EULA has been accepted;
        // otherwise the OS theme is followed.
        if (Settings.Default.EulaAccepted)
        {
            Settings.Default.ThemeMode = Settings.Default.DarkMode ? Dark : Light;
        }
        else
        {
            Settings.Default.ThemeMode = System;
        }
        Settings.Default.ThemeModeInitialized = true;
        Settings.Default.Save();
    }

    public static bool ResolveIsDarkMode()
    {
        string mode = Settings.Default.ThemeMode ?? System;
        if (string.Equals(mode, Light, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (string.Equals(mode, Dark, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Any value other than Light or Dark, including System, follows the OS.
        return IsOsAppsDarkMode();
    }

    public static void SetExplicitMode(bool isDark)
    {
        Settings.Default.ThemeMode = isDark ? Dark : Light;
        Settings.Default.DarkMode = isDark;
        Settings.Default.Save();
    }

    public static bool IsOsAppsDarkMode()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize");
            // An AppsUseLightTheme of 0 means dark. A missing key, a non-integer value or a
            // registry error all fall through to true.
            if (key?.GetValue("AppsUseLightTheme") is int useLightTheme)
            {
                return useLightTheme == 0;
            }
        }
        catch
        {
        }
        return true;
    }
}
