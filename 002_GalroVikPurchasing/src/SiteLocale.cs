using System.Globalization;

namespace GalroVik.Purchasing;

/// <summary>Points a website address at the site's pages for the UI language.</summary>
public static class SiteLocale
{
    /// <summary>
    /// English (and the invariant culture) keep the address as given; any other language gets its
    /// two-letter code as the first path segment, e.g. https://site/de/page.
    /// </summary>
    public static string Prefix(string url, CultureInfo? culture)
    {
        var language = (culture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName;
        if (language is "en" or "iv" || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return url;

        return new UriBuilder(uri) { Path = "/" + language + uri.AbsolutePath }.Uri.AbsoluteUri;
    }
}
