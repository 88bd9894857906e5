using System.IO.Compression;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using JalmeTra.Core.Conversion;
using JalmeTra.Core.DataPerfect;
using JalmeTra.Core.Localization;
using JalmeTra.Core.Native.Sam;
using JalmeTra.Core.Notebook;
using Microsoft.Data.Sqlite;
using Xunit;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace Program.Tests.Core;

public sealed class FormatTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fmt-").FullName;

    private string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public void Dispose()
    {
        // Connections opened by the exporters may stay pooled and keep the .sqlite files open,
        // which would make Directory.Delete fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// One length byte, then the ASCII text: "Persons" gives 7 followed by 7 bytes. A string over
    /// 255 characters would wrap the length.
    /// </summary>
    private static byte[] Name(string s) => [(byte)s.Length, .. Encoding.ASCII.GetBytes(s)];

    /// <summary>
    /// PEOPLE.STR in 32-byte blocks: block group 3 points at the panel list (block 4), which names the
    /// panel definition (block 5: record length 17, field list and field extension data) and through it
    /// the strings "PEOPLE.D01" (block 12) and "Persons" (block 13). Fields: Name A10, Age N9999
    /// (32-bit), Notes AA100 (a block in PEOPLE.TXX). PEOPLE.D01 holds the record count at byte 28.
    /// </summary>
    private string WriteDataPerfect()
    {
        // 448 bytes is 14 blocks of 32, enough for blocks 0 to 13.
        var str = new byte[448];
        void Put(int at, params byte[] bytes) => bytes.CopyTo(str, at);
        // Offsets are block * 32 + position: 96 is block 3, 128 block 4, 160 block 5.
        Put(96 + 14, 4);
        Put(128 + 4, 5);
        Put(160 + 6, 17, 0, 12, 0, 0);
        Put(160 + 16, 32, 0, 64, 0);
        Put(160 + 31, 13);
        Put(160 + 34, 1, 0, 0, 10, 0, 0, 0, 0, 2, 0, 0, 4, 10, 0, 30, 0, 3, 0, 0, 3, 14, 0, 60, 0, 0);
        var ext = 160 + 66;
        foreach (var (at, picture, name) in new[] { (0, "A10", "Name"), (30, "N9999", "Age"), (60, "AA100", "Notes") })
            Put(ext + at + 11, [5, .. Name(picture), 12, .. Name(name), 0]);
        // Blocks 12 and 13 start at 384 and 416.
        Put(12 * 32 + 4, Name("PEOPLE.D01"));
        Put(13 * 32 + 4, Name("Persons"));

        // A 32-byte header, then two records of the panel's record length 17: 66 bytes.
        var data = new byte[32 + 2 * 17];
        data[28] = 2;
        // Name is A10, so it is padded to 10 bytes; Age follows at 32 + 10 = 42 as a 32-bit
        // integer.
        Encoding.ASCII.GetBytes("Ada       ").CopyTo(data, 32);
        BitConverter.GetBytes(36).CopyTo(data, 42);
        // Only Ada's record has a nonzero byte after Age. Bob's stays 0, and his Notes export
        // empty.
        data[46] = 1;
        // The second record starts at 32 + 17 = 49, so its Age is at 59.
        Encoding.ASCII.GetBytes("Bob       ").CopyTo(data, 49);
        // A negative age checks that the value is read as signed.
        BitConverter.GetBytes(-105).CopyTo(data, 59);
        var text = new byte[64];
        text[34] = 10; text[36] = 9;
        Encoding.ASCII.GetBytes("Countess!").CopyTo(text, 37);
        File.WriteAllBytes(Path.Combine(_dir, "PEOPLE.D01"), data);
        File.WriteAllBytes(Path.Combine(_dir, "PEOPLE.TXX"), text);
        return Write("PEOPLE.STR", str);
    }

    /// <summary>Sheet "times": 45000.5 in a cell styled as a date and time.</summary>
    private string WriteTimesXlsx()
    {
        var path = Path.Combine(_dir, "times.xlsx");
        using var doc = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
        var wb = doc.AddWorkbookPart();
        wb.Workbook = new S.Workbook(new S.Sheets(new S.Sheet { Id = "rId1", SheetId = 1, Name = "times" }));
        // Format 0 is the default. Format 1 applies built-in number format 22, a date with time,
        // and StyleIndex = 1 below selects it.
        wb.AddNewPart<WorkbookStylesPart>().Stylesheet = new S.Stylesheet(
            new S.CellFormats(new S.CellFormat(), new S.CellFormat { NumberFormatId = 22, ApplyNumberFormat = true }));
        // 45000.5 is 45000 days after the 1899-12-30 spreadsheet epoch, which is 2023-03-15, plus
        // half a day. That gives the 2023-03-15 12:00:00 expected in times.sqlite.
        wb.AddNewPart<WorksheetPart>("rId1").Worksheet = new S.Worksheet(new S.SheetData(
            new S.Row(new S.Cell { CellReference = "A1", CellValue = new S.CellValue(45000.5), StyleIndex = 1 }) { RowIndex = 1 }));
        return path;
    }

    /// <summary>A WPC header, then field names and two records with ^R / ^E merge codes.</summary>
    private string WriteNotebook(string body)
    {
        var header = new byte[16];
        // Bytes 0 to 3 are the WordPerfect signature 0xFF "WPC". Byte 4 puts the body right after
        // this 16-byte header.
        header[0] = 0xFF; header[1] = (byte)'W'; header[2] = (byte)'P'; header[3] = (byte)'C';
        header[4] = 16; header[8] = 3; header[9] = 10;
        var path = Path.Combine(_dir, "contacts.nb");
        // "|" becomes ^R and a newline ending a field; "#" becomes ^E and a form feed ending a
        // record. The first record holds the field names.
        var bytes = Encoding.ASCII.GetBytes(body.Replace("|", "\u0012\n").Replace("#", "\u0005\u000c"));
        File.WriteAllBytes(path, [.. header, .. bytes]);
        return path;
    }

    private static string[][] ReadXlsx(string path)
    {
        using var doc = SpreadsheetDocument.Open(path, false);
        var sheet = doc.WorkbookPart!.WorksheetParts.First().Worksheet;
        // Cells are read by InnerText, so the expected texts hold only for values stored in the
        // cell itself, not as shared-string indexes.
        return sheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Row>()
            .Select(r => r.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>().Select(c => c.InnerText).ToArray()).ToArray();
    }

    private static List<string> ReadSqlite(string path, string sql)
    {
        // Pooling=False so this reader never keeps the file open after it returns.
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? "" : reader.GetString(i))));
        return rows;
    }

    [Fact]
    public void DataPerfect_export_writes_each_panel_to_csv_xlsx_and_sqlite()
    {
        var str = WriteDataPerfect();
        var outDir = Path.Combine(_dir, "out");
        var result = DataPerfectExporter.Export(str, outDir,
            DataPerfectOutputFormat.Csv | DataPerfectOutputFormat.Xlsx | DataPerfectOutputFormat.Sqlite);

        // One panel, two records, and one file per requested format.
        Assert.Equal((1, 2, 3), (result.PanelCount, result.RecordCount, result.OutputFiles.Count));
        var csv = File.ReadAllText(Path.Combine(outDir, "PEOPLE.csv"));
        // The CSV may start with a byte-order mark, and its rows end in CRLF.
        Assert.Equal("Name,Age,Notes\r\nAda,36,Countess!\r\nBob,-105,\r\n", csv.TrimStart('\uFEFF'));
        // Row 0 is the header, so row 2 is Bob.
        Assert.Equal(["Bob", "-105", ""], ReadXlsx(Path.Combine(outDir, "PEOPLE.xlsx"))[2]);
        Assert.Equal(["Ada|36|Countess!", "Bob|-105|"],
            ReadSqlite(Path.Combine(outDir, "PEOPLE.sqlite"), "SELECT Name, Age, Notes FROM Persons"));
    }

    [Fact]
    public void DataPerfect_reports_missing_wrong_and_truncated_inputs()
    {
        var missing = Assert.Throws<FileNotFoundException>(() =>
            DataPerfectExporter.Export(Path.Combine(_dir, "NONE.STR"), _dir, DataPerfectOutputFormat.Csv));
        Assert.Equal(CoreStrings.DataPerfectInputNotFound(Path.Combine(_dir, "NONE.STR")), missing.Message);

        var garbage = Path.Combine(_dir, "JUNK.STR");
        File.WriteAllBytes(garbage, [5, 0, 0xFF, 1, 2]);
        Assert.Equal(CoreStrings.DataPerfectOpenStr, Assert.Throws<InvalidDataException>(() =>
            DataPerfectExporter.Export(garbage, _dir, DataPerfectOutputFormat.Csv)).Message);

        var str = WriteDataPerfect();
        // 32 + 17 + 5 keeps the header, Ada's whole record and 5 bytes of Bob's. So one record is
        // read and the short tail is reported.
        using (var data = File.OpenWrite(Path.Combine(_dir, "PEOPLE.D01")))
            data.SetLength(32 + 17 + 5);
        var result = DataPerfectExporter.Export(str, Path.Combine(_dir, "out"), DataPerfectOutputFormat.Csv);
        Assert.Equal(1, result.RecordCount);
        Assert.Contains(CoreStrings.DataPerfectEndedEarly, result.Warnings);
    }

    [Fact]
    public void Notebook_export_writes_named_fields_to_csv_xlsx_and_sqlite()
    {
        var nb = WriteNotebook("Name|Phone|#Ann|555-1234|#Ben, Jr.|555-9876|#");
        Assert.Equal(ConversionEngine.WordPerfectNotebook, FormatRegistry.GetEngine(nb));
        // The output folder mirrors the input's relative folder "sub" under the chosen root; the
        // file name is dropped.
        var outDir = NotebookExporter.ResolveOutputDirectory(Path.Combine(_dir, "mirror"), Path.Combine("sub", "contacts.nb"));
        var result = NotebookExporter.Export(nb, outDir,
            NotebookOutputFormat.Csv | NotebookOutputFormat.Xlsx | NotebookOutputFormat.Sqlite);

        Assert.Equal(2, result.RecordCount);
        Assert.Equal(Path.Combine(_dir, "mirror", "sub"), outDir);
        // "Ben, Jr." is quoted because it contains a comma.
        Assert.Equal("Name,Phone\r\nAnn,555-1234\r\n\"Ben, Jr.\",555-9876\r\n",
            File.ReadAllText(Path.Combine(outDir, "contacts.csv")).TrimStart('\uFEFF'));
        Assert.Equal(["Ann", "555-1234"], ReadXlsx(Path.Combine(outDir, "contacts.xlsx"))[1]);
        Assert.Equal(["Ben, Jr.|555-9876"], ReadSqlite(Path.Combine(outDir, "contacts.sqlite"), "SELECT * FROM contacts WHERE Name LIKE 'B%'"));
    }

    [Fact]
    public void Notebook_reports_missing_foreign_and_empty_inputs()
    {
        var missing = Path.Combine(_dir, "none.nb");
        Assert.Equal(CoreStrings.NotebookInputNotFound(missing),
            Assert.Throws<FileNotFoundException>(() => NotebookExporter.Export(missing, _dir, NotebookOutputFormat.Csv)).Message);

        var mathematica = Path.Combine(_dir, "calc.nb");
        // Same .nb extension but Mathematica text: it must be rejected by its content.
        File.WriteAllText(mathematica, "Notebook[{Cell[\"x\"]}]");
        Assert.Equal(CoreStrings.NotANotebook, Assert.Throws<InvalidDataException>(() =>
            NotebookExporter.Export(mathematica, _dir, NotebookOutputFormat.Csv)).Message);

        // Only the field-name record, so a warning and no output files.
        var empty = NotebookExporter.Export(WriteNotebook("Name|Phone|#"), _dir, NotebookOutputFormat.Csv);
        Assert.Equal([CoreStrings.NotebookNoRecords], empty.Warnings);
        Assert.Empty(empty.OutputFiles);
    }

    [Fact]
    public async Task Databases_and_a_spreadsheet_reach_sqlite_through_the_pipeline()
    {
        TestEnvironment.UseLibreOffice();
        var csv = Write("stock.csv", "item,qty\r\npens,4\r\nink,12\r\n"u8.ToArray());
        var str = WriteDataPerfect();
        var nb = WriteNotebook("Name|Phone|#Ann|555-1234|#");
        var service = new ConversionService(ProductConfigurations.LegacyFileConverter);
        Assert.True(await service.InitializeAsync());

        // Four inputs of different kinds in one Sqlite pass, each giving a .sqlite named after it.
        var result = await ConvertAsync(service, OutputFormat.Sqlite, csv, str, nb, WriteTimesXlsx());

        Assert.Equal(4, result.SuccessCount);
        var stock = Path.Combine(_dir, "stock.sqlite");
        // The CSV becomes a single table named after the file.
        Assert.Equal(["stock"], ReadSqlite(stock, "SELECT name FROM sqlite_master WHERE type = 'table'"));
        Assert.Equal(["pens|4", "ink|12"], ReadSqlite(stock, "SELECT item, qty FROM stock"));
        Assert.Equal(["Ada", "Bob"], ReadSqlite(Path.Combine(_dir, "PEOPLE.sqlite"), "SELECT Name FROM Persons"));
        Assert.Equal(["Ann|555-1234"], ReadSqlite(Path.Combine(_dir, "contacts.sqlite"), "SELECT * FROM contacts"));
        Assert.Equal(["2023-03-15 12:00:00"], ReadSqlite(Path.Combine(_dir, "times.sqlite"), "SELECT * FROM times"));
    }

    /// <summary>A WordPerfect 6 file whose prefix holds a document summary: title "Report", author "Ada",
    /// and a creation date on 1 January of <paramref name="createdYear"/> when one is given.</summary>
    private string WriteWp6WithSummary(ushort? createdYear = null)
    {
        // Each char is written as its low byte then 0, ended by two zero bytes: "Ada" becomes 8
        // bytes. A character above U+00FF loses its high byte.
        static byte[] Wp(string text) => [.. text.SelectMany(c => new[] { (byte)c, (byte)0 }), 0, 0];
        static byte[] Group(ushort tag, string name, byte[] value)
        {
            byte[] body = [.. BitConverter.GetBytes(tag), 0, 0, .. Wp(name), .. value];
            // The 2-byte length counts itself. "Author"/"Ada" has a body of 2 + 2 + 14 + 8 = 26
            // bytes, so the length is 28.
            return [.. BitConverter.GetBytes((ushort)(body.Length + 2)), .. body];
        }

        byte[] summary = [.. Group(17, "Descriptive Name", Wp("Report")), .. Group(5, "Author", Wp("Ada")),
            .. createdYear is { } year ? Group(0x0E, "Creation Date", [.. BitConverter.GetBytes(year), 1, 1, 9, 30, 0]) : []];
        // The summary starts at 44, right after the prefix packet, and the document text follows
        // it. Without a date the summary is 54 + 28 = 82 bytes, so the text starts at 126.
        var documentOffset = 44 + summary.Length;
        var file = new byte[documentOffset];
        // Bytes 4 to 7 hold the document offset, little-endian.
        byte[] header = [0xFF, (byte)'W', (byte)'P', (byte)'C', .. BitConverter.GetBytes(documentOffset), 1, 10, 2, 0, 0, 0, 16, 0];
        header.CopyTo(file, 0);
        file[18] = 1; // one prefix packet
        file[31] = 0x12; // the document summary packet
        // The packet's data size goes at 36 and its offset, 44, at 40.
        BitConverter.GetBytes(summary.Length).CopyTo(file, 36);
        BitConverter.GetBytes(44).CopyTo(file, 40);
        summary.CopyTo(file, 44);
        return Write("memo.wpd", [.. file, .. "Quarterly figures"u8]);
    }

    [Fact]
    public async Task WordPerfect_summary_is_stamped_into_the_output_and_listed_as_csv()
    {
        var wpd = WriteWp6WithSummary();
        var result = await new ConversionService().ConvertParallelAsync(
            [new WpdFileInfo { FullPath = wpd, FileName = "memo.wpd", RelativePath = "memo.wpd", Directory = _dir }],
            OutputFormat.Docx, OutputMode.Alongside, null, _dir, true, ConflictResolution.Overwrite, preserveMetadata: true);

        Assert.Equal(1, result.SuccessCount);
        using (var docx = WordprocessingDocument.Open(Path.Combine(_dir, "memo.docx"), false))
            Assert.Equal(("Report", "Ada"), (docx.PackageProperties.Title, docx.PackageProperties.Creator));
        var csv = Path.Combine(_dir, "meta.csv");
        await JalmeTra.Core.Metadata.WpdMetadataExtractor.ExtractToCsvAsync([wpd], csv);
        // Title Report, an empty column, then author Ada.
        Assert.Contains($"{wpd},Report,,Ada,", File.ReadAllText(csv));
    }

    [Fact]
    public async Task WordPerfect_summary_date_past_year_9999_leaves_its_csv_cell_empty()
    {
        var wpd = WriteWp6WithSummary(createdYear: 10000);
        var csv = Path.Combine(_dir, "meta.csv");
        await JalmeTra.Core.Metadata.WpdMetadataExtractor.ExtractToCsvAsync([wpd], csv);
        // Year 10000 is past DateTime's maximum year 9999, so the date cell stays empty while the
        // rest of the row is still written.
        Assert.EndsWith($"\r\n{wpd},Report,,Ada,,,,,\r\n", File.ReadAllText(csv));
    }

    [Fact]
    public void Content_sniffers_go_by_signatures_not_names()
    {
        // A PNG signature and IHDR chunk header in a file named .doc: only the content decides.
        var png = Write("photo.doc", [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, .. "IHDR"u8]);
        Assert.True(ImageFormatSniffer.TrySniff(png, out var image));
        Assert.Equal(".png", ImageFormatSniffer.ToStagingExtension(image));
        // Starts with "GIF" but lacks the full GIF87a or GIF89a signature.
        Assert.False(ImageFormatSniffer.TrySniff(Write("note.gif", "GIF but text"u8.ToArray()), out _));
        // UTF-8 Cyrillic text is full of bytes above 0x7F and must still not be excluded.
        Assert.Null(ScanExclusions.GetExclusionReason(Write("notes.txt", "Привет, мир! Это обычный текст на русском языке."u8.ToArray())));

        // A RIFF header with the WAVE form type and an fmt chunk.
        Assert.True(MediaFormatSniffer.TrySniff(Write("a", [.. "RIFF\0\0\0\0WAVEfmt "u8]), out var wav));
        Assert.Equal(SniffedMediaKind.Audio, wav);
        // Transport stream packets are 188 bytes, each starting with the sync byte 0x47; three in
        // a row are marked here.
        var ts = new byte[188 * 3];
        ts[0] = ts[188] = ts[376] = 0x47;
        Assert.True(MediaFormatSniffer.TrySniff(Write("clip.ts", ts), out var stream));
        Assert.Equal(SniffedMediaKind.VideoOrTransportStream, stream);

        // CSV text under a .xls name counts as mislabeled.
        Assert.True(SpreadsheetFormatSniffer.IsMislabeledSpreadsheetExtension(Write("list.xls", "name,qty\r\npens,4\r\n"u8.ToArray())));
        var dbf = new byte[66];
        (dbf[0], dbf[1], dbf[2], dbf[3], dbf[8], dbf[10]) = (0x03, 95, 7, 14, 65, 10);
        // A dBASE-style header under a .dbf name is not flagged.
        Assert.False(SpreadsheetFormatSniffer.IsMislabeledSpreadsheetExtension(Write("parts.dbf", dbf)));

        // Budget.fmt sits beside Budget.wk1 and so is only a companion. Alone.fmt has no
        // spreadsheet beside it.
        Write("Budget.wk1", [0, 0, 2, 0, 6, 4]);
        Assert.True(CompanionInputFiles.IsCompanionOnly(Write("Budget.fmt", [1])));
        Assert.False(CompanionInputFiles.IsCompanionOnly(Write("Alone.fmt", [1])));
    }

    /// <summary>One pass of the app's Convert: every file to one format, outputs beside the inputs.</summary>
    private static Task<ConversionResult> ConvertAsync(ConversionService service, OutputFormat format, params string[] paths) =>
        service.ConvertParallelAsync(
            paths.Select(p => new WpdFileInfo { FullPath = p, FileName = Path.GetFileName(p), RelativePath = Path.GetFileName(p), Directory = Path.GetDirectoryName(p)! }),
            format, OutputMode.Alongside, null, Path.GetDirectoryName(paths[0])!, true, ConflictResolution.Overwrite);

    private static Task<ConversionResult> ConvertAsync(OutputFormat format, params string[] paths) =>
        ConvertAsync(new ConversionService(ProductConfigurations.LegacyFileConverter), format, paths);

    /// <summary>
    /// Latin1 maps U+0000 to U+00FF to single bytes of the same value, so control codes in the
    /// strings reach the file as written.
    /// </summary>
    private static byte[] Latin1(string text) => Encoding.Latin1.GetBytes(text);

    private static string DocxText(string path)
    {
        using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(path, false);
        return string.Join("\n", doc.MainDocumentPart!.Document!.Body!.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText));
    }

    /// <summary>WordStar 4: a dot command, a high-bit word end, a soft return, ^B bold and ^Y italic.</summary>
    private static byte[] WordStarBytes() =>
        [.. Latin1(".op\r\nThe quick brow"), (byte)('n' | 0x80), .. Latin1(" fox \u0002jumps\u0002 "), 0x8D, 0x0A,
         .. Latin1("over the lazy do"), (byte)('g' | 0x80), .. Latin1(".\r\nSecond \u0019para\u0019graph.\r\n"), 0x1A];

    [Fact]
    public async Task WordStar_converts_to_docx_and_txt_and_a_junk_file_fails()
    {
        var ws = Write("letter.ws4", WordStarBytes());
        // The same WordStar bytes under a .doc name must still go to the WordStar engine.
        var doc = Write("memo.doc", WordStarBytes());
        // An end-of-file byte and zeros: this file must fail without failing the other file in its
        // pass.
        var junk = Write("junk.ws", [0x1A, 0, 0, 0]);
        Assert.Equal(ConversionEngine.WordStar, FormatRegistry.GetEngine(doc));

        var docxPass = await ConvertAsync(OutputFormat.Docx, ws, junk);
        var txtPass = await ConvertAsync(OutputFormat.Txt, doc);

        Assert.Equal(1, docxPass.SuccessCount);
        Assert.Contains(docxPass.FailedFiles, f => f.File.FileName == "junk.ws");
        // The .op dot line is dropped, high-bit letters read as plain ones, and the soft return
        // 0x8D 0x0A joins lines without a break.
        var docx = Path.Combine(_dir, "letter.docx");
        Assert.Equal("The quick brown fox jumps over the lazy dog.\nSecond paragraph.", DocxText(docx));
        using (var word = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(docx, false))
            Assert.Equal("jumps", word.MainDocumentPart!.Document!.Descendants<DocumentFormat.OpenXml.Wordprocessing.Run>()
                .Single(r => r.RunProperties?.Bold is not null).InnerText);
        Assert.Equal(1, txtPass.SuccessCount);
        Assert.StartsWith("The quick brown fox", File.ReadAllText(Path.Combine(_dir, "memo.txt")));
    }

    [Fact]
    public async Task AmiPro_and_SamnaWord_convert_to_two_formats_and_a_foreign_sam_fails()
    {
        // Only [edoc] becomes body text. The @Body Text@ tag, the ">" line and [frm] drop out; <<
        // and <;> give literal < and >; <+!> and <+"> toggle bold and italic; @@ gives @.
        var sam = Write("memo.sam", Latin1("[ver]\r\n\t4\r\n[sty]\r\n\tdefault.sty\r\n[edoc]\r\n@Body Text@Hello <+!>bold<-!> <<world<;>\r\n" +
                                           ">layout line\r\ncontinued\r\n\r\nSecond <+\">para<-\"> @@ 5\r\n\r\n[frm]\r\nframe data\r\n"));
        // The 0x02 inside "Samna\x02 text" disappears from the output.
        var samna = Write("old.sam", [0x1A, 0x53, 0, 0, 0x02, 0x41, 0x0D, 0x0A, .. Latin1("Samna\x02 text\r\nSecond line\r\n"), 0, 0, 0x10]);
        // Only the first five bytes of the Samna file: it must fail.
        var cutSamna = Write("cut.sam", [0x1A, 0x53, 0, 0, 0x02]);
        // No Ami Pro or Samna markers in a .sam file: it must fail.
        var foreign = Write("plain.sam", Latin1("just some text\r\n"));
        Assert.Equal(ConversionEngine.SamnaWord, FormatRegistry.GetEngine(samna));

        var html = await ConvertAsync(OutputFormat.Html, sam, foreign);
        var odt = await ConvertAsync(OutputFormat.Odt, sam);
        var rtf = await ConvertAsync(OutputFormat.Rtf, samna);
        var txt = await ConvertAsync(OutputFormat.Txt, samna, cutSamna);

        Assert.Equal(1, html.SuccessCount);
        Assert.Contains(html.FailedFiles, f => f.File.FileName == "plain.sam");
        Assert.Contains("<p>Hello <b>bold</b> &lt;world&gt; continued</p><p>Second <i>para</i> @ 5</p>", File.ReadAllText(Path.Combine(_dir, "memo.html")));
        Assert.Equal(1, odt.SuccessCount);
        using (var zip = ZipFile.OpenRead(Path.Combine(_dir, "memo.odt")))
        using (var reader = new StreamReader(zip.GetEntry("content.xml")!.Open()))
            Assert.Contains("Hello <text:span text:style-name=\"T1\">bold</text:span>", reader.ReadToEnd());
        Assert.Equal((1, 1), (rtf.SuccessCount, txt.SuccessCount));
        Assert.Contains("Second line", File.ReadAllText(Path.Combine(_dir, "old.rtf")));
        Assert.Equal("Samna text" + Environment.NewLine + "Second line", File.ReadAllText(Path.Combine(_dir, "old.txt")));
        Assert.Contains(txt.FailedFiles, f => f.File.FileName == "cut.sam");
    }

    [Fact]
    public async Task AmiPro_leaves_epub_to_LibreOffice_as_a_docx_the_caller_owns()
    {
        var sam = Write("memo.sam", Latin1("[ver]\r\n\t4\r\n[edoc]\r\nBook text\r\n"));
        var many = await SamConverter.ConvertManyAsync(sam, [(OutputFormat.Epub, Path.Combine(_dir, "memo.epub"))],
            new SamConvertOptions(), default, (_, _) => { });
        // EPUB is not written here. A temporary DOCX is handed back for an office export, and the
        // caller must delete it.
        Assert.True(many.EpubNeedsOfficeExport);
        Assert.Empty(many.Written);
        Assert.Equal("Book text", DocxText(many.EpubSourceDocxPath!));
        Assert.Equal(many.EpubSourceDocxPath, many.TempDocxOwnedByCaller);
        File.Delete(many.TempDocxOwnedByCaller!);
    }

    /// <summary>
    /// An Ami Draw stream with bounds (100, 50)-(119, 59): a type-5 record with the rectangle's
    /// five corner points, then a type-14 container whose nested stream holds a type-4 diagonal.
    /// </summary>
    private static byte[] AmiDrawBytes(bool truncated = false)
    {
        static byte[] Points(int type, params short[] xy)
        {
            var record = new byte[(type == 4 ? 25 : 42) + 2 * xy.Length];
            BitConverter.TryWriteBytes(record.AsSpan(0), (ushort)type);
            BitConverter.TryWriteBytes(record.AsSpan(2), (ushort)record.Length);
            // The point count is the number of x,y pairs.
            BitConverter.TryWriteBytes(record.AsSpan(type == 4 ? 23 : 40), (ushort)(xy.Length / 2));
            for (var i = 0; i < xy.Length; i++)
                BitConverter.TryWriteBytes(record.AsSpan(record.Length - 2 * xy.Length + 2 * i), xy[i]);
            return record;
        }

        static byte[] Stream(uint count, params byte[][] records)
        {
            // A 22-byte header: the signature bytes, the record count at 8, the bounds at 12 to 19
            // and the total length at 20.
            var header = new byte[22];
            "SM\u0002\u0001"u8.CopyTo(header);
            BitConverter.TryWriteBytes(header.AsSpan(8), count);
            foreach (var (at, value) in new[] { (12, 100), (14, 50), (16, 119), (18, 59) })
                BitConverter.TryWriteBytes(header.AsSpan(at), (short)value);
            BitConverter.TryWriteBytes(header.AsSpan(20), (ushort)(22 + records.Sum(r => r.Length)));
            return [.. header, .. records.SelectMany(r => r)];
        }

        var container = new byte[18];
        container[0] = 14;
        container[2] = 18;
        // The rectangle record is 42 + 2 * 10 = 62 bytes, the container 18, the nested stream 22 +
        // 33 = 55. So the outer length is 22 + 135 = 157.
        var bytes = Stream(2, Points(5, 100, 50, 119, 50, 119, 59, 100, 59, 100, 50), container,
            Stream(1, Points(4, 100, 50, 119, 59)));
        // Dropping the last 3 bytes cuts into the nested diagonal record, so the stored lengths no
        // longer match the data.
        return truncated ? bytes[..^3] : bytes;
    }

    private static byte[] PngPixels(byte[] png, out int width)
    {
        width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16));
        using var idat = new MemoryStream();
        // Chunks start after the 8-byte signature. Each is 4 length + 4 type + data + 4 CRC bytes,
        // hence 12 + length.
        for (var pos = 8; pos < png.Length;)
        {
            var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(pos));
            if (Encoding.ASCII.GetString(png, pos + 4, 4) == "IDAT")
                idat.Write(png, pos + 8, length);
            pos += 12 + length;
        }

        idat.Position = 0;
        using var pixels = new MemoryStream();
        // The joined IDAT data form one zlib stream.
        using (var zlib = new ZLibStream(idat, CompressionMode.Decompress))
            zlib.CopyTo(pixels);
        return pixels.ToArray();
    }

    [Fact]
    public async Task AmiDraw_rasterizes_to_png_and_bmp_and_a_truncated_drawing_fails()
    {
        var sdw = Write("chart.sdw", AmiDrawBytes());
        var cut = Write("cut.sdw", AmiDrawBytes(truncated: true));
        Assert.True(FormatRegistry.MatchesContentSignature(sdw));
        Assert.False(FormatRegistry.MatchesContentSignature(cut));

        var png = await ConvertAsync(OutputFormat.Png, sdw, cut);
        var bmp = await ConvertAsync(OutputFormat.Bmp, sdw);

        Assert.Equal(1, png.SuccessCount);
        Assert.Contains(png.FailedFiles, f => f.File.FileName == "cut.sdw");
        // The bounds (100, 50)-(119, 59) are inclusive: 20 by 10 pixels.
        var pixels = PngPixels(File.ReadAllBytes(Path.Combine(_dir, "chart.png")), out var width);
        Assert.Equal(20, width);
        // Each row is a filter byte and then one byte per pixel, so the stride is 21 and pixel
        // (10, 5) is at 5 * 21 + 1 + 10 = 116. This reading assumes 8-bit gray and filter type 0.
        Assert.Equal(0, pixels[5 * (width + 1) + 1 + 10]); // on the diagonal (10, 5)
        Assert.Equal(255, pixels[2 * (width + 1) + 1 + 10]); // inside the rectangle, off the line
        Assert.Equal(1, bmp.SuccessCount);
        // 54 = 14-byte file header + 40-byte info header. A row is 20 pixels * 3 bytes = 60, and
        // rows run bottom-up, so row 9 of 10 is the top.
        var bmpBytes = File.ReadAllBytes(Path.Combine(_dir, "chart.bmp"));
        Assert.Equal(0, bmpBytes[54 + 9 * 60]); // top-left corner (0, 0) is the last row up
    }
}
