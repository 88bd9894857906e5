using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using GalroVik.Preview.Services;
using Microsoft.Data.Sqlite;
using Xunit;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Program.Tests.Preview;

public class PreviewHelperTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("preview-helpers-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Csv_with_quoted_commas_and_newlines_parses_and_renders_to_a_table()
    {
        var rows = CsvGrid.ParseRows("name,notes\r\n\"Smith, J\",\"line1\nline2\"\r\nplain,\"say \"\"hi\"\"\"\n");

        Assert.Equal(3, rows.Count);
        Assert.Equal(["Smith, J", "line1\nline2"], rows[1]);
        Assert.Equal("say \"hi\"", rows[2][1]);
        var grid = CsvSpreadsheetPreview.BuildGrid(rows, 500, 48);
        Assert.Contains("<th>notes</th>", grid.Html);
        Assert.Contains("<td>Smith, J</td><td>line1\nline2</td>", grid.Html);
        Assert.Contains("say &quot;hi&quot;", grid.Html);
        Assert.Equal((2, 2), (grid.ShownDataRows, grid.ShownColumns));
        var cut = CsvSpreadsheetPreview.BuildGrid(rows, 2, 1);
        Assert.Equal((1, 1), (cut.ShownDataRows, cut.ShownColumns));
        Assert.DoesNotContain("plain", cut.Html);
    }

    [Fact]
    public void Office_docx_with_bold_text_and_a_table_becomes_html_through_the_stand_in()
    {
        var path = Path.Combine(_dir, "report.docx");
        using (var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
        {
            doc.AddMainDocumentPart().Document = new W.Document(new W.Body(
                new W.Paragraph(
                    new W.Run(new W.RunProperties(new W.Bold()), new W.Text("Strong words")),
                    new W.Run(new W.Text(" then plain"))),
                new W.Table(new W.TableRow(
                    new W.TableCell(new W.Paragraph(new W.Run(new W.Text("Cell A1")))),
                    new W.TableCell(new W.Paragraph(new W.Run(new W.Text("Cell B1"))))))));
        }

        var html = OfficeHtmlPreview.TryConvert(path, "Report", out var error);

        Assert.Null(error);
        Assert.StartsWith("<!DOCTYPE html", html);
        Assert.Contains("<title>Report</title>", html);
        Assert.Contains("<span style=\"font-weight:bold\">Strong words</span>", html);
        Assert.Contains("<span> then plain</span>", html);
        Assert.Matches("<table[^>]*><tr><td[^>]*><p[^>]*><span>Cell A1</span></p></td><td[^>]*><p[^>]*><span>Cell B1</span>", html);
    }

    [Fact]
    public void Raw_preview_picks_text_for_text_and_hex_for_binary_and_marks_truncation()
    {
        var text = Path.Combine(_dir, "notes.dat");
        File.WriteAllText(text, "plain words\nsecond line é\n");
        var bytes = RawFilePreview.ReadPrefix(text, out var truncated);
        Assert.False(truncated);
        Assert.Equal(RawFileViewMode.Text, RawFilePreview.ChooseMode(bytes, null, null));
        Assert.Equal("plain words\nsecond line é\n", RawFilePreview.TextForDisplay(bytes, null));
        Assert.Equal(RawFileViewMode.Hex, RawFilePreview.ChooseMode(bytes, null, RawFileViewMode.Hex));

        var binary = Path.Combine(_dir, "blob.bin");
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
        Assert.Equal(RawFileViewMode.Text, RawFilePreview.ChooseMode(bytes, "text a provider gave", null));
        Assert.StartsWith("00000000  41 00 FF 00 00 00 00 00  00 00 00 00 00 00 00 00  |A...............|\n00000010  ",
            RawFilePreview.FormatHex(bytes));
    }

    [Fact]
    public void Media_metadata_gives_the_duration_of_a_short_wav()
    {
        var wav = WriteWav("tone.wav", seconds: 3);

        Assert.True(LibraryMediaMetadata.IsAv(".WAV"));
        Assert.False(LibraryMediaMetadata.IsAv(".srt"));
        var content = LibraryMediaMetadata.TryBuildIndexContent(wav);
        Assert.NotNull(content);
        Assert.StartsWith("tone\n", content);
        Assert.Contains("Duration: 0:03", content);
    }

    private string WriteWav(string name, int seconds)
    {
        const int rate = 8000;
        var path = Path.Combine(_dir, name);
        using var writer = new BinaryWriter(File.Create(path));
        var samples = rate * seconds;
        writer.Write("RIFF"u8);
        writer.Write(36 + samples * 2);
        writer.Write("WAVEfmt "u8);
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
