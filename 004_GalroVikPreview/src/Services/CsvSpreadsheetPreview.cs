/*
 * Builds standalone themed HTML preview pages for tabular data. BuildDocument parses CSV through
 * CsvGrid, renders a capped table with BuildGrid and wraps it in BuildShell. BuildSwitchedDocument
 * places several prebuilt tables behind tab buttons driven by a small inline script, also inside
 * BuildShell. Text taken from the data is HTML-encoded, while panel Html and bodyHtml are inserted
 * as given.
 */
using System.Net;
using System.Text;
using GalroVik.Preview.Localization;

namespace GalroVik.Preview.Services;

/// <summary>One sheet or table of a switched spreadsheet page: its tab name, table HTML and meta line.</summary>
internal sealed record SheetPanel(string Name, string Html, string Meta);

/// <summary>The table HTML of a grid and how much of it was shown (row 0 is the header).</summary>
internal sealed record CsvGridHtml(string Html, int ShownDataRows, int ShownColumns);

/// <summary>
/// Themed HTML table pages for CSV, and the shell with a sheet switcher that the XLSX and SQLite previews fill.
/// </summary>
internal static class CsvSpreadsheetPreview
{
    public static string BuildDocument(string raw, string title, string relativePath, bool dark, int maxRows, int maxColumns)
    {
        var rows = CsvGrid.ParseRows(raw ?? "");
        // Empty or null input parses to no rows, so the page shows a no-rows note and an empty
        // meta line instead of a table.
        if (rows.Count == 0)
            return BuildShell(title, relativePath, dark,
                $"<p class=\"empty\">{WebUtility.HtmlEncode(LibraryStrings.Csv_NoRows)}</p>",
                LibraryStrings.Csv_EmptyMeta, LibraryStrings.FileType_Spreadsheet);

        var grid = BuildGrid(rows, maxRows, maxColumns);
        // Row 0 is the header, so there is one fewer data row than parsed rows. The column count
        // is the widest row, since CSV rows can differ in length. Example: 501 parsed rows with
        // maxRows 101 shows 100 data rows; 500 > 100, so the truncation note is added.
        var dataRows = rows.Count - 1;
        var columns = rows.Max(r => r.Count);
        var meta = LibraryStrings.Format(LibraryStrings.Csv_Meta, dataRows, columns);
        if (dataRows > grid.ShownDataRows || columns > grid.ShownColumns)
            meta += " · " + LibraryStrings.Format(LibraryStrings.Csv_MetaTruncated, grid.ShownDataRows, grid.ShownColumns);
        return BuildShell(title, relativePath, dark, grid.Html, meta, LibraryStrings.FileType_Spreadsheet);
    }

    /// <summary>The first <paramref name="maxRows"/> rows (header included) and <paramref name="maxColumns"/> columns as a table.</summary>
    public static CsvGridHtml BuildGrid(IReadOnlyList<IReadOnlyList<string>> rows, int maxRows, int maxColumns)
    {
        // Negative limits clamp to zero. The width is taken from the shown rows only and then
        // capped, so rows past the limit do not widen the table.
        var shownRows = Math.Min(rows.Count, Math.Max(0, maxRows));
        var width = 0;
        for (var r = 0; r < shownRows; r++)
            width = Math.Max(width, rows[r].Count);
        width = Math.Min(width, Math.Max(0, maxColumns));

        var sb = new StringBuilder("<table class=\"grid\">");
        for (var r = 0; r < shownRows; r++)
        {
            // The header row goes in thead, and tbody opens just before row 1. It is closed after
            // the loop only when at least one data row was shown.
            if (r == 0)
                sb.Append("<thead>");
            else if (r == 1)
                sb.Append("<tbody>");
            var cell = r == 0 ? "th" : "td";
            // Each row begins with a row-number cell. It is empty in the header; otherwise it
            // holds r, which is the 1-based number of that data row.
            sb.Append("<tr><").Append(cell).Append(" class=\"rn\">").Append(r == 0 ? "" : r.ToString()).Append("</").Append(cell).Append('>');
            for (var c = 0; c < width; c++)
            {
                // Short rows are padded with empty cells so every shown row has the same width.
                var value = c < rows[r].Count ? rows[r][c] : "";
                sb.Append('<').Append(cell).Append('>').Append(WebUtility.HtmlEncode(value)).Append("</").Append(cell).Append('>');
            }
            sb.Append("</tr>");
            if (r == 0)
                sb.Append("</thead>");
        }
        if (shownRows > 1)
            sb.Append("</tbody>");
        sb.Append("</table>");
        // ShownDataRows leaves out the header and stays 0, not -1, when no rows are shown.
        return new CsvGridHtml(sb.ToString(), Math.Max(0, shownRows - 1), width);
    }

