/*
 * Holds the user's saved folders, naming pattern, chosen output formats, onboarding state and
 * theme choice in the .NET application settings store. Each property reads and writes its value
 * through the indexer by name. Changes persist only when Save is called, as ThemeManager does.
 */
using System.Configuration;

namespace HEICConverter.App;

/// <summary>Strongly typed wrapper over the per-user settings store, as in the WordPerfect converter.</summary>
internal sealed class Settings : ApplicationSettingsBase
{
    /// <summary>
    /// A synchronized wrapper around one shared instance, so threads that read and write settings
    /// go through a lock.
    /// </summary>
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string LastInputDirectory
    {
        get => (string)this["LastInputDirectory"];
        set => this["LastInputDirectory"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string LastOutputDirectory
    {
        get => (string)this["LastOutputDirectory"];
        set => this["LastOutputDirectory"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("{name}")]
    public string NamingPattern
    {
        get => (string)this["NamingPattern"];
        set => this["NamingPattern"] = value;
    }

    /// <summary>Comma-separated OutputFormat names.</summary>
    [UserScopedSetting]
    [DefaultSettingValue("Jpg")]
    public string SelectedFormats
    {
        // Stored as, for example, "Jpg,Png". The watched-folder dialog drops names that don't
        // parse and falls back to Jpg when none remain.
        get => (string)this["SelectedFormats"];
        set => this["SelectedFormats"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool OnboardingCompleted
    {
        get => (bool)this["OnboardingCompleted"];
        set => this["OnboardingCompleted"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool DarkMode
    {
        // ThemeManager reads this on every Apply call.
        get => (bool)this["DarkMode"];
        set => this["DarkMode"] = value;
    }
}
