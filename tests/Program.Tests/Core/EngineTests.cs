using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using JalmeTra.Core.Conversion;
using JalmeTra.Core.Conversion.Speech;
using UglyToad.PdfPig;
using Xunit;

namespace Program.Tests.Core;

/// <summary>The engines that drive outside programs (Debian's ImageMagick, ffmpeg, TeX, Ghostscript, wimtools).</summary>
public class EngineTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("engines-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string P(string name) => Path.Combine(_dir, name);

    private static string Run(string exe, params string[] args)
    {
        var startInfo = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        using var process = Process.Start(startInfo)!;
        // stderr is drained asynchronously while stdout is read, so a child that fills either pipe
        // cannot block while the other is awaited.
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // A non-zero exit fails the test, with the tool's stderr as the message.
        Assert.True(process.ExitCode == 0, $"{exe}: {stderr.Result}");
        return stdout.Trim();
    }

    private static (int Width, int Height) PngSize(byte[] png)
    {
        Assert.Equal("\x89PNG", System.Text.Encoding.Latin1.GetString(png, 0, 4));
        // The IHDR width and height are big-endian at 16 and 20. That is 8 signature bytes, then
        // the chunk's 4-byte length and 4-byte type.
        return (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }

    private static string PdfText(string pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        return string.Join(" ", doc.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
    }

    /// <summary>Converts files of the test's folder as the apps do, each beside its input.</summary>
    private async Task Convert(OutputFormat format, params string[] names)
    {
        // FileSize is read from disk, so every named file must exist before Convert is called.
        var files = names.Select(n => new WpdFileInfo
        {
            FullPath = P(n), RelativePath = n, FileName = n, Directory = _dir, FileSize = new FileInfo(P(n)).Length,
        });
        var result = await new ConversionService(ProductConfigurations.LegacyFileConverter).ConvertParallelAsync(
            files, format, OutputMode.Alongside, null, _dir, true, ConflictResolution.Overwrite);
        Assert.True(result.SuccessCount == names.Length, string.Join("; ", result.FailedFiles.Select(f => f.Error)));
    }

    [Fact]
    public async Task Images_convert_through_ImageMagick_and_read_back_at_their_size()
    {
        Run("convert", "-size", "7x5", "xc:red", P("in.png"));
        Run("convert", "-size", "7x5", "xc:blue", P("photo.heic"));
        await Convert(OutputFormat.Jpg, "in.png");
        await Convert(OutputFormat.Webp, "in.png");
        await Convert(OutputFormat.Png, "photo.heic");

        // Latin1 maps each byte to the char of the same value, so the magic strings compare raw
        // bytes.
        foreach (var (output, magic) in new[] { ("in.jpg", "\xFF\xD8\xFF"), ("in.webp", "RIFF"), ("photo.png", "\x89PNG") })
        {
            var bytes = File.ReadAllBytes(P(output));
            Assert.StartsWith(magic, System.Text.Encoding.Latin1.GetString(bytes));
            // Read back to PNG as the WordPerfect post-processor does with embedded graphics.
            Assert.True(ImageMagickCli.TryConvertToPng(bytes, Path.GetExtension(output), out var png));
            // The 7x5 source size must survive both the conversion and the read-back.
            Assert.Equal((7, 5), PngSize(png));
        }
    }

    [Fact]
    public async Task Audio_and_video_convert_through_ffmpeg_with_the_subtitle_sidecar()
    {
        // lavfi generates the one-second 440 Hz tone, so no input file is needed.
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=1", P("tone.wav"));
        File.WriteAllText(P("subs.srt"), "1\n00:00:00,000 --> 00:00:00,900\nHello from the subtitle track\n");
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=duration=1:size=64x48:rate=10", "-i", P("subs.srt"),
            "-c:s", "srt", P("clip.mkv"));
        // Speech-to-text needs models/whisper/ggml-tiny.bin, absent here: that pass skips cleanly.
        SpeechSttCoordinator.ResetEngineForTests();

        await Convert(OutputFormat.Mp3, "tone.wav");
        await Convert(OutputFormat.Mp4, "clip.mkv");

        Assert.Equal("mp3", Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_name", "-of", "csv=p=0", P("tone.mp3")));
        Assert.Equal("video", Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_type", "-of", "csv=p=0", P("clip.mp4")));
        Assert.Contains("Hello from the subtitle track", File.ReadAllText(P("clip.srt")));
        Assert.False(File.Exists(P("tone.txt")));
    }

    [Fact]
    public async Task Tex_pcl_and_xps_documents_convert_to_pdf_with_their_text()
    {
        // \input{part} must find part.tex beside the source; the second PDF assertion checks its
        // text.
        File.WriteAllText(P("paper.tex"), "\\documentclass{article}\\begin{document}Hello from \\LaTeX{} $E=mc^2$ \\input{part}\\end{document}\n");
        File.WriteAllText(P("part.tex"), "Text from the part beside it\n");
        File.WriteAllBytes(P("job.pcl"), System.Text.Encoding.ASCII.GetBytes(
            "\x1b%-12345X@PJL ENTER LANGUAGE=PCL\r\n\x1bE\x1b&l0O\x1b(s0p12h10v0s0b3THello from PCL\r\nSecond line\f\x1bE"));
        using (var zip = ZipFile.Open(P("doc.xps"), ZipArchiveMode.Create))
        {
            void Part(string name, string xml) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(xml); }
            Part("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"/>");
            Part("FixedDocumentSequence.fdseq", "<FixedDocumentSequence><DocumentReference Source=\"/Documents/1/FixedDocument.fdoc\"/></FixedDocumentSequence>");
            Part("Documents/1/FixedDocument.fdoc", "<FixedDocument><PageContent Source=\"Pages/1.fpage\"/></FixedDocument>");
            Part("Documents/1/Pages/1.fpage", "<FixedPage Width=\"816\" Height=\"1056\"><Canvas RenderTransform=\"1,0,0,1,0,100\">" +
                "<Glyphs OriginX=\"96\" OriginY=\"96\" FontRenderingEmSize=\"16\" UnicodeString=\"Hello from XPS\"/></Canvas></FixedPage>");
        }

        await Convert(OutputFormat.Pdf, "paper.tex", "job.pcl", "doc.xps");

        Assert.Contains("Hello from", PdfText(P("paper.pdf")));
        Assert.Contains("Text from the part beside it", PdfText(P("paper.pdf")));
        Assert.Contains("Hello from PCL", PdfText(P("job.pdf")));
        // The PJL job header must not reach the page as text.
        Assert.DoesNotContain("PJL", PdfText(P("job.pdf")));
        Assert.Equal("Hello from XPS", PdfText(P("doc.pdf")));
        using var pdf = PdfDocument.Open(P("doc.pdf"));
        var letter = pdf.GetPage(1).Letters[0];
        // XPS units are 1/96 inch and PDF points 1/72. So x = 96 px is 72 pt. y = 96 + 100 from
        // the transform = 196 px = 147 pt from the top, which on a 1056 px (792 pt) page is 792 -
        // 147 from the bottom.
        Assert.Equal((72, 792 - 147), ((int)letter.StartBaseLine.X, (int)letter.StartBaseLine.Y));
    }

    [Fact]
    public void Wim_image_made_by_wimlib_is_extracted_by_ArchiveExtractor()
    {
        Directory.CreateDirectory(P("tree/docs"));
        File.WriteAllText(P("tree/docs/readme.txt"), "inside the wim");
        Run("wimlib-imagex", "capture", P("tree"), P("image.wim"), "--compress=none");

        var result = new ArchiveExtractor().Extract(P("image.wim"));
        try
        {
            Assert.True(result.Success, result.Error);
            Assert.Equal(1, result.FileCount);
            Assert.Equal("inside the wim", File.ReadAllText(Path.Combine(result.ExtractRoot, "docs", "readme.txt")));
        }
        finally
        {
            // Dispose only removes _dir, so the extraction folder is deleted here even when an
            // assertion fails.
            Directory.Delete(result.ExtractRoot, true);
        }
    }
}
