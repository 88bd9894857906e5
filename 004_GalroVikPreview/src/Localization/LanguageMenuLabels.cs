/*
 * Builds the labels of a language menu from short language tags. Each entry shows the language's
 * own name from Endonym, followed after Separator by its translated name when one is supplied,
 * while the current language shows only its own name. ExonymResourceKey names the resource that
 * holds the translated name, the delegate overload of Format reads it, and NeutralTag reduces a
 * CultureInfo to the tag form these lookups use.
 */
using System.Collections.Generic;
using System.Globalization;

namespace GalroVik.Preview.Localization;

public static class LanguageMenuLabels
{
    public const string Separator = " — ";

    /// <summary>
    /// Keys ignore case, so "PT-br" finds the Brazilian entry; Endonym falls back to the tag text
    /// itself for any tag not listed here.
    /// </summary>
    private static readonly Dictionary<string, string> Endonyms =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = "English",
            ["es"] = "Español",
            ["fr"] = "Français",
            ["de"] = "Deutsch",
            ["da"] = "Dansk",
            ["nb"] = "Norsk",
            ["sv"] = "Svenska",
            ["fi"] = "Suomi",
            ["pt"] = "Português",
            ["pt-BR"] = "Português (Brasil)",
            ["nl"] = "Nederlands",
            ["it"] = "Italiano",
            ["ja"] = "日本語",
            ["ko"] = "한국어"
        };

    public static string Endonym(string tag) =>
        Endonyms.TryGetValue(tag, out var endonym) ? endonym : tag;

    /// <summary>
    /// Lower-casing first lets any casing match; "pt" and "pt-BR" share one key, and an unlisted
    /// tag gives null.
    /// </summary>
    public static string? ExonymResourceKey(string tag) => tag.ToLowerInvariant() switch
    {
        "en" => "LanguageExonym_English",
        "es" => "LanguageExonym_Spanish",
        "fr" => "LanguageExonym_French",
        "de" => "LanguageExonym_German",
        "da" => "LanguageExonym_Danish",
        "nb" => "LanguageExonym_Norwegian",
        "sv" => "LanguageExonym_Swedish",
        "fi" => "LanguageExonym_Finnish",
        "pt" or "pt-br" => "LanguageExonym_Portuguese",
        "nl" => "LanguageExonym_Dutch",
        "it" => "LanguageExonym_Italian",
        "ja" => "LanguageExonym_Japanese",
        "ko" => "LanguageExonym_Korean",
        _ => null
    };

    public static string Format(string tag, string currentTag, string? exonym)
    {
        var endonym = Endonym(tag);

        if (IsCurrent(tag, currentTag))
            return endonym;

        // A blank exonym, or one spelled exactly like the endonym, gives the bare endonym;
        // otherwise tag "de", current "en" and exonym "German" give "Deutsch — German".
        if (string.IsNullOrWhiteSpace(exonym) ||
            string.Equals(endonym, exonym, System.StringComparison.Ordinal))
        {
            return endonym;
        }

        return endonym + Separator + exonym;
    }

    public static string Format(string tag, string currentTag, System.Func<string, string?> readResource)
    {
        var key = ExonymResourceKey(tag);
        // For an unlisted tag readResource is not called, so the label is just the tag text.
        var exonym = key is null ? null : readResource(key);
        return Format(tag, currentTag, exonym);
    }

    /// <summary>
    /// A null or empty value on either side is never current.
    /// </summary>
    public static bool IsCurrent(string tag, string currentTag) =>
        !string.IsNullOrEmpty(tag) &&
        !string.IsNullOrEmpty(currentTag) &&
        string.Equals(tag, currentTag, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps a culture to its neutral language tag the way the app's menu and
    /// resource fallback chain classify languages.
    /// </summary>
    public static string NeutralTag(CultureInfo culture)
    {
        if (string.IsNullOrEmpty(culture.Name) || Equals(culture, CultureInfo.InvariantCulture))
            return "en";

        // Checked before reducing to two letters, which would otherwise turn "pt-BR" into "pt".
        if (culture.Name.StartsWith("pt-BR", System.StringComparison.OrdinalIgnoreCase))
            return "pt-BR";

        var neutral = culture.IsNeutralCulture ? culture.Name : culture.TwoLetterISOLanguageName;

        // All Norwegian forms merge into the single "nb" entry, so "nn-NO" gives "nb".
        if (neutral.Equals("no", System.StringComparison.OrdinalIgnoreCase) ||
            neutral.Equals("nn", System.StringComparison.OrdinalIgnoreCase) ||
            culture.Name.StartsWith("nb-", System.StringComparison.OrdinalIgnoreCase) ||
            culture.Name.StartsWith("nn-", System.StringComparison.OrdinalIgnoreCase) ||
            culture.Name.StartsWith("no-", System.StringComparison.OrdinalIgnoreCase))
        {
            return "nb";
        }

        return neutral.ToLowerInvariant();
    }
}
