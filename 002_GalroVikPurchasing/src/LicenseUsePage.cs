/*
 * Builds the HTML for the personal-or-commercial choice. The product is first mapped to its
 * personal form, which picks the title and body texts and the bundle or single-key notes. The two
 * cards then show the personal price and the price of the matching commercial product. Each card
 * is a button that calls the page's pick script, and that script posts the audience through the
 * WebView2 message channel. Every text taken from strings or options is HTML-encoded through E.
 */
using System.Net;
using GalroVik.Purchasing.Localization;

namespace GalroVik.Purchasing;

/// <summary>
/// The page PurchaseWindow shows before checkout to ask whether the licence is for personal or
/// commercial use. A pick posts <c>{"audience":"personal"|"commercial"}</c> as a string web message.
/// </summary>
internal static class LicenseUsePage
{
    public static string Build(CheckoutProduct product)
    {
        // Works from the personal form whichever variant was passed in. The commercial card's
        // price is derived back from it with ForAudience, so both cards always appear.
        var personal = CheckoutCatalog.ToPersonal(product);
        var bothKeys = CheckoutCatalog.IssuesBothKeys(personal);
        // Any product other than PlusBundle or PlusAddon falls through to the Standard texts.
        var (title, personalBody, commercialBody) = personal switch
        {
            CheckoutProduct.PlusBundle => (Strings.LicenseUse_PlusBundleTitle, Strings.LicenseUse_PlusPersonalBody, Strings.LicenseUse_PlusCommercialBody),
            CheckoutProduct.PlusAddon => (Strings.LicenseUse_PlusAddonTitle, Strings.LicenseUse_PlusAddonPersonalBody, Strings.LicenseUse_PlusAddonCommercialBody),
            _ => (Strings.LicenseUse_StandardTitle, Strings.LicenseUse_StandardPersonalBody, Strings.LicenseUse_StandardCommercialBody),
        };

        var personalCard = Card("personal", Strings.LicenseUse_ForMe, Strings.LicenseUse_ForMeSub, personalBody,
            bothKeys ? Strings.LicenseUse_NotePersonalBundle : Strings.LicenseUse_NotePersonal,
            PurchaseFlow.PriceDisplay(personal));
        var commercialCard = Card("commercial", Strings.LicenseUse_ForWork, Strings.LicenseUse_ForWorkSub, commercialBody,
            bothKeys ? Strings.LicenseUse_NoteCommercialBundle : Strings.LicenseUse_NoteCommercial,
            PurchaseFlow.PriceDisplay(CheckoutCatalog.ForAudience(personal, commercial: true)));

        // In a $$ raw string, interpolation needs double braces. That is why the single braces of
        // the CSS and the script stay as literal text.
        return $$"""
            <!DOCTYPE html>
            <html><head><meta charset="utf-8"><title>{{E(title)}}</title>
            <style>
            body{font-family:"Segoe UI",sans-serif;margin:32px;color:#1b1b1b}
            .step{color:#616161;margin:0}.cards{display:flex;gap:16px}
            button{flex:1;text-align:left;padding:16px;border:1px solid #c8c8c8;border-radius:8px;background:#fff;cursor:pointer;font:inherit}
            button:hover,button:focus{border-color:#0067c0}.sub,.note,.secure{color:#616161}.price{font-size:1.3em;font-weight:600}
            </style></head><body>
            <p class="step">{{E(Strings.LicenseUse_Step)}}</p>
            <h1>{{E(title)}}</h1>
            <h2>{{E(Strings.LicenseUse_WhoFor)}}</h2>
            <div class="cards">{{personalCard}}{{commercialCard}}</div>
            <p class="secure">{{E(Strings.LicenseUse_Secure)}}</p>
            <script>function pick(a){window.chrome.webview.postMessage(JSON.stringify({audience:a}));}</script>
            </body></html>
            """;
    }

    /// <summary>
    /// audience goes into the onclick attribute without encoding. It is only ever one of the two
    /// literals "personal" and "commercial" passed above.
    /// </summary>
    private static string Card(string audience, string heading, string sub, string body, string note, string? price) =>
        $"""<button onclick="pick('{audience}')"><strong>{E(heading)}</strong><div class="sub">{E(sub)}</div><p>{E(body)}</p><div class="price">{E(price)}</div><p class="note">{E(note)}</p></button>""";

    /// <summary>
    /// Null becomes empty text, so a missing value renders nothing instead of failing the encode.
    /// </summary>
    private static string E(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);
}
