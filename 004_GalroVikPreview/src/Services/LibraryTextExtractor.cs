/*
 * Turns library files into plain text for full-text indexing, picking an extractor by file
 * extension. TryExtract is the single entry point: it checks the extension against
 * IndexableExtensions, dispatches to a format-specific extractor, and turns any exception into a
 * null result plus an error message. Each extractor funnels its output through Truncate, so
 * results are capped at MaxExtractChars. Most of them also pass it through CollapseWhitespace.
 * Spreadsheet, slide and database extractors stop early once their buffer reaches the cap, so very
 * large files are not fully read into text.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig;

namespace GalroVik.Preview.Services;

/// <summary>
/// Extracts plain text from library entries for FTS.
/// </summary>
internal static class LibraryTextExtractor
{
    /// <summary>
    /// Character cap for any extracted text: 256 * 1024 = 262,144 characters.
    /// </summary>
    const int MaxExtractChars = 256 * 1024;
    /// <summary>
    /// Per-sheet row limit for .xlsx; it is also passed to the SQLite reader as its row limit.
    /// </summary>
    const int MaxSpreadsheetRows = 2000;
    /// <summary>
    /// Sheet limit for .xlsx; it is also passed to the SQLite reader as its table limit.
    /// </summary>
    const int MaxSpreadsheetSheets = 20;

    /// <summary>
    /// Extensions TryExtract will attempt; lookups ignore case, so ".PDF" matches ".pdf". Each
    /// entry includes the leading dot, as Path.GetExtension returns it.
    /// </summary>
    public static readonly HashSet<string> IndexableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".md", ".txt", ".html", ".htm", ".pdf", ".csv", ".tex", ".ltx",
        ".docx", ".xlsx", ".rtf", ".odt", ".pptx", ".ods", ".xls", ".epub", ".sqlite", ".db",
        ".jpg", ".jpeg", ".jfif", ".png", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".heic", ".heif", ".avif", ".ico",
        ".mp3", ".flac", ".wav", ".ogg", ".m4a", ".mp4", ".webm", ".mkv", ".srt", ".vtt",
    };

    /// <summary>
    /// A superset of IndexableExtensions that adds ".doc", ".ppt" and ".svg", which can be browsed
    /// but are never indexed.
    /// </summary>
    public static readonly HashSet<string> BrowseExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".md", ".txt", ".html", ".htm", ".pdf", ".docx", ".doc", ".rtf", ".odt", ".tex", ".ltx",
        ".epub", ".xlsx", ".xls", ".csv", ".ods", ".sqlite", ".db", ".pptx", ".ppt",
        ".jpg", ".jpeg", ".jfif", ".png", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".heic", ".heif", ".avif", ".ico", ".svg",
        ".mp3", ".flac", ".wav", ".ogg", ".m4a", ".mp4", ".webm", ".mkv", ".srt", ".vtt",
    };

    public static bool CanIndex(string extension) => IndexableExtensions.Contains(extension);

    public static bool CanBrowse(string extension) => BrowseExtensions.Contains(extension);

    /// <summary>
    /// Returns null with a null error when the extension is not indexable or the extractor finds
    /// nothing, and returns null with the exception message when extraction throws. Callers can
    /// tell those two cases apart only by checking error.
    /// </summary>
    public static string? TryExtract(string absolutePath, out string? error)
    {
        error = null;
        try
        {
            var ext = Path.GetExtension(absolutePath);
            if (!CanIndex(ext))
            {
                return null;
            }

            // The set lookup ignores case but the switch patterns are lowercase literals, so the
            // extension is lowered first. Image and audio/video checks come last and only apply
            // when no explicit case matched; anything neither helper claims yields null.
            return ext.ToLowerInvariant() switch
            {
                ".md" or ".txt" or ".tex" or ".csv" or ".ltx" => ReadTextFile(absolutePath),
                ".srt" => ReadTextFile(absolutePath),
                ".vtt" => ExtractVtt(absolutePath),
                ".htm" or ".html" => ExtractHtml(absolutePath),
                ".pdf" => ExtractPdf(absolutePath),
                ".docx" => ExtractDocx(absolutePath),
                ".xlsx" => ExtractXlsx(absolutePath),
                ".rtf" => ExtractRtf(absolutePath),
                ".odt" or ".ods" => ExtractOdf(absolutePath),
                ".pptx" => ExtractPptx(absolutePath),
                ".epub" => ExtractEpub(absolutePath),
                ".xls" => ExtractXlsViaLibreOffice(absolutePath),
                ".db" or ".sqlite" => ExtractSqlite(absolutePath),
                _ when LibraryImageMetadata.IsImage(ext) => ExtractImageAttributes(absolutePath),
                _ when LibraryMediaMetadata.IsAv(ext) => ExtractAvAttributes(absolutePath),
                _ => null
            };
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }

    static string ReadTextFile(string path)
    {
        var text = File.ReadAllText(path);
        return Truncate(text);
    }

    /// <summary>
    /// Keeps only cue text. The WEBVTT header, NOTE lines, timing lines containing "--&gt;",
    /// numeric cue identifiers such as "12", and blank lines are all dropped.
    /// </summary>
    static string ExtractVtt(string path)
    {
        var raw = File.ReadAllText(path);
        var sb = new StringBuilder();
        foreach (var line in raw.Split('\n'))
        {
            // Splitting on '\n' leaves a trailing '\r' on CRLF files, which would otherwise defeat
            // the blank-line and digits-only checks.
            var t = line.TrimEnd('\r');
            if (string.IsNullOrWhiteSpace(t)
                || t.StartsWith("WEBVTT", StringComparison.OrdinalIgnoreCase)
                || t.StartsWith("NOTE", StringComparison.OrdinalIgnoreCase)
                || t.Contains("-->", StringComparison.Ordinal)
                || Regex.IsMatch(t, @"^\d+$"))
            {
                continue;
            }
            sb.AppendLine(t);
        }
        return Truncate(CollapseWhitespace(sb.ToString()));
    }

    /// <summary>
    /// Returns null when no metadata was read or its SearchText is blank, so images without useful
    /// metadata are not indexed. Otherwise the file name without extension is combined with the
    /// metadata.
    /// </summary>
    static string? ExtractImageAttributes(string path)
    {
        var meta = LibraryImageMetadata.TryRead(path);
        if (meta == null || string.IsNullOrWhiteSpace(meta.SearchText))
        {
            return null;
        }

        var stem = Path.GetFileNameWithoutExtension(path) ?? "";
        var content = LibraryImageMetadata.BuildIndexContent(stem, meta);
        return Truncate(content);
    }

    static string? ExtractAvAttributes(string path)
    {
        var content = LibraryMediaMetadata.TryBuildIndexContent(path);
        return string.IsNullOrWhiteSpace(content) ? null : Truncate(content);
    }

    /// <summary>
    /// Appends each page's text on its own line. The cap is checked after appending, so the buffer
    /// may overshoot by up to one page before Truncate trims it.
    /// </summary>
    static string ExtractPdf(string path)
    {
        var sb = new StringBuilder();
        using var document = PdfDocument.Open(path);
        foreach (var page in document.GetPages())
        {
            sb.AppendLine(page.Text);
            if (sb.Length >= MaxExtractChars)
            {
                break;
            }
        }

        return Truncate(sb.ToString());
    }

    /// <summary>
    /// The document is opened read-only. All Text runs of a paragraph are joined with no separator,
    /// then a newline ends the paragraph.
    /// </summary>
    static string ExtractDocx(string path)
    {
        using var wordDoc = WordprocessingDocument.Open(path, false);
        var body = wordDoc.MainDocumentPart?.Document?.Body;
        if (body == null)
        {
            return "";
        }

        var sb = new StringBuilder();
        foreach (var para in body.Descendants<Paragraph>())
        {
            foreach (var text in para.Descendants<Text>())
            {
                sb.Append(text.Text);
            }
            sb.AppendLine();
            if (sb.Length >= MaxExtractChars)
            {
                break;
            }
        }

        return Truncate(CollapseWhitespace(sb.ToString()));
    }

    /// <summary>
    /// Strips RTF markup with regexes rather than parsing it. Hex escapes are decoded first, then
    /// paragraph and line breaks become newlines, then the remaining control words and braces are
    /// removed.
    /// </summary>
    static string ExtractRtf(string path)
    {
        var raw = File.ReadAllText(path);
        if (raw.Length == 0)
        {
            return "";
        }

        // Replace hex escapes with the character of that code.
        var text = Regex.Replace(raw, @"\\'[0-9a-fA-F]{2}", match =>
        {
            var hex = match.Value;
            var val = Convert.ToInt32(hex.Substring(2, hex.Length - 2), 16);
            return ((char)val).ToString();
        });

        // This must run before the generic control-word pass below; otherwise "\par" would become
        // a plain space and paragraph breaks would be lost.
        text = Regex.Replace(text, @"\\par[d]?|\\line", "\n");
        // Removes a control word with an optional signed numeric parameter and one delimiting
        // space. For example "\fs24 Hello" becomes "  Hello".
        text = Regex.Replace(text, @"\\[a-zA-Z]+-?\d* ?", " ");
        text = text.Replace("{", " ").Replace("}", " ");
        return Truncate(CollapseWhitespace(text));
    }

    /// <summary>
    /// Treats the file as a zip package and reads only its content.xml entry, returning "" when
    /// that entry is absent.
    /// </summary>
    static string ExtractOdf(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var entry = zip.GetEntry("content.xml");
        if (entry == null)
        {
            return "";
        }

        using var stream = entry.Open();
        using var reader = new StreamReader(stream, Encoding.UTF8, true);
        var xml = reader.ReadToEnd();
        // Tags become spaces so adjacent elements do not glue words together; entities are decoded
        // afterwards.
        var text = Regex.Replace(xml, "<[^>]+>", " ");
        return Truncate(CollapseWhitespace(WebUtility.HtmlDecode(text)));
    }

    /// <summary>
    /// The error from the EPUB helper is discarded; a blank result is reported as null rather than
    /// "".
    /// </summary>
    static string? ExtractEpub(string path)
    {
        var result = EpubHtmlPreview.TryExtractPlainText(path, out var error);
        if (!string.IsNullOrWhiteSpace(result))
        {
            return Truncate(result);
        }

        return null;
    }

    /// <summary>
    /// Walks slides in the order of the presentation's slide ID list, resolving each relationship
    /// ID to its slide part. Non-blank text runs go on separate lines, and a blank line follows
    /// each slide.
    /// </summary>
    static string ExtractPptx(string path)
    {
        using var doc = DocumentFormat.OpenXml.Packaging.PresentationDocument.Open(path, false);
        var presentationPart = doc.PresentationPart;
        var slideIds = presentationPart?.Presentation?.SlideIdList;
        if (presentationPart == null || slideIds == null)
        {
            return "";
        }

        var sb = new StringBuilder();
        foreach (var slideIdElement in slideIds.Elements<DocumentFormat.OpenXml.Presentation.SlideId>())
        {
            // The cap is checked before each slide, so extraction stops at a slide boundary.
            if (sb.Length >= MaxExtractChars)
            {
                break;
            }

            if (slideIdElement.RelationshipId?.Value is null)
            {
                continue;
            }

            // IDs that resolve to a missing part, a non-slide part, or a part without a Slide are
            // skipped rather than failing the whole file.
            if (presentationPart.GetPartById(slideIdElement.RelationshipId.Value) is not DocumentFormat.OpenXml.Packaging.SlidePart slidePart || slidePart.Slide == null)
            {
                continue;
            }

            foreach (var text in slidePart.Slide.Descendants<DocumentFormat.OpenXml.Drawing.Text>())
            {
                if (!string.IsNullOrWhiteSpace(text.Text))
                {
                    sb.AppendLine(text.Text);
                }
            }

            sb.AppendLine();
        }

        return Truncate(CollapseWhitespace(sb.ToString()));
    }

    static string? ExtractXlsViaLibreOffice(string path)
    {
        var html = LibreOfficeHtmlPreview.TryConvert(path, Path.GetFileName(path), out _);
        if (string.IsNullOrWhiteSpace(html))
        {
            return null;
        }

        return StripHtml(html);
    }

    /// <summary>
    /// Writes each sheet's name, a blank line, then one tab-separated line per row with empty cells
    /// omitted.
    /// </summary>
    static string ExtractXlsx(string path)
    {
        using var doc = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(path, false);
        var workbookPart = doc.WorkbookPart;
        var sheets = workbookPart?.Workbook?.Sheets;
        if (workbookPart == null || sheets == null)
        {
            return "";
        }

        var shared = workbookPart.SharedStringTablePart?.SharedStringTable;
        var sb = new StringBuilder();
        var sheetCount = 0;

        foreach (var sheet in sheets.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>())
        {
            // The post-increment means exactly 20 sheets are processed and the 21st stops the
            // loop. Sheets later skipped for missing data still count.
            if (sheetCount++ >= MaxSpreadsheetSheets)
            {
                break;
            }

            if (sb.Length >= MaxExtractChars)
            {
                break;
            }

            var sheetName = sheet.Name?.Value;
            if (!string.IsNullOrWhiteSpace(sheetName))
            {
                sb.AppendLine(sheetName);
                sb.AppendLine();
            }

            var relId = sheet.Id?.Value;
            if (relId is null)
            {
                continue;
            }

            if (workbookPart.GetPartById(relId) is not DocumentFormat.OpenXml.Packaging.WorksheetPart worksheetPart)
            {
                continue;
            }

            var sheetData = worksheetPart.Worksheet?.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.SheetData>();
            if (sheetData == null)
            {
                continue;
            }

            var rowCount = 0;
            foreach (var row in sheetData.Elements<DocumentFormat.OpenXml.Spreadsheet.Row>())
            {
                // Same post-increment pattern: rows 1 to 2000 are read per sheet, and rows that
                // turn out empty still count toward the limit.
                if (rowCount++ >= MaxSpreadsheetRows)
                {
                    break;
                }

                if (sb.Length >= MaxExtractChars)
                {
                    break;
                }

                var rowParts = new List<string>();
                foreach (var cell in row.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>())
                {
                    var cellText = GetCellText(cell, shared);
                    if (!string.IsNullOrEmpty(cellText))
                    {
                        rowParts.Add(cellText);
                    }
                }

                if (rowParts.Count > 0)
                {
                    sb.AppendLine(string.Join('\t', rowParts));
                }
            }

            sb.AppendLine();
        }

        return Truncate(sb.ToString().Trim());
    }

    /// <summary>
    /// Inline strings are read directly from the cell. Shared strings are looked up by index in the
    /// shared string table. An index past the end of that table falls back to the raw index text.
    /// </summary>
    static string GetCellText(DocumentFormat.OpenXml.Spreadsheet.Cell cell, DocumentFormat.OpenXml.Spreadsheet.SharedStringTable? shared)
    {
        if (cell.DataType?.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.InlineString)
        {
            return string.Concat(cell.Descendants<DocumentFormat.OpenXml.Spreadsheet.Text>().Select(t => t.Text));
        }

        var raw = cell.CellValue?.InnerText;
        if (string.IsNullOrEmpty(raw))
        {
            return "";
        }

        if (cell.DataType?.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString
            && shared != null
            && int.TryParse(raw, out var idx)
            && idx >= 0)
        {
            var item = shared.Elements<DocumentFormat.OpenXml.Spreadsheet.SharedStringItem>().ElementAtOrDefault(idx);
            return item == null
                ? raw
                : string.Concat(item.Descendants<DocumentFormat.OpenXml.Spreadsheet.Text>().Select(t => t.Text));
        }

        // Numbers, booleans and formulas return the stored value as written, so a date comes back
        // as its numeric serial form.
        return raw;
    }

    static string ExtractHtml(string path)
    {
        var html = File.ReadAllText(path);
        return Truncate(CollapseWhitespace(StripHtml(html)));
    }

    /// <summary>
    /// Removes script and style blocks together with their contents. The \1 backreference requires
    /// the closing tag to match the opening one.
    /// </summary>
    static string StripHtml(string html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return "";
        }

        var text = Regex.Replace(html, @"<(script|style)[^>]*>[\s\S]*?</\1>", " ", RegexOptions.IgnoreCase);
        // Removes data: URIs, such as inline base64 images, so they do not fill the character cap
        // with encoded bytes.
        text = Regex.Replace(text, @"data:[^""'\s>]+", " ", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<[^>]+>", " ");
        // Entities are decoded only after tags are stripped, so an encoded "&lt;b&gt;" ends up as
        // literal text and is not taken for a tag.
        return WebUtility.HtmlDecode(text);
    }

    /// <summary>
    /// Only removes spaces and tabs at the end of lines, converting that line end to "\n", and then
    /// trims both ends. Runs of spaces inside a line and blank lines are kept. For example "a
    /// \t\r\nb  " becomes "a\nb".
    /// </summary>
    static string CollapseWhitespace(string text)
    {
        return Regex.Replace(text ?? "", @"[ \t]+\r?\n", "\n").Trim();
    }

    /// <summary>
    /// Writes each table's name, a tab-joined header line when columns exist, and one tab-joined
    /// line per row, then a blank line between tables.
    /// </summary>
    static string ExtractSqlite(string path)
    {
        var snapshot = SqliteDatabaseReader.ReadTables(path, MaxSpreadsheetSheets, MaxSpreadsheetRows);
        var sb = new StringBuilder();

        foreach (var table in snapshot)
        {
            sb.AppendLine(table.Name);
            if (table.Columns.Count > 0)
            {
                sb.AppendLine(string.Join('\t', table.Columns));
            }

            foreach (var row in table.Rows)
            {
                sb.AppendLine(string.Join('\t', row));
            }

            sb.AppendLine();
            if (sb.Length >= MaxExtractChars)
            {
                break;
            }
        }

        return Truncate(sb.ToString().Trim());
    }

    /// <summary>
    /// Null or empty input yields "". Longer text is cut to its first MaxExtractChars characters,
    /// so a 300,000-character string keeps 262,144.
    /// </summary>
    static string Truncate(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        return text.Length <= MaxExtractChars ? text : text[..MaxExtractChars];
    }
}
