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
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{exe}: {stderr.Result}");
        return stdout.Trim();
    }

    private static (int Width, int Height) PngSize(byte[] png)
    {
        Assert.Equal("\x89PNG", System.Text.Encoding.Latin1.GetString(png, 0, 4));
        return (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }

    private static string PdfText(string pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        return string.Join(" ", doc.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
    }

    [Fact]
    public async Task Images_convert_through_ImageMagick_and_read_back_at_their_size()
    {
        Run("convert", "-size", "7x5", "xc:red", P("in.png"));
        Run("convert", "-size", "7x5", "xc:blue", P("photo.heic"));

        foreach (var (input, format, magic) in new[]
                 {
                     ("in.png", OutputFormat.Jpg, "\xFF\xD8\xFF"), ("in.png", OutputFormat.Webp, "RIFF"),
                     ("photo.heic", OutputFormat.Png, "\x89PNG"),
                 })
        {
            var output = P("out" + format.GetExtension());
            var (ok, error) = await ImageMagickCli.ConvertAsync(P(input), output, format, CancellationToken.None);
            Assert.True(ok, error);
            var bytes = File.ReadAllBytes(output);
            Assert.StartsWith(magic, System.Text.Encoding.Latin1.GetString(bytes));
            // Read back to PNG as the WordPerfect post-processor does with embedded graphics.
            Assert.True(ImageMagickCli.TryConvertToPng(bytes, format.GetExtension(), out var png));
            Assert.Equal((7, 5), PngSize(png));
        }

        var (failed, message) = await ImageMagickCli.ConvertAsync(P("in.png") + ".missing", P("x.jpg"), OutputFormat.Jpg, CancellationToken.None);
        Assert.False(failed);
        Assert.Contains("ImageMagick", message);
    }

    [Fact]
    public async Task Audio_and_video_convert_through_ffmpeg_with_the_subtitle_sidecar()
    {
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=1", P("tone.wav"));
        var (ok, error) = await FfmpegConverter.ConvertAsync(P("tone.wav"), P("tone.mp3"), OutputFormat.Mp3, CancellationToken.None);
        Assert.True(ok, error);
        Assert.Equal("mp3", Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_name", "-of", "csv=p=0", P("tone.mp3")));

        File.WriteAllText(P("subs.srt"), "1\n00:00:00,000 --> 00:00:00,900\nHello from the subtitle track\n");
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=duration=1:size=64x48:rate=10", "-i", P("subs.srt"),
            "-c:s", "srt", P("clip.mkv"));
        (ok, error) = await FfmpegConverter.ConvertAsync(P("clip.mkv"), P("clip.mp4"), OutputFormat.Mp4, CancellationToken.None);
        Assert.True(ok, error);
        Assert.Equal("video", Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_type", "-of", "csv=p=0", P("clip.mp4")));

        // The sidecar pass, as EmbeddedSubtitleCoordinator makes it: probe the input, extract its first text stream.
        var stream = Assert.Single(await FfmpegConverter.ProbeSubtitleStreamsAsync(P("clip.mkv"), CancellationToken.None));
        Assert.Equal(SubtitleCodecKind.TextSrt, stream.Kind);
        var (extracted, tail) = await FfmpegConverter.ExtractSubtitleStreamAsync(P("clip.mkv"), stream, P("clip.srt"), CancellationToken.None);
        Assert.True(extracted, tail);
        Assert.Contains("Hello from the subtitle track", File.ReadAllText(P("clip.srt")));

        // Speech-to-text needs models/whisper/ggml-tiny.bin, absent here: the pass skips cleanly.
        var log = new List<string>();
        SpeechSttCoordinator.ResetEngineForTests();
        Assert.Empty(await SpeechSttCoordinator.ProcessConvertedOutputsAsync(P("tone.wav"), [P("tone.mp3")], log.Add));
        Assert.Contains(log, l => l.Contains("Whisper unavailable"));
    }

    [Fact]
    public void Tex_pcl_and_xps_documents_convert_to_pdf_with_their_text()
    {
        File.WriteAllText(P("paper.tex"), "\\documentclass{article}\\begin{document}Hello from \\LaTeX{} $E=mc^2$\\end{document}\n");
        Assert.True(LatexDocumentConverter.TryCompileToPdf(P("paper.tex"), P("paper.pdf"), out var error), error);
        Assert.Contains("Hello from", PdfText(P("paper.pdf")));

        File.WriteAllBytes(P("job.pcl"), System.Text.Encoding.ASCII.GetBytes(
            "\x1b%-12345X@PJL ENTER LANGUAGE=PCL\r\n\x1bE\x1b&l0O\x1b(s0p12h10v0s0b3THello from PCL\r\nSecond line\f\x1bE"));
        Assert.True(PclDocumentConverter.TryConvertToPdf(P("job.pcl"), P("job.pdf"), out error), error);
        Assert.Contains("Hello from PCL", PdfText(P("job.pdf")));
        Assert.DoesNotContain("PJL", PdfText(P("job.pdf")));

        using (var zip = ZipFile.Open(P("doc.xps"), ZipArchiveMode.Create))
        {
            void Part(string name, string xml) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(xml); }
            Part("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"/>");
            Part("FixedDocumentSequence.fdseq", "<FixedDocumentSequence><DocumentReference Source=\"/Documents/1/FixedDocument.fdoc\"/></FixedDocumentSequence>");
            Part("Documents/1/FixedDocument.fdoc", "<FixedDocument><PageContent Source=\"Pages/1.fpage\"/></FixedDocument>");
            Part("Documents/1/Pages/1.fpage", "<FixedPage Width=\"816\" Height=\"1056\"><Canvas RenderTransform=\"1,0,0,1,0,100\">" +
                "<Glyphs OriginX=\"96\" OriginY=\"96\" FontRenderingEmSize=\"16\" UnicodeString=\"Hello from XPS\"/></Canvas></FixedPage>");
        }
        Assert.True(XpsDocumentConverter.TryConvertToPdf(P("doc.xps"), P("doc.pdf"), out error), error);
        using var pdf = PdfDocument.Open(P("doc.pdf"));
        var letter = pdf.GetPage(1).Letters[0];
        Assert.Equal("Hello from XPS", PdfText(P("doc.pdf")));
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
            Directory.Delete(result.ExtractRoot, true);
        }
    }
}
