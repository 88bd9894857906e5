/*
 * Localizes the labels of two Explorer context-menu entries for the current user: one for files
 * with the .wpd extension and one for directories. Apply reduces the culture to a two-letter
 * language code, builds each label from a per-language phrase table with English as the fallback,
 * and writes it under HKCU\Software\Classes. It then tells the shell that associations changed.
 * Registry and access failures are swallowed, so a language switch never fails because of the
 * menu.
 */
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;

namespace JalmeTra.App.Localization;

internal static class ExplorerMenu
{
    /// <summary>
    /// The SHCNE_ASSOCCHANGED event ID, which makes Explorer re-read file associations so the new
    /// labels appear without a restart.
    /// </summary>
    private const int AssocChanged = 0x08000000;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    public static void Apply(CultureInfo culture)
    {
        var language = Neutral(culture);
        // If the first Write throws, the second Write and the shell notification are both skipped,
        // because they share this try block.
        try
        {
            Write(@"Software\Classes\.wpd\shell\ConvertWithWPD", ConvertWith(language, "WPD Converter"));
            Write(@"Software\Classes\Directory\shell\ConvertWPDFiles", ConvertFilesWith(language, "WPD", "WPD Converter"));
            SHChangeNotify(AssocChanged, 0, IntPtr.Zero, IntPtr.Zero);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException or IOException) { }
    }

    private static void Write(string relativeKey, string text)
    {
        // CreateSubKey opens the key or creates it, so the first run sets up the verb keys.
        using var key = Registry.CurrentUser.CreateSubKey(relativeKey);
        if (key is null) return;
        // The same text goes into the default value and MUIVerb, so Explorer shows this label
        // whichever value it reads.
        key.SetValue("", text);
        key.SetValue("MUIVerb", text);
    }

    private static string Neutral(CultureInfo culture)
    {
        var value = culture.TwoLetterISOLanguageName;
        // Both Norwegian codes map to the Bokmål entry. For example, nn-NO gives "nn", which
        // becomes "nb" and produces "Konverter med …".
        if (value.Equals("no", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("nn", StringComparison.OrdinalIgnoreCase)) return "nb";
        return value.ToLowerInvariant();
    }

    /// <summary>
    /// Any language code not listed, such as "ru", falls through to the English phrase.
    /// </summary>
    private static string ConvertWith(string lang, string product) => lang switch
    {
        "es" => $"Convertir con {product}",
        "fr" => $"Convertir avec {product}",
        "de" => $"Mit {product} konvertieren",
        "da" => $"Konvertér med {product}",
        "nb" => $"Konverter med {product}",
        "sv" => $"Konvertera med {product}",
        "fi" => $"Muunna ohjelmalla {product}",
        "pt" => $"Converter com {product}",
        "nl" => $"Converteren met {product}",
        "it" => $"Converti con {product}",
        "ja" => $"{product} で変換",
        "ko" => $"{product}로 변환",
        _ => $"Convert with {product}"
    };

    private static string ConvertFilesWith(string lang, string kind, string product) => lang switch
    {
        "es" => $"Convertir archivos {kind} con {product}",
        "fr" => $"Convertir les fichiers {kind} avec {product}",
        "de" => $"{kind}-Dateien mit {product} konvertieren",
        "da" => $"Konvertér {kind}-filer med {product}",
        "nb" => $"Konverter {kind}-filer med {product}",
        "sv" => $"Konvertera {kind}-filer med {product}",
        "fi" => $"Muunna {kind}-tiedostot ohjelmalla {product}",
        "pt" => $"Converter ficheiros {kind} com {product}",
        "nl" => $"{kind}-bestanden converteren met {product}",
        "it" => $"Converti i file {kind} con {product}",
        "ja" => $"{product} で {kind} ファイルを変換",
        "ko" => $"{product}로 {kind} 파일 변환",
        _ => $"Convert {kind} files with {product}"
    };
}
