/*
 * Drives the HEIC product's scanner, parallel converter, preview and history services against real
 * images. ImageMagick's convert writes the images into a per-test temp folder, and identify
 * measures the outputs. The conversion tests walk through output modes and conflict rules over
 * repeated runs of one ConversionService, so each run's expectations depend on the files that
 * earlier runs left behind. A trial test uses the core LicenseManager with its own storage. A
 * separate class checks that initialisation fails when ImageMagick is not on PATH.
 */
using System.Diagnostics;
using HEICConverter.Core.Conversion;
using HEICConverter.Core.History;
using HEICConverter.Core.Licensing;
using HEICConverter.Core.Preview;
using JalmeTra.Core.Licensing;
using Xunit;
using ParallelConversionProgress = JalmeTra.Core.Conversion.ParallelConversionProgress;

namespace Program.Tests.Heic;

public class HeicCoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("heic").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Writes a real HEIC image of the given size with ImageMagick.</summary>
    private string MakeHeic(string relativePath, int width = 64, int height = 32)
    {
        // Subfolders in relativePath are created first. The gradient gives a picture of exactly
        // width by height pixels, and the assertion stops the test early if no file was written.
        var path = Path.Combine(_dir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var p = Process.Start("convert", new[] { "-size", $"{width}x{height}", "gradient:red-blue", path })!;
        p.WaitForExit();
        Assert.True(File.Exists(path), "ImageMagick could not write " + path);
        return path;
    }

    private static (int W, int H) SizeOf(string path)
    {
        // The [0] suffix asks identify for the first image only, so the output is a single "W H"
        // pair; for example, "64 32" parses to (64, 32).
        var psi = new ProcessStartInfo("identify", new[] { "-format", "%w %h", path + "[0]" }) { RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var parts = p.StandardOutput.ReadToEnd().Split(' ');
        p.WaitForExit();
        return (int.Parse(parts[0]), int.Parse(parts[1]));
    }

    [Fact]
    public void Scanner_finds_heic_and_heif_with_and_without_subfolders()
    {
        MakeHeic("a.heic");
        // b.HEIF is a copy with an upper-case .HEIF extension, which must still be found;
        // notes.txt must not be.
        File.Copy(Path.Combine(_dir, "a.heic"), Path.Combine(_dir, "b.HEIF"));
        File.WriteAllText(Path.Combine(_dir, "notes.txt"), "x");
        MakeHeic("sub/c.heic");
        var scanner = new DirectoryScanner();

        Assert.Equal(new[] { "a.heic", "b.HEIF" }, scanner.ScanDirectory(_dir, false).Select(f => f.FileName).OrderBy(n => n));
        // Searching subfolders adds sub/c.heic, which makes 3.
        Assert.Equal(3, scanner.ScanDirectory(_dir, true).Count());
    }

    [Fact]
    public async Task Converts_in_mirror_mode_keeping_structure_and_honours_conflicts()
    {
        MakeHeic("in/one.heic", 64, 32);
        MakeHeic("in/deep/two.heic", 40, 20);
        // broken.heic is a few bytes that cannot be decoded, so every run has exactly one failure.
        File.WriteAllBytes(Path.Combine(_dir, "in", "broken.heic"), new byte[] { 0, 0, 0, 0x18, (byte)'f', (byte)'t', (byte)'y', (byte)'p', 1, 2, 3 });
        var root = Path.Combine(_dir, "in");
        var outDir = Path.Combine(_dir, "out");
        var files = new DirectoryScanner().ScanDirectory(root, true).ToList();
        var service = new ConversionService();
        Assert.True(await service.InitializeAsync());

        // Every run converts the same scanned list into out with Mirror, so deep/two.heic lands in
        // out/deep/two.jpg. Each run is started on the thread pool through Task.Run.
        async Task<ConversionResult> Run(OutputFormat format, ConflictResolution conflicts) =>
            await Task.Run(() => service.ConvertParallelAsync(files, format, OutputMode.Mirror, outDir, root, true,
                conflicts, new Progress<ParallelConversionProgress>(), CancellationToken.None, false));

        var jpg = await Run(OutputFormat.Jpg, ConflictResolution.Overwrite);
        Assert.Equal(2, jpg.SuccessCount);
        Assert.Equal(Path.GetFileName(Path.Combine(root, "broken.heic")), jpg.FailedFiles.Single().File.FileName);
        // Mirror keeps the pixel sizes: 64×32 and 40×20 come out unchanged.
        Assert.Equal((64, 32), SizeOf(Path.Combine(outDir, "one.jpg")));
        Assert.Equal((40, 20), SizeOf(Path.Combine(outDir, "deep", "two.jpg")));

        var pdf = await Run(OutputFormat.Pdf, ConflictResolution.Overwrite);
        Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(outDir, "deep", "two.pdf"))[..4]);
        Assert.Equal(2, pdf.SuccessCount);

        // Both JPEGs from the first run still exist, so Skip leaves them alone and reports 2
        // skipped.
        var skipped = await Run(OutputFormat.Jpg, ConflictResolution.Skip);
        Assert.Equal(2, skipped.SkippedCount);

        // AutoRename keeps the existing outputs and adds " (1)" before the extension, in each
        // folder separately.
        var renamed = await Run(OutputFormat.Jpg, ConflictResolution.AutoRename);
        Assert.Contains(renamed.SuccessfulFiles, f => f.OutputFileName == "one (1).jpg");
        Assert.True(File.Exists(Path.Combine(outDir, "deep", "two (1).jpg")));
    }

    [Fact]
    public async Task Replace_with_two_formats_keeps_both_outputs_and_deletes_the_originals_once()
    {
        MakeHeic("a.heic");
        MakeHeic("b.heic");
        var files = new DirectoryScanner().ScanDirectory(_dir, false).ToList();
        var service = new ConversionService();
        Assert.True(await service.InitializeAsync());
        var formats = new[] { OutputFormat.Jpg, OutputFormat.Png };

        // As MainWindow runs it: one pass per format, every pass but the last as Alongside.
        for (var fi = 0; fi < formats.Length; fi++)
        {
            // Every pass but the last writes alongside and keeps the sources. Only the final
            // Replace pass deletes them, after both formats exist, which leaves exactly four
            // outputs and no .heic file.
            var result = await Task.Run(() => service.ConvertParallelAsync(files, formats[fi],
                fi < formats.Length - 1 ? OutputMode.Alongside : OutputMode.Replace, null, _dir, false,
                ConflictResolution.Overwrite, new Progress<ParallelConversionProgress>(), CancellationToken.None, false, "{name}"));
            Assert.Equal(2, result.SuccessCount);
        }

        Assert.Equal(new[] { "a.jpg", "a.png", "b.jpg", "b.png" }, Directory.GetFiles(_dir).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public async Task Naming_pattern_expands_name_counter_and_date_and_falls_back_to_the_name()
    {
        MakeHeic("IMG_0001.heic");
        MakeHeic("IMG_0002.heic");
        var files = new DirectoryScanner().ScanDirectory(_dir, false).OrderBy(f => f.FileName).ToList();
        var service = new ConversionService();
        Assert.True(await service.InitializeAsync());

        // All runs write into the same out folder with Overwrite, so a later run replaces earlier
        // outputs of the same name instead of renaming them.
        async Task<IEnumerable<string>> Run(string pattern) =>
            (await Task.Run(() => service.ConvertParallelAsync(files, OutputFormat.Jpg, OutputMode.Mirror, Path.Combine(_dir, "out"), _dir, false,
                ConflictResolution.Overwrite, new Progress<ParallelConversionProgress>(), CancellationToken.None, false, pattern)))
                .SuccessfulFiles.Select(f => f.OutputFileName).OrderBy(n => n);

        // The files are sorted by name and the counter follows that order, padded to four digits
        // here, so IMG_0001 gets 0001.
        Assert.Equal(new[] { "IMG_0001_0001.jpg", "IMG_0002_0002.jpg" }, await Run("{name}_{counter}"));
        Assert.Equal($"IMG_0001_{DateTime.Now:yyyy-MM-dd}.jpg", (await Run("{name}_{date}")).First());
        // A blank pattern falls back to the source file's name.
        Assert.Equal(new[] { "IMG_0001.jpg", "IMG_0002.jpg" }, await Run(" "));
    }

    [Fact]
    public async Task Replace_renames_a_clash_within_the_batch_even_under_Overwrite()
    {
        MakeHeic("IMG_0001.heic", 800, 600);
        MakeHeic("IMG_0002.HEIC", 1200, 400);
        var files = new DirectoryScanner().ScanDirectory(_dir, false).OrderBy(f => f.FileName).ToList();
        var service = new ConversionService();
        Assert.True(await service.InitializeAsync());

        // {date} gives both files the same name. Within one batch, the second output gets " (1)"
        // even under Overwrite, so no output replaces another.
        var result = await Task.Run(() => service.ConvertParallelAsync(files, OutputFormat.Jpg, OutputMode.Replace, null, _dir, false,
            ConflictResolution.Overwrite, new Progress<ParallelConversionProgress>(), CancellationToken.None, false, "{date}"));

        var date = DateTime.Now.ToString("yyyy-MM-dd");
        Assert.Equal(2, result.SuccessCount);
        Assert.Equal(new[] { $"{date} (1).jpg", $"{date}.jpg" }, Directory.GetFiles(_dir).Select(Path.GetFileName).OrderBy(n => n));
        // The sizes tell the outputs apart: IMG_0001 (800×600) keeps the plain name and IMG_0002
        // (1200×400) gets " (1)".
        Assert.Equal((800, 600), SizeOf(Path.Combine(_dir, $"{date}.jpg")));
        Assert.Equal((1200, 400), SizeOf(Path.Combine(_dir, $"{date} (1).jpg")));
    }

    [Fact]
    public async Task Preview_fits_the_longest_side_into_max_size()
    {
        var path = MakeHeic("big.heic", 300, 120);
        var service = new PreviewService();

        // 300×120 is fitted into 100. The longer side scales by 100/300, so 120 becomes 40, which
        // gives 100×40.
        var png = await service.GeneratePreviewAsync(path, 100, CancellationToken.None);
        var previewPath = Path.Combine(_dir, "preview.png");
        File.WriteAllBytes(previewPath, png);

        Assert.Equal((100, 40), SizeOf(previewPath));
        // The metadata reports the source image's own size, not the preview's size.
        var meta = await service.GetBasicMetadataAsync(path, CancellationToken.None);
        Assert.Equal((300, 120), (meta.Width, meta.Height));
    }

    [Fact]
    public void History_session_is_read_back()
    {
        var service = new ConversionHistoryService();
        // Sessions persist in the service's storage across runs, so the count is compared with the
        // number that was there before.
        var before = service.GetSessions().Count;
        service.AddSession(new ConversionSession { Formats = ["JPEG Image (.jpg)"], SuccessCount = 2, Files = [new ConversionFileRecord { SourceFileName = "a.heic", Status = "success" }] });

        var saved = service.GetSessions();
        Assert.Equal(before + 1, saved.Count);
        Assert.Equal("a.heic", saved[^1].Files.Single().SourceFileName);
    }

    [Fact]
    public void Trial_counts_down_per_first_pass_and_expires()
    {
        // The HEIC product with storage of its own, so the user's own trial file is never touched.
        var heic = HeicProduct.Configuration;
        // Every field is copied, including TrialFileLimit, but the copy gets a unique
        // StorageBaseName so the trial count starts fresh.
        var product = new JalmeTra.Core.Conversion.ProductConfiguration
        {
            ProductId = heic.ProductId, DisplayName = heic.DisplayName, SourceFormatLabel = heic.SourceFormatLabel,
            InputExtensions = heic.InputExtensions, SupportedOutputFormats = heic.SupportedOutputFormats, OutputFamily = heic.OutputFamily,
            LicensePrefix = heic.LicensePrefix, PlusLicensePrefix = heic.PlusLicensePrefix, EulaResourceBaseName = heic.EulaResourceBaseName,
            TrialFileLimit = heic.TrialFileLimit, StorageBaseName = "HeicTrialTest" + Guid.NewGuid().ToString("N")
        };
        var manager = new LicenseManager(product);
        // A trial's first pass charges 5 and its second pass charges 0, so a new manager over the
        // same storage sees the limit less 5 remaining.
        manager.RecordConversions(TrialPassAccounting.FilesToRecord(true, true, 5));
        manager.RecordConversions(TrialPassAccounting.FilesToRecord(true, false, 5));

        Assert.Equal(manager.TrialFileLimit - 5, new LicenseManager(product).GetStatus().TrialFilesRemaining);
        // Recording a whole limit more pushes the used count past the limit. The product then
        // reports Expired and refuses to convert.
        manager.RecordConversions(manager.TrialFileLimit);
        Assert.Equal(LicenseState.Expired, manager.GetStatus().State);
        Assert.False(manager.CanConvert());
    }
}

/// <summary>
/// xUnit runs tests of the same named collection one after another. This matters here because PATH
/// is changed below for the whole process.
/// </summary>
[Collection("Environment")]
public class HeicMagickMissingTests
{
    [Fact]
    public async Task InitializeAsync_is_false_when_ImageMagick_cannot_be_found()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH is pointed at an empty temp folder, so no ImageMagick executable can be found
        // there. The finally block restores it even if the assertion fails.
        Environment.SetEnvironmentVariable("PATH", Directory.CreateTempSubdirectory("nopath").FullName);
        try
        {
            Assert.False(await new ConversionService().InitializeAsync());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
