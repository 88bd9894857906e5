/*
 * Builds the library help page as one self-contained HTML document in a light or dark palette,
 * with its CSS inline. Build picks the palette, splices it into the stylesheet, and fills the body
 * from localized strings. Most of those strings go through nh for HTML encoding, and inline icon
 * glyphs are wrapped by ni. Section icons are private-use glyph characters drawn with a Segoe icon
 * font, except the folder icon, which is an inline SVG stroked in the current text color.
 */
using System.Net;

namespace GalroVik.Preview.Views;

/// <summary>Static help content for the unified library.</summary>
internal static class LibraryHelpHtml
{
    /// <summary>
    /// Returns the full page markup for the requested theme. The dark flag changes only the color
    /// variables below and the CSS color-scheme value; structure and text are the same in both
    /// themes. Nothing is cached, so every call rebuilds the whole string from LibraryStrings.
    /// </summary>
    public static string Build(bool dark)
    {
        // Each color variable feeds several CSS rules, so changing one value restyles all of them
        // together. For example, border draws the h2 underline, the card outline, the icon boxes
        // and the kbd/code frames.
        string bg = dark ? "#0f172a" : "#f8fafc";
        string card = dark ? "#1e293b" : "#ffffff";
        // Body text color, inherited by every element that has no color rule of its own.
        string text = dark ? "#e2e8f0" : "#0f172a";
        // Secondary text color, used for the lead paragraph and .tip text.
        string muted = dark ? "#94a3b8" : "#64748b";
        string border = dark ? "#334155" : "#e2e8f0";
        // The accent has no dark variant. It colors h3 headings and their icons, the numbered
        // .steps circles, and folder icons outside h2 and the legend.
        string accent = "#3b82f6";
        // A translucent tint of the accent placed behind icon boxes. Its alpha is 0.18 in dark
        // mode against 0.12 in light mode, so the tint is stronger on the darker background.
        string iconBg = dark ? "rgba(59,130,246,0.18)" : "rgba(59,130,246,0.12)";
        // Background for kbd and code spans.
        string code = dark ? "#0b1220" : "#f1f5f9";
        // Glyph color inside .ico boxes. h3 icons override it with the accent, and the folder
        // icons in h2 and the legend are set back to this value.
        string ico = dark ? "#e2e8f0" : "#1e293b";

        // This is a verbatim interpolated string. Doubled quotes produce a literal quote, and
        // doubled braces produce the literal CSS braces, so any new CSS rule needs {{ and }} or
        // its braces become an interpolation hole. Holes that contain string literals, such as the
        // folder SVG, are ordinary C# strings and escape quotes with a backslash instead. The SVG
        // strokes with currentColor, which is why the .ico-folder color rules decide its color in
        // each context.
        return $@"<!DOCTYPE html>
<html lang=""en"">
<head>
<meta charset=""utf-8""/>
<meta name=""viewport"" content=""width=device-width, initial-scale=1""/>
<style>
  :root {{ color-scheme: {(dark ? "dark" : "light")}; }}
  * {{ box-sizing: border-box; }}
  body {{
    margin: 0;
    font-family: ""Segoe UI"", system-ui, sans-serif;
    background: {bg};
    color: {text};
    line-height: 1.55;
  }}
  .wrap {{ max-width: 820px; margin: 0 auto; padding: 28px 28px 64px; }}
  h1 {{ font-size: 1.75rem; font-weight: 650; margin: 0 0 8px; letter-spacing: -0.02em; }}
  .lead {{ color: {muted}; font-size: 1.05rem; margin: 0 0 28px; }}
  h2 {{
    font-size: 1.1rem;
    font-weight: 650;
    margin: 28px 0 10px;
    padding-bottom: 6px;
    border-bottom: 1px solid {border};
    display: flex;
    align-items: center;
    gap: 10px;
  }}
  h3 {{
    font-size: 0.95rem;
    font-weight: 650;
    margin: 18px 0 6px;
    color: {accent};
    display: flex;
    align-items: center;
    gap: 8px;
  }}
  p, li {{ font-size: 0.95rem; }}
  p {{ margin: 0 0 10px; }}
  ul, ol {{ margin: 0 0 12px; padding-left: 1.25rem; }}
  li {{ margin: 0 0 6px; }}
  .card {{
    background: {card};
    border: 1px solid {border};
    border-radius: 12px;
    padding: 14px 16px;
    margin: 0 0 12px;
  }}
  .ico {{
    font-family: ""Segoe MDL2 Assets"", ""Segoe Fluent Icons"", sans-serif;
    font-size: 1.05em;
    font-weight: normal;
    line-height: 1;
    color: {ico};
    display: inline-flex;
    align-items: center;
    justify-content: center;
    width: 1.7em;
    height: 1.7em;
    border-radius: 8px;
    background: {iconBg};
    border: 1px solid {border};
    flex: 0 0 auto;
  }}
  h2 .ico {{ width: 1.85em; height: 1.85em; font-size: 1.1em; }}
  h3 .ico {{ width: 1.55em; height: 1.55em; font-size: 0.95em; color: {accent}; }}
  .ico-folder {{ color: {accent}; }}
  h2 .ico-folder, .legend .ico-folder {{ color: {ico}; }}
  .ico-folder svg {{ display: block; }}
  .inline-ico {{
    font-family: ""Segoe MDL2 Assets"", ""Segoe Fluent Icons"", sans-serif;
    font-size: 1em;
    vertical-align: -0.1em;
    margin: 0 2px;
  }}
  .legend {{
    display: grid;
    grid-template-columns: repeat(auto-fill, minmax(200px, 1fr));
    gap: 8px 12px;
    margin: 0;
    padding: 0;
    list-style: none;
  }}
  .legend li {{
    display: flex;
    align-items: center;
    gap: 8px;
    margin: 0;
    font-size: 0.9rem;
  }}
  .legend .ico {{ width: 1.6em; height: 1.6em; font-size: 0.9em; }}
  kbd, code {{
    font-family: Consolas, ""Cascadia Mono"", monospace;
    font-size: 0.85em;
    background: {code};
    border: 1px solid {border};
    border-radius: 6px;
    padding: 1px 6px;
  }}
  .tip {{ color: {muted}; font-size: 0.9rem; }}
  .steps {{ counter-reset: step; list-style: none; padding-left: 0; }}
  .steps li {{
    counter-increment: step;
    position: relative;
    padding-left: 2rem;
    margin-bottom: 10px;
  }}
  .steps li::before {{
    content: counter(step);
    position: absolute;
    left: 0;
    top: 0.1em;
    width: 1.4em;
    height: 1.4em;
    border-radius: 999px;
    background: {accent};
    color: white;
    font-size: 0.75rem;
    font-weight: 700;
    display: flex;
    align-items: center;
    justify-content: center;
  }}
</style>
</head>
<body>
<div class=""wrap"">
  <h1>{nh(Localization.LibraryStrings.Help_Title)}</h1>
  <p class=""lead"">
    {nh(Localization.LibraryStrings.Help_Lead)}
  </p>

  <h2>{nh(Localization.LibraryStrings.Help_BigPictureHeading)}</h2>
  <div class=""card"">
    <p>{nh(Localization.LibraryStrings.Help_BigPictureIntro)}</p>
    <ul class=""legend"">
      <li>{"<span class=\"ico ico-folder\" aria-hidden=\"true\"><svg viewBox=\"0 0 18 16\" width=\"15\" height=\"13\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.55\" stroke-linejoin=\"round\" stroke-linecap=\"round\"><path d=\"M1.5 6.2V4.2h4.7l1.4-1.6H16.5V6.2M1.5 6.2h15v7.6h-15z\"/></svg></span>"} {nh(Localization.LibraryStrings.Help_SectionFiles)}</li>
      <li><span class=""ico"" aria-hidden=""true"">{"\uE721"}</span> {nh(Localization.LibraryStrings.Help_SectionSearch)}</li>
      <li><span class=""ico"" aria-hidden=""true"">{"\uE8EC"}</span> {nh(Localization.LibraryStrings.Help_SectionTags)}</li>
      <li><span class=""ico"" aria-hidden=""true"">{"\uE735"}</span> {nh(Localization.LibraryStrings.Help_SectionBookmarks)}</li>
      <li><span class=""ico"" aria-hidden=""true"">{"\uE9D9"}</span> {nh(Localization.LibraryStrings.Help_SectionGraph)}</li>
      <li><span class=""ico"" aria-hidden=""true"">{"\uE707"}</span> {nh(Localization.LibraryStrings.Help_SectionMap)}</li>
      <li><span class=""ico"" aria-hidden=""true"">{"\uE8AF"}</span> {nh(Localization.LibraryStrings.Help_LegendProperties)}</li>
      <li><span class=""ico"" aria-hidden=""true"">{"\uE713"}</span> {nh(Localization.LibraryStrings.Help_LegendSettings)}</li>
      <li><span class=""ico"" aria-hidden=""true"">{"\uE897"}</span> {nh(Localization.LibraryStrings.Help_LegendHelp)}</li>
    </ul>
  </div>

  <h2>{nh(Localization.LibraryStrings.Help_LeftSidebarHeading)}</h2>

  <h3>{"<span class=\"ico ico-folder\" aria-hidden=\"true\"><svg viewBox=\"0 0 18 16\" width=\"15\" height=\"13\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.55\" stroke-linejoin=\"round\" stroke-linecap=\"round\"><path d=\"M1.5 6.2V4.2h4.7l1.4-1.6H16.5V6.2M1.5 6.2h15v7.6h-15z\"/></svg></span>"} {nh(Localization.LibraryStrings.Help_SectionFiles)}</h3>
  <div class=""card"">
    <p>{nh(Localization.LibraryStrings.Help_FilesIntro)}</p>
    <ul>
      <li>{nh(Localization.LibraryStrings.Help_FilesItem1)}</li>
      <li>{nh(Localization.LibraryStrings.Help_FilesItem2)}</li>
      <li>{Localization.LibraryStrings.Help_FilesItem3}</li>
      <li>{nh(Localization.LibraryStrings.Help_FilesItem4)}</li>
      <li>{Localization.LibraryStrings.Help_FilesItem5}</li>
    </ul>
  </div>

  <h3><span class=""ico"" aria-hidden=""true"">{"\uE721"}</span> {nh(Localization.LibraryStrings.Help_SectionSearch)}</h3>
  <div class=""card"">
    <p>{nh(Localization.LibraryStrings.Help_SearchIntro)}</p>
    <ul>
      <li>{Localization.LibraryStrings.Help_SearchItem1}</li>
      <li>{Localization.LibraryStrings.Help_SearchItem2}</li>
      <li>{Localization.LibraryStrings.Help_SearchItem3}</li>
      <li>{nh(Localization.LibraryStrings.Help_SearchItem4)}</li>
      <li>{nh(Localization.LibraryStrings.Help_SearchItem5)}</li>
      <li>{nh(Localization.LibraryStrings.Help_SearchItem6)}</li>
      <li>{Localization.LibraryStrings.Help_SearchItem7}</li>
    </ul>
  </div>

  <h3><span class=""ico"" aria-hidden=""true"">{"\uE8EC"}</span> {nh(Localization.LibraryStrings.Help_SectionTags)}</h3>
  <div class=""card"">
    <p>{nh(Localization.LibraryStrings.Help_TagsIntro)}</p>
    <ul>
      <li>{nh(Localization.LibraryStrings.Help_TagsItem1)}</li>
      <li>{nh(Localization.LibraryStrings.Help_TagsItem2)}</li>
      <li>{nh(Localization.LibraryStrings.Help_TagsItem3)}</li>
    </ul>
  </div>

  <h3><span class=""ico"" aria-hidden=""true"">{"\uE735"}</span> {nh(Localization.LibraryStrings.Help_SectionBookmarks)}</h3>
  <div class=""card"">
    <p>{nh(Localization.LibraryStrings.Help_BookmarksIntro)}</p>
    <ul>
      <li>{Localization.LibraryStrings.Help_BookmarksItem1}</li>
      <li>{Localization.LibraryStrings.Help_BookmarksItem2}</li>
      <li>{Localization.LibraryStrings.Help_BookmarksItem3}</li>
      <li>{Localization.LibraryStrings.Help_BookmarksItem4}</li>
      <li>{nh(Localization.LibraryStrings.Help_BookmarksItem5)}</li>
    </ul>
  </div>

  <h2>{nh(Localization.LibraryStrings.Help_CenterHeading)}</h2>
  <div class=""card"">
    <ul>
      <li>{nh(Localization.LibraryStrings.Help_CenterItem1)}</li>
      <li>{nh(Localization.LibraryStrings.Help_CenterItem2)}</li>
      <li>{Localization.LibraryStrings.Help_CenterItem3}</li>
      <li>{Localization.LibraryStrings.Help_CenterItem4}</li>
      <li>{Localization.LibraryStrings.Help_CenterItem5}</li>
    </ul>
  </div>

  <h2><span class=""ico"" aria-hidden=""true"">{"\uE8AF"}</span> {nh(Localization.LibraryStrings.Help_PropertiesHeading)}</h2>
  <div class=""card"">
    <p>{nh(Localization.LibraryStrings.Help_PropertiesIntro)}</p>
    <ul>
      <li>{Localization.LibraryStrings.Format(nh(Localization.LibraryStrings.Help_PropertiesItem1), ni("\uE8AF"))}</li>
      <li>{nh(Localization.LibraryStrings.Help_PropertiesItem2)}</li>
      <li>{nh(Localization.LibraryStrings.Help_PropertiesItem3)}</li>
    </ul>
  </div>

  <h2><span class=""ico"" aria-hidden=""true"">{"\uE9D9"}</span> {nh(Localization.LibraryStrings.Help_SectionGraph)}</h2>
  <div class=""card"">
    <p>{nh(Localization.LibraryStrings.Help_GraphIntro)}</p>
    <ul>
      <li>{Localization.LibraryStrings.Format(nh(Localization.LibraryStrings.Help_GraphItem1), ni("\uE9D9"))}</li>
      <li>{Localization.LibraryStrings.Help_GraphItem2}</li>
      <li>{nh(Localization.LibraryStrings.Help_GraphItem3)}</li>
    </ul>
  </div>

  <h2><span class=""ico"" aria-hidden=""true"">{"\uE707"}</span> {nh(Localization.LibraryStrings.Help_SectionMap)}</h2>
  <div class=""card"">
    <p>{nh(Localization.LibraryStrings.Help_MapIntro)}</p>
    <ul>
      <li>{Localization.LibraryStrings.Format(nh(Localization.LibraryStrings.Help_MapItem1), ni("\uE707"))}</li>
      <li>{nh(Localization.LibraryStrings.Help_MapItem2)}</li>
    </ul>
  </div>

  <h2>{nh(Localization.LibraryStrings.Help_ShortcutsHeading)}</h2>
  <div class=""card"">
    <ul>
      <li>{Localization.LibraryStrings.Help_ShortcutFind}</li>
      <li>{Localization.LibraryStrings.Help_ShortcutSearch}</li>
      <li>{nh(Localization.LibraryStrings.Help_ShortcutMaximize)}</li>
      <li>{Localization.LibraryStrings.Help_ShortcutEsc}</li>
    </ul>
  </div>

  <h2>{nh(Localization.LibraryStrings.Help_TipsHeading)}</h2>
  <div class=""card"">
    <ol>
      <li>{Localization.LibraryStrings.Help_Tip1}</li>
      <li>{nh(Localization.LibraryStrings.Help_Tip2)}</li>
      <li>{nh(Localization.LibraryStrings.Help_Tip3)}</li>
      <li>{nh(Localization.LibraryStrings.Help_Tip4)}</li>
      <li>{nh(Localization.LibraryStrings.Help_Tip5)}</li>
    </ol>
  </div>
</div>
</body>
</html>";
    }

    /// <summary>
    /// HTML-encodes a localized string so that characters such as &lt; and &amp; appear as text.
    /// Strings inserted without nh go into the page verbatim, so any tags they contain render as
    /// markup; wrapping one of them in nh would show those tags as literal text. In the Format
    /// calls the template is encoded first and the ni span is substituted afterwards, which keeps
    /// the span's own tags intact. HtmlEncode leaves braces and digits untouched, so brace-based
    /// placeholders in the template survive encoding.
    /// </summary>
    internal static string nh(string text) => WebUtility.HtmlEncode(text);

    /// <summary>Wraps a glyph in the inline-icon span for use inside running paragraph
    /// text.</summary>
    internal static string ni(string glyph) => "<span class=\"inline-ico\" aria-hidden=\"true\">" + glyph + "</span>";
}
