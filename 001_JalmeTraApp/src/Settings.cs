/*
 * Keeps the app's per-user preferences in a user-scoped settings store, reached through one
 * synchronized Default instance whose typed properties cast the boxed values from the base
 * indexer. ApplyPendingUpgrade brings values forward from a previous installation once, guarded by
 * a flag that starts true in any settings file that has not stored it yet. Save writes behind a
 * static lock. When the store reports that the file was changed by another program, Save finds the
 * user.config path in the exception chain, deletes that file and tries the save one more time.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text.RegularExpressions;

namespace JalmeTra.App;

internal sealed class Settings : ApplicationSettingsBase
{
    /// <summary>
    /// Static lock shared by every Save call, so two threads cannot interleave the write, the
    /// conflict cleanup and the retry.
    /// </summary>
    private static readonly object SaveGate = new object();
    /// <summary>
    /// Synchronized wraps the instance so that indexer reads and writes from different threads are
    /// serialized, and every typed property below goes through that indexer.
    /// </summary>
    private static Settings defaultInstance = (Settings)Synchronized(new Settings());

    public static Settings Default => defaultInstance;

    /// <summary>
    /// Defaults to True, so a user.config that has never stored this value reports an upgrade as
    /// pending until ApplyPendingUpgrade clears it.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("True")]
    public bool UpgradeRequired
    {
        get => (bool)this["UpgradeRequired"];
        set => this["UpgradeRequired"] = value;
    }

    /// <summary>
    /// Runs the migration at most once per settings file: once the flag is saved as false, later
    /// calls return at the first check.
    /// </summary>
    public void ApplyPendingUpgrade()
    {
        if (!UpgradeRequired)
        {
            return;
        }
        Upgrade();
        // Cleared after Upgrade, so the value Upgrade copies over from the old file cannot replace
        // it before Save persists false.
        UpgradeRequired = false;
        Save();
    }

    /// <summary>
    /// Only a ConfigurationErrorsException whose message chain passes IsRecoverableSaveConflict is
    /// handled here; any other failure propagates from the first base.Save unchanged.
    /// </summary>
    public override void Save()
    {
        lock (SaveGate)
        {
            try
            {
                base.Save();
            }
            catch (ConfigurationErrorsException ex) when (IsRecoverableSaveConflict(ex))
            {
                // With no locatable path, or a delete that throws, the original exception is
                // rethrown as it was.
                if (!TryDeleteConflictingUserConfig(ex))
                {
                    throw;
                }
                // Single retry: if this second save fails, the exception reaches the caller with
                // no further cleanup.
                base.Save();
            }
        }
    }

    private static bool IsRecoverableSaveConflict(ConfigurationErrorsException ex)
    {
        // Checks the outer exception and each inner one, case-insensitively, so the phrase is
        // found at whatever nesting level the configuration system puts it.
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            if ((current.Message ?? string.Empty).Contains("changed by another program", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns true when the file was deleted or was already absent, so the caller still retries in
    /// both cases. Returns false when no path was found or when File.Exists or File.Delete throws,
    /// for example on a locked file or denied access.
    /// </summary>
    private static bool TryDeleteConflictingUserConfig(ConfigurationErrorsException ex)
    {
        string? path = ResolveUserConfigPath(ex);
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// At each level of the exception chain it first trusts the Filename property and only then
    /// parses the message, returning the first path found from the outer exception inward.
    /// </summary>
    private static string? ResolveUserConfigPath(ConfigurationErrorsException ex)
    {
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            // The file name must end in user.config, so an error that points at another
            // configuration file is never treated as deletable.
            if (current is ConfigurationErrorsException configEx
                && !string.IsNullOrWhiteSpace(configEx.Filename)
                && configEx.Filename.EndsWith("user.config", StringComparison.OrdinalIgnoreCase))
            {
                return configEx.Filename;
            }
            Match match = Regex.Match(current.Message ?? string.Empty, "\\((?<path>[^)]*user\\.config)\\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (match.Success)
            {
                return match.Groups["path"].Value;
            }
        }
        // Null makes TryDeleteConflictingUserConfig return false, which sends Save back to
        // rethrowing.
        return null;
    }

    [UserScopedSetting]
    [DefaultSettingValue("false")]
    public bool EulaAccepted
    {
        get => (bool)this["EulaAccepted"];
        set => this["EulaAccepted"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string LastSourceDirectory
    {
        get => (string)this["LastSourceDirectory"];
        set => this["LastSourceDirectory"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string LastOutputDirectory
    {
        get => (string)this["LastOutputDirectory"];
        set => this["LastOutputDirectory"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("Docx")]
    public string LastOutputFormat
    {
        get => (string)this["LastOutputFormat"];
        set => this["LastOutputFormat"] = value;
    }

    /// <summary>
    /// A string setting, so a set of formats is held as one comma-joined value such as "Docx".
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("Docx")]
    public string LastOutputFormats
    {
        get => (string)this["LastOutputFormats"];
        set => this["LastOutputFormats"] = value;
    }

    /// <summary>
    /// The default holds two entries in one comma-separated string.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("Csv,Xlsx")]
    public string LastStructuredOutputFormats
    {
        get => (string)this["LastStructuredOutputFormats"];
        set => this["LastStructuredOutputFormats"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("InPlaceAlongside")]
    public string LastOutputMode
    {
        get => (string)this["LastOutputMode"];
        set => this["LastOutputMode"] = value;
    }

    /// <summary>
    /// ThemePreference reads this only while ThemeMode is still uninitialized, and SetExplicitMode
    /// keeps it in step with ThemeMode.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("true")]
    public bool DarkMode
    {
        get => (bool)this["DarkMode"];
        set => this["DarkMode"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("System")]
    public string ThemeMode
    {
        get => (string)this["ThemeMode"];
        set => this["ThemeMode"] = value;
    }

    /// <summary>
    /// One-time flag set by ThemePreference.EnsureInitialized after it first derives ThemeMode.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("false")]
    public bool ThemeModeInitialized
    {
        get => (bool)this["ThemeModeInitialized"];
        set => this["ThemeModeInitialized"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("AutoRename")]
    public string LastConflictResolution
    {
        get => (string)this["LastConflictResolution"];
        set => this["LastConflictResolution"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("true")]
    public bool KeepFolderStructure
    {
        get => (bool)this["KeepFolderStructure"];
        set => this["KeepFolderStructure"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("true")]
    public bool IncludeSubfolders
    {
        get => (bool)this["IncludeSubfolders"];
        set => this["IncludeSubfolders"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("true")]
    public bool DetectWpdByContent
    {
        get => (bool)this["DetectWpdByContent"];
        set => this["DetectWpdByContent"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string LastQuickOutputDir
    {
        get => (string)this["LastQuickOutputDir"];
        set => this["LastQuickOutputDir"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("true")]
    public bool CheckForUpdates
    {
        get => (bool)this["CheckForUpdates"];
        set => this["CheckForUpdates"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("{name}")]
    public string FilenamePattern
    {
        get => (string)this["FilenamePattern"];
        set => this["FilenamePattern"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("false")]
    public bool PreserveMetadata
    {
        get => (bool)this["PreserveMetadata"];
        set => this["PreserveMetadata"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("false")]
    public bool ExtractMetadata
    {
        get => (bool)this["ExtractMetadata"];
        set => this["ExtractMetadata"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("false")]
    public bool MetadataOnly
    {
        get => (bool)this["MetadataOnly"];
        set => this["MetadataOnly"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string WatchFolderPath
    {
        get => (string)this["WatchFolderPath"];
        set => this["WatchFolderPath"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("false")]
    public bool WatchFolderEnabled
    {
        get => (bool)this["WatchFolderEnabled"];
        set => this["WatchFolderEnabled"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string WatchFolderOutputDir
    {
        get => (string)this["WatchFolderOutputDir"];
        set => this["WatchFolderOutputDir"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("true")]
    public bool EmbedPdfFonts
    {
        get => (bool)this["EmbedPdfFonts"];
        set => this["EmbedPdfFonts"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("true")]
    public bool UseFontMappings
    {
        get => (bool)this["UseFontMappings"];
        set => this["UseFontMappings"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string LastPresetName
    {
        get => (string)this["LastPresetName"];
        set => this["LastPresetName"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("Stacked")]
    public string LayoutMode
    {
        get => (string)this["LayoutMode"];
        set => this["LayoutMode"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("false")]
    public bool OnboardingCompleted
    {
        get => (bool)this["OnboardingCompleted"];
        set => this["OnboardingCompleted"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("true")]
    public bool ProgressChartsMaximized
    {
        get => (bool)this["ProgressChartsMaximized"];
        set => this["ProgressChartsMaximized"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string UiLanguage
    {
        get => (string)this["UiLanguage"];
        set => this["UiLanguage"] = value;
    }

    /// <summary>
    /// The geometry values read as 0 until a value has been saved for them.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("0")]
    public double WindowLeft
    {
        get => (double)this["WindowLeft"];
        set => this["WindowLeft"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("0")]
    public double WindowTop
    {
        get => (double)this["WindowTop"];
        set => this["WindowTop"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("0")]
    public double WindowWidth
    {
        get => (double)this["WindowWidth"];
        set => this["WindowWidth"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("0")]
    public double WindowHeight
    {
        get => (double)this["WindowHeight"];
        set => this["WindowHeight"] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string WindowState
    {
        get => (string)this["WindowState"];
        set => this["WindowState"] = value;
    }
}