    /// <summary>A page of panels with one tab button per panel; only the chosen panel is shown.</summary>
    public static string BuildSwitchedDocument(
        string id,
        string switcherLabel,
        IReadOnlyList<SheetPanel> panels,
        string meta,
        string title,
        string relativePath,
        bool dark,
        string typeLabel)
    {
        var sb = new StringBuilder();
        // The first button gets class on and the first section has no hidden attribute, so panel 0
        // is visible before any click.
        sb.Append("<nav class=\"switcher\" id=\"").Append(WebUtility.HtmlEncode(id)).Append("\" aria-label=\"")
            .Append(WebUtility.HtmlEncode(switcherLabel)).Append("\"><span class=\"label\">")
            .Append(WebUtility.HtmlEncode(switcherLabel)).Append("</span>");
        for (var i = 0; i < panels.Count; i++)
            sb.Append("<button type=\"button\" data-panel=\"").Append(i).Append('"').Append(i == 0 ? " class=\"on\"" : "")
                .Append('>').Append(WebUtility.HtmlEncode(panels[i].Name)).Append("</button>");
        sb.Append("</nav>");
        for (var i = 0; i < panels.Count; i++)
            sb.Append("<section class=\"panel\" data-panel=\"").Append(i).Append('"').Append(i == 0 ? "" : " hidden")
                .Append("><div class=\"meta\">").Append(WebUtility.HtmlEncode(panels[i].Meta)).Append("</div>")
                .Append(panels[i].Html).Append("</section>");
        // Buttons and sections are paired through data-panel. A click marks only the clicked
        // button as on and hides every section whose index differs. Both queries cover every
        // switcher button and panel on the page.
        sb.Append("""
            <script>
            document.querySelectorAll('nav.switcher button').forEach(function (b) {
              b.addEventListener('click', function () {
                document.querySelectorAll('nav.switcher button').forEach(function (x) { x.classList.toggle('on', x === b); });
                document.querySelectorAll('section.panel').forEach(function (p) { p.hidden = p.dataset.panel !== b.dataset.panel; });
              });
            });
            </script>
            """);
        return BuildShell(title, relativePath, dark, sb.ToString(), meta, typeLabel);
    }

    /// <summary>The themed page: title, a meta line (type · path · meta) and the body.</summary>
    public static string BuildShell(string title, string relativePath, bool dark, string bodyHtml, string meta, string typeLabel)
    {
        // Two fixed palettes, chosen by dark. The colours are written straight into the style
        // sheet below.
        var bg = dark ? "#1a1d23" : "#fafafa";
        var fg = dark ? "#e5e7eb" : "#1f2937";
        var muted = dark ? "#9ca3af" : "#6b7280";
        var surface = dark ? "#111827" : "#f3f4f6";
        var line = dark ? "#374151" : "#d1d5db";
        var accent = dark ? "#60a5fa" : "#2563eb";

        var sb = new StringBuilder();
        // Title, type label, path and meta are HTML-encoded, but bodyHtml is appended as is, so it
        // has to be finished markup with its cell text already encoded.
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"/><title>").Append(WebUtility.HtmlEncode(title)).Append("</title><style>");
        sb.Append($"body{{font-family:Segoe UI,system-ui,sans-serif;margin:24px;color:{fg};background:{bg};}}");
        sb.Append("h1{font-size:1.4rem;margin:0 0 4px 0;}");
        sb.Append($".meta{{color:{muted};font-size:0.85rem;margin-bottom:12px;}} .empty{{color:{muted};}}");
        sb.Append($"table.grid{{border-collapse:collapse;font-size:0.88rem;}} th,td{{border:1px solid {line};padding:4px 8px;white-space:pre-wrap;vertical-align:top;}}");
        // Header cells stick to the top while the table scrolls, and row-number cells are muted
        // and right-aligned.
        sb.Append($"thead th{{background:{surface};position:sticky;top:0;text-align:left;}} .rn{{color:{muted};background:{surface};text-align:right;}}");
        sb.Append($".switcher{{display:flex;flex-wrap:wrap;gap:6px;align-items:center;margin-bottom:12px;}} .switcher .label{{color:{muted};margin-right:4px;}}");
        sb.Append($".switcher button{{border:1px solid {line};background:{surface};color:{fg};border-radius:6px;padding:4px 10px;cursor:pointer;}}");
        sb.Append($".switcher button.on{{border-color:{accent};color:{accent};}}");
        sb.Append("</style></head><body>");
        sb.Append("<h1>").Append(WebUtility.HtmlEncode(title)).Append("</h1>");
        sb.Append("<div class=\"meta\">").Append(WebUtility.HtmlEncode(typeLabel));
        // An empty path or meta is left out along with its separator, so the line can be just the
        // type label.
        if (!string.IsNullOrEmpty(relativePath))
            sb.Append(" · ").Append(WebUtility.HtmlEncode(relativePath));
        if (!string.IsNullOrEmpty(meta))
            sb.Append(" · ").Append(WebUtility.HtmlEncode(meta));
        sb.Append("</div>").Append(bodyHtml).Append("</body></html>");
        return sb.ToString();
    }
}
