/*
 * Chooses, applies and stores the library's UI language. Every incoming tag is reduced by
 * MatchSupported to one entry of SupportedNeutralCultures, with Norwegian forms folded to nb.
 * ApplyFromHost reads PreviewBootstrap.Options and lets SelectHostCulture pick between the
 * configured culture and the live Windows culture. It passes that choice, the saved file and
 * Windows to Resolve, and Apply pushes the result into LibraryStrings, the thread cultures and the
 * application font resources. PersistAndRestart writes a choice to the preference file and,
 * through an optional callback, to the host, then may relaunch the process; both entry points do
 * nothing until PreviewBootstrap is configured.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using GalroVik.Preview.Views;

namespace GalroVik.Preview.Localization;

public static class LibraryUiLanguage
{
    /// <summary>
    /// Stands for no saved choice: ReadSaved and NormalizeTag fall back to it when no supported tag
    /// is found.
    /// </summary>
    public const string DefaultTag = "";

    /// <summary>
    /// MatchSupported returns the list entry's own spelling, so callers always get one of these
    /// lowercase tags whatever case they passed.
    /// </summary>
    public static readonly string[] SupportedNeutralCultures =
    [
        "en", "es", "fr", "de", "da", "nb", "sv", "fi", "pt", "nl", "it", "ja", "ko"
    ];

    /// <summary>
    /// Built on the first Japanese or Korean ApplyUiFont call and reused afterwards, so repeated
    /// switches share one FontFamily per language.
    /// </summary>
    private static FontFamily? _japaneseUiFont;
    private static FontFamily? _koreanUiFont;

    /// <summary>
    /// A missing file, an IOException, an UnauthorizedAccessException, or stored text that is not a
    /// supported language such as 'zh-CN' all yield DefaultTag.
    /// </summary>
    public static string ReadSaved(string storageBaseName)
    {
        try
        {
            var path = PreferencePath(storageBaseName);
            if (!File.Exists(path))
            {
                return DefaultTag;
            }

            var raw = File.ReadAllText(path).Trim();
            return MatchSupported(raw) ?? DefaultTag;
        }
        catch (IOException)
        {
            return DefaultTag;
        }
        catch (UnauthorizedAccessException)
        {
            return DefaultTag;
        }
    }

    /// <summary>
    /// Creates the per-base-name folder first, since File.WriteAllText does not create directories;
    /// unlike ReadSaved, I/O failures here reach the caller. A null tag is written as DefaultTag.
    /// </summary>
    public static void WriteSaved(string storageBaseName, string tag)
    {
        var path = PreferencePath(storageBaseName);
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        File.WriteAllText(path, tag ?? DefaultTag);
    }

    /// <summary>
    /// Priority is host, then saved preference, then Windows, then English. Any supported host
    /// culture wins, even English: host 'en-US' gives en despite a saved 'fr'. With no host and no
    /// usable saved tag, a Windows 'zh-CN' reduces to 'zh', which is unsupported, so the result is
    /// en.
    /// </summary>
    public static CultureInfo Resolve(string? savedPreference, CultureInfo? hostCulture, CultureInfo windowsUiCulture)
    {
        var host = hostCulture is null ? null : MatchSupported(NeutralTag(hostCulture));
        if (host is not null)
        {
            return CultureInfo.GetCultureInfo(host);
        }

        var saved = MatchSupported(savedPreference);
        if (saved is not null)
        {
            return CultureInfo.GetCultureInfo(saved);
        }

        var windows = MatchSupported(NeutralTag(windowsUiCulture)) ?? "en";
        return CultureInfo.GetCultureInfo(windows);
    }

    public static void ApplyFromHost()
    {
        if (!PreviewBootstrap.IsConfigured)
        {
            return;
        }

        var options = PreviewBootstrap.Options;
        var windowsUi = CultureInfo.CurrentUICulture;
        // Filtered first so that a configured English culture cannot hide a non-English Windows
        // UI.
        var liveHost = SelectHostCulture(options.UiCulture, windowsUi);
        var culture = Resolve(ReadSaved(options.StorageBaseName), liveHost, windowsUi);
        Apply(culture);
    }

    /// <summary>
    /// A stale English <paramref name="configured"/> CultureInfo must not override live Japanese host UI.
    /// </summary>
    public static CultureInfo? SelectHostCulture(CultureInfo? configured, CultureInfo? live)
    {
        // A supported non-English configured culture wins; next a supported non-English live
        // culture; next a supported configured culture, which can then only be English; otherwise
        // null. Traces: configured en-GB with live ja-JP gives ja-JP; configured null with live
        // en-US gives null, leaving Resolve to the saved file; an unsupported configured culture
        // with live en-US also gives null.
        var configuredTag = configured is null ? null : MatchSupported(NeutralTag(configured));
        // live is dereferenced unconditionally, so callers must pass a culture; ApplyFromHost
        // passes CurrentUICulture.
        var liveTag = MatchSupported(NeutralTag(live!));

        if (configuredTag is not null && configuredTag != "en")
        {
            return configured;
        }

        if (liveTag is not null && liveTag != "en")
        {
            return live;
        }

        return configuredTag is not null ? configured : null;
    }

    /// <summary>
    /// DefaultThreadCurrentUICulture is set too, so threads that have not set their own UI culture
    /// use the new language, not only the calling thread.
    /// </summary>
    public static void Apply(CultureInfo uiCulture)
    {
        LibraryStrings.Culture = uiCulture;
        CultureInfo.CurrentUICulture = uiCulture;
        CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
        ApplyUiFont(uiCulture);
    }

    public static void ApplyUiFont(CultureInfo uiCulture)
    {
        // Without an application resource dictionary there is nowhere to put the font, so only the
        // cultures change.
        if (Application.Current?.Resources is not { } resources)
        {
            return;
        }

        var lang = uiCulture.TwoLetterISOLanguageName;
        FontFamily family;
        if (lang.Equals("ja", StringComparison.OrdinalIgnoreCase))
        {
            family = _japaneseUiFont ??= new FontFamily("Yu Gothic UI, Yu Gothic, Meiryo UI, Meiryo, MS Gothic");
        }
        else if (lang.Equals("ko", StringComparison.OrdinalIgnoreCase))
        {
            family = _koreanUiFont ??= new FontFamily("Malgun Gothic, Gulim, Dotum");
        }
        else if (resources["AppUiFontFamily"] as FontFamily is { } bundled)
        {
            family = bundled;
        }
        else
        {
            family = new FontFamily("Segoe UI, Arial");
        }

        // Both keys get the same family so that resources bound to either name change together.
        resources["FileciteFont"] = family;
        resources["AppUiFontFamily"] = family;
    }

    /// <summary>
    /// Examples: 'PT-br' reduces to 'pt' and returns 'pt'; 'nn-NO' and 'no' become 'nb'; 'en_US'
    /// has no hyphen and 'zh-Hant-TW' reduces to 'zh', so both return null. Null, empty or
    /// whitespace input returns null.
    /// </summary>
    public static string? MatchSupported(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag))
        {
            return null;
        }

        var normalized = tag.Trim();
        // Norwegian variants are folded before the hyphen split; otherwise 'nn-NO' would reduce to
        // 'nn', which the list lacks.
        if (normalized.Equals("no", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("nn", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("nb-", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("nn-", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("no-", StringComparison.OrdinalIgnoreCase))
        {
            normalized = "nb";
        }
        else if (normalized.Contains('-', StringComparison.Ordinal))
        {
            normalized = normalized.Split('-', StringSplitOptions.None)[0];
        }

        foreach (var supported in SupportedNeutralCultures)
        {
            if (supported.Equals(normalized, StringComparison.OrdinalIgnoreCase))
            {
                return supported;
            }
        }

        return null;
    }

    /// <summary>
    /// Null or empty gets the default label; unlisted tags are returned unchanged as their own
    /// label.
    /// </summary>
    public static string DisplayName(string tag)
    {
        if (string.IsNullOrEmpty(tag))
        {
            return LibraryStrings.Language_Default;
        }

        return tag.ToLowerInvariant() switch
        {
            "en" => LibraryStrings.Language_English,
            "es" => LibraryStrings.Language_Spanish,
            "fr" => LibraryStrings.Language_French,
            "de" => LibraryStrings.Language_German,
            "da" => LibraryStrings.Language_Danish,
            "nb" => LibraryStrings.Language_Norwegian,
            "sv" => LibraryStrings.Language_Swedish,
            "fi" => LibraryStrings.Language_Finnish,
            "pt" => LibraryStrings.Language_Portuguese,
            "nl" => LibraryStrings.Language_Dutch,
            "it" => LibraryStrings.Language_Italian,
            "ja" => LibraryStrings.Language_Japanese,
            "ko" => LibraryStrings.Language_Korean,
            _ => tag
        };
    }

    public static string MenuLabel(string tag)
    {
        // Passes the neutral tag of the culture LibraryStrings currently uses as the preferred
        // language, beside the offered tag and its exonym, which Exonym leaves null for tags
        // outside the list.
        var preferredTag = NeutralTag(LibraryStrings.Culture);
        var exonym = Exonym(tag);
        return LanguageMenuLabels.Format(tag, preferredTag, exonym);
    }

    private static string? Exonym(string tag)
        => tag.ToLowerInvariant() switch
        {
            "en" => LibraryStrings.LanguageExonym_English,
            "es" => LibraryStrings.LanguageExonym_Spanish,
            "fr" => LibraryStrings.LanguageExonym_French,
            "de" => LibraryStrings.LanguageExonym_German,
            "da" => LibraryStrings.LanguageExonym_Danish,
            "nb" => LibraryStrings.LanguageExonym_Norwegian,
            "sv" => LibraryStrings.LanguageExonym_Swedish,
            "fi" => LibraryStrings.LanguageExonym_Finnish,
            "pt" => LibraryStrings.LanguageExonym_Portuguese,
            "nl" => LibraryStrings.LanguageExonym_Dutch,
            "it" => LibraryStrings.LanguageExonym_Italian,
            "ja" => LibraryStrings.LanguageExonym_Japanese,
            "ko" => LibraryStrings.LanguageExonym_Korean,
            _ => null
        };

    /// <summary>
    /// Compares saved UI-language prefs after normalizing both tags (no/nb/nn -> nb).
    /// </summary>
    public static string NormalizeTag(string? tag) => MatchSupported(tag) ?? DefaultTag;

    /// <summary>
    /// True when our library pref file already stores <paramref name="selected"/> and, when the host
    /// reports a language, the host's saved setting stores it too.
    /// </summary>
    public static bool StoresMatch(string? librarySaved, string? hostSaved, string selected, bool hostReportsLanguage)
    {
        // Both sides are normalized, so an unsupported selection such as 'zh' normalizes to
        // DefaultTag and counts as matching an absent or unreadable library file.
        var wanted = NormalizeTag(selected);
        if (!string.Equals(NormalizeTag(librarySaved), wanted, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Without a host store, only the library file has to match.
        if (!hostReportsLanguage)
        {
            return true;
        }

        return HostAlreadySaved(hostSaved, wanted);
    }

    /// <summary>
    /// A null host value never matches, even when the selection normalizes to DefaultTag.
    /// </summary>
    public static bool HostAlreadySaved(string? hostSaved, string selected)
        => hostSaved is not null
           && string.Equals(NormalizeTag(hostSaved), NormalizeTag(selected), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Persists library prefs and the host's language setting together.
    /// </summary>
    public static string PersistPaired(string storageBaseName, string tag, Action<string>? persistHost)
    {
        var normalized = NormalizeTag(tag);
        // The host callback runs before the library file is written; if WriteSaved then throws,
        // the host store already holds the new tag.
        persistHost?.Invoke(normalized);
        WriteSaved(storageBaseName, normalized);
        // Mirrors the value into the live options only when they use the same storage base name
        // (case-insensitive), so a later StoresMatch sees the new host tag.
        if (PreviewBootstrap.IsConfigured
            && string.Equals(PreviewBootstrap.Options.StorageBaseName, storageBaseName, StringComparison.OrdinalIgnoreCase))
        {
            PreviewBootstrap.Options.HostUiLanguageTag = normalized;
        }

        return normalized;
    }

    public static void PersistAndRestart(string tag, Window? owner)
    {
        if (!PreviewBootstrap.IsConfigured)
        {
            return;
        }

        var options = PreviewBootstrap.Options;
        var hostPersists = options.PersistHostUiLanguage is not null;
        // Both stores already hold the choice, so nothing is written and no restart is offered.
        if (StoresMatch(ReadSaved(options.StorageBaseName), options.HostUiLanguageTag, tag, hostPersists))
        {
            return;
        }

        var title = LibraryStrings.Language_Title;
        var message = LibraryStrings.Language_RestartRequired;
        // Evaluated before PersistPaired, which overwrites HostUiLanguageTag; computed afterwards
        // it would always be true whenever the host persists. When the host already had the tag,
        // only the library file is updated and the restart prompt is skipped.
        var alreadyUpToDate = hostPersists && HostAlreadySaved(options.HostUiLanguageTag, tag);
        PersistPaired(options.StorageBaseName, tag, options.PersistHostUiLanguage);
        if (alreadyUpToDate)
        {
            return;
        }

        if (!LibraryMessageDialog.Confirm(owner, title, message))
        {
            return;
        }

        // A Win32Exception from the launch is ignored and an empty ProcessPath skips the launch,
        // yet Shutdown below still runs, so the app can close without starting a new instance.
        try
        {
            var executable = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(executable))
            {
                Process.Start(executable);
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }

        Application.Current?.Shutdown();
    }

    public static string NeutralTag(CultureInfo culture)
    {
        // Specific cultures reduce to their two-letter name, e.g. 'pt-BR' to 'pt', while neutral
        // cultures keep their name; every Norwegian neutral or specific form returns 'nb'.
        var tag = culture.IsNeutralCulture ? culture.Name : culture.TwoLetterISOLanguageName;
        if (tag.Equals("no", StringComparison.OrdinalIgnoreCase)
            || tag.Equals("nn", StringComparison.OrdinalIgnoreCase)
            || culture.Name.StartsWith("nb-", StringComparison.OrdinalIgnoreCase)
            || culture.Name.StartsWith("nn-", StringComparison.OrdinalIgnoreCase)
            || culture.Name.StartsWith("no-", StringComparison.OrdinalIgnoreCase))
        {
            return "nb";
        }

        return tag;
    }

    /// <summary>
    /// Per-user file under LocalApplicationData, one per storage base name, so hosts with different
    /// base names keep separate choices.
    /// </summary>
    public static string PreferencePath(string storageBaseName)
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            storageBaseName,
            "library-ui-language.txt");
}
