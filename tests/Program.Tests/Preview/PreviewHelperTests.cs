/*
 * Tests the preview and indexing helpers by writing small fixture files into a temporary folder
 * and checking the HTML, text or bytes each helper returns. xUnit builds the class once per test,
 * so every test gets its own folder from the field initializer, and Dispose deletes it recursively
 * afterwards. Private writers build docx, epub, xlsx sheets and PCM WAV files with the OpenXml
 * SDK, ZipArchive and BinaryWriter, and several tests share them. A second class runs the
 * LibreOffice conversion in the "Environment" collection, which has parallelization disabled.
 */
using System.IO.Compression;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using GalroVik.Preview.Services;
using Microsoft.Data.Sqlite;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Program.Tests.Preview;

public class PreviewHelperTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a uniquely named folder under the system temp path with this
    /// prefix.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("preview-helpers-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Three records: a header, a row whose quoted fields hold a comma and a bare LF, and a row
    /// with doubled quotes. Line endings mix CRLF and LF, and the trailing LF must not add an empty
    /// fourth row.
    /// </summary>
    private const string CsvText = "name,notes\r\n\"Smith, J\",\"line1\nline2\"\r\nplain,\"say \"\"hi\"\"\"\n";

    [Fact]
    public void Csv_with_quoted_commas_and_newlines_parses_and_renders_to_a_table()
    {
        var rows = CsvGrid.ParseRows(CsvText);

        // A count of three shows that the LF inside quotes stays in its field and that the final
        // LF only ends the last record.
        Assert.Equal(3, rows.Count);
        Assert.Equal(["Smith, J", "line1\nline2"], rows[1]);
        // The doubled quotes in "say ""hi""" unescape to single quotes.
        Assert.Equal("say \"hi\"", rows[2][1]);
        var html = CsvSpreadsheetPreview.BuildDocument(CsvText, "People", "people.csv", dark: false, 500, 48);
        Assert.Contains("<th>notes</th>", html);
        Assert.Contains("<td>Smith, J</td><td>line1\nline2</td>", html);
        Assert.Contains("say &quot;hi&quot;", html);
        // The count of two rows leaves out the header.
        Assert.Contains("2 rows &#183; 2 columns", html);
        // With limits 2 and 1 the table is cut to one data row and one column. The footer then
        // adds what is shown, and the third record's "plain" disappears.
        var cut = CsvSpreadsheetPreview.BuildDocument(CsvText, "People", "people.csv", dark: false, 2, 1);
        Assert.Contains("2 rows &#183; 2 columns &#183; showing 1 rows &#183; 1 columns", cut);
        Assert.DoesNotContain("plain", cut);
    }

    [Fact]
    public void Office_docx_with_bold_text_and_a_table_becomes_html_through_the_stand_in()
    {
        var path = WriteDocx("report.docx");

        var html = OfficeHtmlPreview.TryConvert(path, "Report", out var error);

        Assert.Null(error);
        Assert.StartsWith("<!DOCTYPE html", html);
        Assert.Contains("<title>Report</title>", html);
        Assert.Contains("<span style=\"font-weight:bold\">Strong words</span>", html);
        // The leading space survives only because that run's text sets Space to Preserve.
        Assert.Contains("<span> then plain</span>", html);
        // The pattern allows attributes on the table, cell and paragraph tags, but the two cells
        // must follow each other directly and in order.
        Assert.Matches("<table[^>]*><tr><td[^>]*><p[^>]*><span>Cell A1</span></p></td><td[^>]*><p[^>]*><span>Cell B1</span>", html);
    }

    [Fact]
    public void Xlsx_renders_to_the_switched_document_with_its_sheets()
    {
        var path = Path.Combine(_dir, "book.xlsx");
        // The using block closes the package before the preview reads it, so all parts are on
        // disk.
        using (var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
        {
            var workbook = doc.AddWorkbookPart();
            workbook.Workbook = new S.Workbook(new S.Sheets());
            AddSheet(workbook, 1, "People", [["Name", "City"], ["Ada", "London"]]);
            AddSheet(workbook, 2, "Totals", [["Sum"], ["42"]]);
        }

        var html = XlsxSpreadsheetPreview.BuildDocument(path, "Book", "data/book.xlsx", dark: false);

        Assert.Contains(">People</button>", html);
        Assert.Contains(">Totals</button>", html);
        Assert.Contains("<th>Name</th><th>City</th>", html);
        Assert.Contains("<td>Ada</td><td>London</td>", html);
        // The second sheet's panel, index 1, is written with the hidden attribute.
        Assert.Contains("<section class=\"panel\" data-panel=\"1\" hidden>", html);
        Assert.Contains("<td>42</td>", html);
    }

    [Fact]
    public void Sqlite_renders_to_the_switched_document_with_its_tables()
    {
        var path = Path.Combine(_dir, "shelf.db");
        // With Pooling=False, disposing the connection closes the file, so the preview can open it
        // and Dispose can delete the folder.
        using (var connection = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // One command text holds several statements, and ExecuteNonQuery runs them in turn.
            command.CommandText = "CREATE TABLE books(title TEXT, year INTEGER); INSERT INTO books VALUES ('Dune', 1965), ('Emma', 1815);"
                + "CREATE TABLE authors(name TEXT); INSERT INTO authors VALUES ('Austen');";
            command.ExecuteNonQuery();
        }

        var html = SqliteDatabasePreview.BuildDocument(path, "Shelf", "shelf.db", dark: true);

        Assert.Contains(">authors</button>", html);
        Assert.Contains(">books</button>", html);
        Assert.Contains("<td>Austen</td>", html);
        Assert.Contains("<th>title</th><th>year</th>", html);
        Assert.Contains("<td>Dune</td><td>1965</td>", html);
    }

    [Fact]
    public void Raw_preview_picks_text_for_text_and_hex_for_binary_and_marks_truncation()
    {
        var text = Path.Combine(_dir, "notes.dat");
        // The é makes the content multibyte UTF-8, which the text detection must still accept.
        File.WriteAllText(text, "plain words\nsecond line é\n");
        var bytes = RawFilePreview.ReadPrefix(text, out var truncated);
        Assert.False(truncated);
        Assert.Equal(RawFileViewMode.Text, RawFilePreview.ChooseMode(bytes, null, null));
        Assert.Equal("plain words\nsecond line é\n", RawFilePreview.TextForDisplay(bytes, null));
        // The third argument, a requested mode, overrides the detected Text.
        Assert.Equal(RawFileViewMode.Hex, RawFilePreview.ChooseMode(bytes, null, RawFileViewMode.Hex));

        var binary = Path.Combine(_dir, "blob.bin");
        // Ten bytes past MaxBytes force truncation. Every byte after the first three stays zero,
        // so LooksLikeText rejects the prefix.
        var data = new byte[RawFilePreview.MaxBytes + 10];
        data[0] = 0x41;
        data[1] = 0x00;
        data[2] = 0xFF;
        File.WriteAllBytes(binary, data);
        bytes = RawFilePreview.ReadPrefix(binary, out truncated);
        Assert.True(truncated);
        Assert.Equal(RawFilePreview.MaxBytes, bytes.Length);
        Assert.False(RawFilePreview.LooksLikeText(bytes));
        Assert.Equal(RawFileViewMode.Hex, RawFilePreview.ChooseMode(bytes, null, null));
        // Text from a provider, the second argument, switches binary data to Text mode.
        Assert.Equal(RawFileViewMode.Text, RawFilePreview.ChooseMode(bytes, "text a provider gave", null));
        // Each line holds an eight-digit hex offset, two groups of eight bytes and an ASCII
        // column. In that column 0x41 shows as A and the other bytes as dots, and the second line
        // starts at offset 0x10 = 16.
        Assert.StartsWith("00000000  41 00 FF 00 00 00 00 00  00 00 00 00 00 00 00 00  |A...............|\n00000010  ",
            RawFilePreview.FormatHex(bytes));
    }

    [Fact]
    public void Media_metadata_gives_the_duration_of_a_short_wav()
    {
        var wav = WriteWav("tone.wav", seconds: 3);

        // Extension matching ignores case.
        Assert.True(LibraryMediaMetadata.IsAv(".WAV"));
        Assert.False(LibraryMediaMetadata.IsAv(".srt"));
        var content = LibraryMediaMetadata.TryBuildIndexContent(wav);
        Assert.NotNull(content);
        // The content begins with the file name without its extension, followed by a newline.
        Assert.StartsWith("tone\n", content);
        // 24000 samples at 8000 per second give 3 seconds, shown as 0:03.
        Assert.Contains("Duration: 0:03", content);
    }

    [Fact]
    public void Text_extractor_indexes_a_pdf_a_docx_and_a_wav()
    {
        var builder = new PdfDocumentBuilder();
        // A Standard 14 font needs no embedded font file.
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(PageSize.A4).AddText("Quarterly harvest figures", 12, new PdfPoint(40, 700), font);
        var pdf = Path.Combine(_dir, "harvest.pdf");
        File.WriteAllBytes(pdf, builder.Build());

        Assert.Contains("Quarterly harvest figures", LibraryTextExtractor.TryExtract(pdf, out var error));
        Assert.Null(error);
        var docx = LibraryTextExtractor.TryExtract(WriteDocx("report.docx"), out _);
        // The two runs join with no separator added, so the preserved leading space gives single
        // spacing.
        Assert.Contains("Strong words then plain", docx);
        Assert.Contains("Cell B1", docx);
        // Checking the second chapter shows that text past the first spine item is extracted.
        Assert.Contains("Second chapter text", LibraryTextExtractor.TryExtract(WriteEpub("book.epub", "First chapter text", "Second chapter text"), out _));
        Assert.Contains("Duration: 0:03", LibraryTextExtractor.TryExtract(WriteWav("tone.wav", seconds: 3), out _));
    }

    private string WriteDocx(string name)
    {
        var path = Path.Combine(_dir, name);
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        // The body holds one paragraph with a bold run and a plain run, then a one-row table with
        // two cells.
        doc.AddMainDocumentPart().Document = new W.Document(new W.Body(
            new W.Paragraph(
                new W.Run(new W.RunProperties(new W.Bold()), new W.Text("Strong words")),
                new W.Run(new W.Text(" then plain") { Space = SpaceProcessingModeValues.Preserve })),
            new W.Table(new W.TableRow(
                new W.TableCell(new W.Paragraph(new W.Run(new W.Text("Cell A1")))),
                new W.TableCell(new W.Paragraph(new W.Run(new W.Text("Cell B1"))))))));
        return path;
    }

    private string WriteEpub(string name, params string[] chapters)
    {
        var path = Path.Combine(_dir, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Add(string entry, string text)
        {
            // Disposing the writer flushes and closes the entry stream before the next entry is
            // created. A ZipArchive in Create mode lets only one entry be open at a time.
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
            writer.Write(text);
        }

        Add("mimetype", "application/epub+zip");
        // container.xml names book.opf as the package document.
        Add("META-INF/container.xml", "<container><rootfiles><rootfile full-path=\"book.opf\"/></rootfiles></container>");
        var ids = Enumerable.Range(1, chapters.Length).ToList();
        // For two chapters, the manifest lists ids c1 and c2 with c1.xhtml and c2.xhtml, and the
        // spine references them in that order.
        Add("book.opf", "<package><manifest>" + string.Concat(ids.Select(i => $"<item id=\"c{i}\" href=\"c{i}.xhtml\" media-type=\"application/xhtml+xml\"/>"))
            + "</manifest><spine>" + string.Concat(ids.Select(i => $"<itemref idref=\"c{i}\"/>")) + "</spine></package>");
        foreach (var i in ids)
            Add($"c{i}.xhtml", $"<html><body><p>{chapters[i - 1]}</p></body></html>");
        return path;
    }

    private static void AddSheet(WorkbookPart workbook, uint id, string name, string[][] rows)
    {
        var part = workbook.AddNewPart<WorksheetPart>();
        // Column index c maps to the letter 'A'+c, so a row can hold at most 26 columns, and rows
        // are numbered from 1. Inline strings keep the values out of a shared-string part.
        part.Worksheet = new S.Worksheet(new S.SheetData(rows.Select((row, r) => new S.Row(row.Select((value, c) =>
            new S.Cell
            {
                CellReference = $"{(char)('A' + c)}{r + 1}",
                DataType = S.CellValues.InlineString,
                InlineString = new S.InlineString(new S.Text(value)),
            })) { RowIndex = (uint)r + 1 })));
        // The sheet entry links to the worksheet part by its relationship id, and SheetId is the
        // caller's number.
        workbook.Workbook.Sheets!.Append(new S.Sheet { Id = workbook.GetIdOfPart(part), SheetId = id, Name = name });
    }

    private string WriteWav(string name, int seconds)
    {
        const int rate = 8000;
        var path = Path.Combine(_dir, name);
        using var writer = new BinaryWriter(File.Create(path));
        // Mono 16-bit PCM uses 2 bytes per sample, so 3 seconds at 8000 samples per second is
        // 48000 data bytes.
        var samples = rate * seconds;
        writer.Write("RIFF"u8);
        // The RIFF chunk size is the 36 header bytes after this field plus the data size.
        writer.Write(36 + samples * 2);
        writer.Write("WAVEfmt "u8);
        // The fmt chunk is 16 bytes: format 1 (PCM), 1 channel, sample rate, byte rate = rate × 2,
        // block align 2 and 16 bits per sample.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(rate);
        writer.Write(rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples * 2);
        for (var i = 0; i < samples; i++)
            writer.Write((short)(Math.Sin(i * 0.2) * 8000));
        return path;
    }
}

/// <summary>
/// Runs alone: ConversionService sets URE_BOOTSTRAP process-wide to a fundamental.ini beside soffice,
/// which Debian's LibreOffice lacks, and the preview's soffice would inherit it.
/// </summary>
[Collection("Environment")]
public class LibreOfficePreviewTests
{
    [Fact]
    public void Ods_with_a_picture_previews_through_LibreOffice_with_the_picture_inline()
    {
        // Setting the variable to null removes it from this process, so the soffice that the
        // preview starts cannot inherit it.
        Environment.SetEnvironmentVariable("URE_BOOTSTRAP", null);
        // A flat ODF sheet, which LibreOffice reads by its content, with a PNG anchored over its cells.
        var path = Path.Combine(PreviewTestHost.NewFolder(), "pictures.ods");
        File.WriteAllText(path, """
            <?xml version="1.0" encoding="UTF-8"?>
            <office:document xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0" xmlns:draw="urn:oasis:names:tc:opendocument:xmlns:drawing:1.0" xmlns:text="urn:oasis:names:tc:opendocument:xmlns:text:1.0" xmlns:svg="urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0" xmlns:table="urn:oasis:names:tc:opendocument:xmlns:table:1.0" office:version="1.2" office:mimetype="application/vnd.oasis.opendocument.spreadsheet">
            <office:body><office:spreadsheet><table:table table:name="S1"><table:shapes>
            <draw:frame table:end-cell-address="S1.C4" svg:x="1cm" svg:y="1cm" svg:width="2cm" svg:height="2cm"><draw:image><office:binary-data>iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==</office:binary-data></draw:image></draw:frame>
            </table:shapes><table:table-row><table:table-cell office:value-type="string"><text:p>Harvest</text:p></table:table-cell></table:table-row></table:table></office:spreadsheet></office:body></office:document>
            """);

        var html = LibreOfficeHtmlPreview.TryConvert(path, "Pictures", out var error);

        Assert.Null(error);
        Assert.Contains("Harvest", html);
        // The picture must come back inline as a PNG data URI inside the HTML.
        Assert.Contains("<img src=\"data:image/png;base64,", html);
    }
}
