// Stand-in for the NuGet package XlsxToHtmlConverter (not served here): only Converter.Convert and the
// ConverterConfiguration members OfficeHtmlPreview sets. It reads the workbook through DocumentFormat.OpenXml
// and writes each sheet as an HTML table (cell text, column widths), with the sheet's pictures and the text
// of its shapes when asked.
using System.IO;
using System.Net;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace XlsxToHtmlConverter;

public sealed class ConverterConfiguration
{
    public string HtmlTitle { get; set; } = "Title";
    public bool ConvertPictures { get; set; } = true;
    public bool ConvertShapes { get; set; } = true;
    public bool UseHtmlFragment { get; set; }
    public bool UseHtmlProportionalWidths { get; set; } = true;
}

public static class Converter
{
    /// <summary>Writes UTF-8 HTML to <paramref name="output"/>; progress gets each finished sheet's 1-based number.</summary>
    public static void Convert(Stream input, Stream output, ConverterConfiguration config, IProgress<int>? progress)
    {
        using var document = SpreadsheetDocument.Open(input, false);
        var workbookPart = document.WorkbookPart ?? throw new InvalidDataException("The workbook has no workbook part.");
        var shared = workbookPart.SharedStringTablePart?.SharedStringTable;
        var html = new StringBuilder();
        if (!config.UseHtmlFragment)
            html.Append("<!DOCTYPE html><html><head><meta charset=\"UTF-8\"/><title>")
                .Append(WebUtility.HtmlEncode(config.HtmlTitle))
                .Append("</title><style>table{border-collapse:collapse;table-layout:fixed}td{border:1px solid #ccc;padding:2px 4px;white-space:pre-wrap}</style></head><body>");

        var number = 0;
        foreach (var sheet in workbookPart.Workbook?.Sheets?.Elements<Sheet>() ?? [])
        {
            number++;
            html.Append("<h3>").Append(WebUtility.HtmlEncode(sheet.Name?.Value ?? "Sheet" + number)).Append("</h3>");
            if (sheet.Id?.Value is { } id && workbookPart.GetPartById(id) is WorksheetPart worksheetPart)
                WriteSheet(html, worksheetPart, shared, config);
            progress?.Report(number);
        }

        if (!config.UseHtmlFragment)
            html.Append("</body></html>");
        var bytes = Encoding.UTF8.GetBytes(html.ToString());
        output.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// This stub writes only cell text, column widths, pictures and shape text, dropping cell
    /// styles and merged ranges, which the XlsxToHtmlConverter package converts.
    /// </summary>
    private static void WriteSheet(StringBuilder html, WorksheetPart part, SharedStringTable? shared, ConverterConfiguration config)
    {
        var rows = new SortedDictionary<int, SortedDictionary<int, string>>();
        var width = 0;
        foreach (var row in part.Worksheet?.GetFirstChild<SheetData>()?.Elements<Row>() ?? [])
        {
            var rowIndex = (int)(row.RowIndex?.Value ?? (uint)(rows.Count + 1));
            var cells = new SortedDictionary<int, string>();
            var next = 1;
            foreach (var cell in row.Elements<Cell>())
            {
                var column = ColumnNumber(cell.CellReference?.Value) ?? next;
                next = column + 1;
                cells[column] = CellText(cell, shared);
                width = Math.Max(width, column);
            }
            rows[rowIndex] = cells;
        }

        html.Append("<table>");
        if (width > 0)
        {
            // Column widths are in characters; about 7 pixels each.
            var widths = new double[width];
            for (var c = 1; c <= width; c++)
                widths[c - 1] = part.Worksheet?.GetFirstChild<Columns>()?.Elements<Column>()
                    .FirstOrDefault(col => col.Min?.Value <= c && c <= col.Max?.Value)?.Width?.Value ?? 8.43;
            var total = widths.Sum();
            html.Append("<colgroup>");
            foreach (var w in widths)
                html.Append(config.UseHtmlProportionalWidths
                    ? FormattableString.Invariant($"<col style=\"width:{w / total * 100:0.##}%\"/>")
                    : FormattableString.Invariant($"<col style=\"width:{w * 7:0}px\"/>"));
            html.Append("</colgroup>");
        }
        // Blank rows between filled ones keep their place.
        for (var r = rows.Count == 0 ? 1 : rows.Keys.First(); rows.Count > 0 && r <= rows.Keys.Last(); r++)
        {
            var cells = rows.GetValueOrDefault(r) ?? [];
            html.Append("<tr>");
            for (var c = 1; c <= width; c++)
                html.Append("<td>").Append(WebUtility.HtmlEncode(cells.GetValueOrDefault(c, ""))).Append("</td>");
            html.Append("</tr>");
        }
        html.Append("</table>");

        if (part.DrawingsPart is not { } drawings)
            return;
        if (config.ConvertPictures)
            foreach (var picture in drawings.WorksheetDrawing?.Descendants<Xdr.Picture>() ?? [])
            {
                var embed = picture.BlipFill?.Blip?.Embed?.Value;
                if (embed is null || drawings.GetPartById(embed) is not ImagePart image)
                    continue;
                using var stream = image.GetStream(FileMode.Open, FileAccess.Read);
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                html.Append("<p><img src=\"data:").Append(image.ContentType).Append(";base64,")
                    .Append(System.Convert.ToBase64String(buffer.ToArray())).Append("\"/></p>");
            }
        if (config.ConvertShapes)
            foreach (var shape in drawings.WorksheetDrawing?.Descendants<Xdr.Shape>() ?? [])
            {
                var text = string.Concat(shape.Descendants<DocumentFormat.OpenXml.Drawing.Text>().Select(t => t.Text));
                if (text.Length > 0)
                    html.Append("<p class=\"shape\">").Append(WebUtility.HtmlEncode(text)).Append("</p>");
            }
    }

    private static int? ColumnNumber(string? reference)
    {
        var number = 0;
        foreach (var ch in reference ?? "")
        {
            if (!char.IsLetter(ch))
                break;
            number = number * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
        }
        return number > 0 ? number : null;
    }

    private static string CellText(Cell cell, SharedStringTable? shared)
    {
        var type = cell.DataType?.Value;
        if (type == CellValues.InlineString)
            return cell.InlineString?.InnerText ?? "";
        var raw = cell.CellValue?.InnerText ?? "";
        if (type == CellValues.SharedString && shared is not null && int.TryParse(raw, out var index))
            return shared.Elements<SharedStringItem>().ElementAtOrDefault(index)?.InnerText ?? "";
        if (type == CellValues.Boolean)
            return raw == "1" ? "TRUE" : "FALSE";
        return raw;
    }
}
