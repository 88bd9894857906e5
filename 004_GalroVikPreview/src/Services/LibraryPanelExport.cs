using System.IO;
using System.Net;
using System.Text;

namespace GalroVik.Preview.Services;

/// <summary>Writes what a library panel shows (search hits) to a standalone HTML page or a CSV file.</summary>
internal static class LibraryPanelExport
{
    public static string SearchHitsToHtml(IReadOnlyList<LibrarySearchHit> hits, string query)
    {
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>")
          .Append(WebUtility.HtmlEncode(query))
          .Append("</title>\n<style>body{font-family:system-ui,sans-serif;margin:24px}li{margin:0 0 12px}")
          .Append(".path{color:#666;font-size:90%}.snippet{margin-top:2px}</style></head><body>\n<h1>")
          .Append(WebUtility.HtmlEncode(query))
          .Append("</h1>\n<ol>\n");
        foreach (var hit in hits)
        {
            sb.Append("<li><div class=\"title\">").Append(WebUtility.HtmlEncode(hit.Title)).Append("</div>")
              .Append("<div class=\"path\">").Append(WebUtility.HtmlEncode(hit.RelativePath)).Append("</div>")
              .Append("<div class=\"snippet\">").Append(WebUtility.HtmlEncode(hit.Snippet)).Append("</div></li>\n");
        }
        sb.Append("</ol>\n</body></html>\n");
        return sb.ToString();
    }

    public static string SearchHitsToCsv(IReadOnlyList<LibrarySearchHit> hits)
    {
        var sb = new StringBuilder("Title,RelativePath,Extension,Snippet\r\n");
        foreach (var hit in hits)
        {
            sb.Append(CsvField(hit.Title)).Append(',')
              .Append(CsvField(hit.RelativePath)).Append(',')
              .Append(CsvField(hit.Extension)).Append(',')
              .Append(CsvField(hit.Snippet)).Append("\r\n");
        }
        return sb.ToString();
    }

    /// <summary>UTF-8 with a byte order mark, so spreadsheet programs read non-ASCII text right.</summary>
    public static void WriteAllText(string path, string content) =>
        File.WriteAllText(path, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

    private static string CsvField(string? value)
    {
        value ??= "";
        return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }
}
