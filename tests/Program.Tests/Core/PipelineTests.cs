/*
 * Runs the conversion pipeline end to end on real files in fresh temp folders. DirectoryScanner
 * finds the inputs, including entries inside zip archives, and
 * ConversionService.ConvertParallelAsync converts them, either through LibreOffice or, when no
 * LibreOffice is initialised, through a managed WordPerfect converter. Outputs are checked by
 * reading them back: the raw document.xml for .docx files, and page text or font names through
 * PdfPig for .pdf files.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using JalmeTra.Core.Conversion;
using UglyToad.PdfPig;
using Xunit;

namespace Program.Tests.Core;

public class PipelineTests
{
    [Fact]
    public void App_mode_names_save_as_the_names_settings_read_back()
    {
        // 001 saves ToString() of its own names and reads back the stored ones.
        Assert.Equal("InPlaceAlongside", OutputMode.Alongside.ToString());
        Assert.Equal("InPlaceReplace", OutputMode.Replace.ToString());
        Assert.Equal("MirrorStructure", OutputMode.Mirror.ToString());
        Assert.Equal("AutoRename", ConflictResolution.Rename.ToString());
    }

    [Fact]
    public async Task LibreOffice_converts_found_inputs_and_reports_skips_and_failures()
    {
        TestEnvironment.UseLibreOffice();
        var dir = NewDir();
        // Three inputs are set up: a convertible RTF, a .docx whose content is not a complete
        // document, and a zip holding a second RTF to exercise the archive path.
        File.WriteAllText(Path.Combine(dir, "letter.rtf"), @"{\rtf1\ansi Hello from the pipeline\par}");
        File.WriteAllText(Path.Combine(dir, "broken.docx"), "PK\u0003\u0004 truncated");
        using (var zip = ZipFile.Open(Path.Combine(dir, "bundle.zip"), ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("inner.rtf").Open()))
                w.Write(@"{\rtf1\ansi Zipped text\par}");

        // With lookInsideArchives set, the scanner lists inner.rtf as a file of its own that
        // carries SourceArchivePath, while letter.rtf is a plain file.
        var scan = await new DirectoryScanner(ProductConfigurations.LegacyFileConverter).ScanAsync(dir, lookInsideArchives: true);
        var files = Flatten(scan.RootFolder!).ToList();
        Assert.Contains(files, f => f.FileName == "letter.rtf" && !f.IsFromArchive);
        Assert.Contains(files, f => f.FileName == "inner.rtf" && f.SourceArchivePath != null);

        var service = new ConversionService(ProductConfigurations.LegacyFileConverter);
        Assert.True(await service.InitializeAsync());
        var notified = new List<string>();
        // The Docx pass reports each success through onSuccessfulFile. The PDF pass then runs the
        // same list again into the same folder.
        var docx = await service.ConvertParallelAsync(files, OutputFormat.Docx, OutputMode.Alongside, null, dir, true,
            ConflictResolution.Rename, onSuccessfulFile: f => notified.Add(f.OutputPath));
        var pdf = await service.ConvertParallelAsync(files, OutputFormat.Pdf, OutputMode.Alongside, null, dir, true,
            ConflictResolution.Rename);

        Assert.Contains("Hello from the pipeline", DocxText(Path.Combine(dir, "letter.docx")));
        // Both sides are sorted because parallel conversion gives no fixed order. The callback
        // must fire once for each successful file and for no other.
        Assert.Equal(docx.SuccessfulFiles.Select(f => f.OutputPath).Order(), notified.Order());
        // broken.docx is already in the target format, so the Docx pass skips it with
        // AlreadyTargetFormatReason without trying to convert it. The PDF pass does try it and
        // records a failure.
        Assert.Contains(docx.SkippedFiles, s => s.File.FileName == "broken.docx" && s.Reason == ConversionService.AlreadyTargetFormatReason);
        using (var doc = PdfDocument.Open(Path.Combine(dir, "letter.pdf")))
            Assert.Contains("Hello from the pipeline", string.Concat(doc.GetPages().Select(p => p.Text)));
        Assert.Contains(pdf.SuccessfulFiles, s => s.SourceFile.FileName == "inner.rtf");
        Assert.Contains(pdf.FailedFiles, f => f.File.FileName == "broken.docx");
        // TotalCount is 3: letter.rtf, broken.docx and inner.rtf. The zip itself is not counted as
        // an input.
        Assert.Equal(3, pdf.TotalCount);
    }

    [Fact]
    public async Task WordPerfect_falls_back_to_the_managed_converter_without_LibreOffice_and_Replace_removes_the_source()
    {
        var dir = NewDir();
        var wpd = Path.Combine(dir, "memo.wpd");
        byte[] header = [0xFF, (byte)'W', (byte)'P', (byte)'C', 16, 0, 0, 0, 1, 10, 0, 0, 0, 0, 0, 0];
        // C0 45 01 C0: WP5.1 extended character 0x45 of set 1, an e acute.
        File.WriteAllBytes(wpd, [.. header, .. Encoding.ASCII.GetBytes("Managed fallback text\nCaf"), 0xC0, 0x45, 0x01, 0xC0, .. Encoding.ASCII.GetBytes("s line")]);
        // The file info is built by hand, so no scanner runs, and the service below is created
        // without a product configuration.
        var file = new WpdFileInfo { FullPath = wpd, FileName = "memo.wpd", RelativePath = "memo.wpd", Directory = dir };

        // No InitializeAsync: no LibreOffice is configured.
        var result = await new ConversionService().ConvertParallelAsync([file], OutputFormat.Docx, OutputMode.Replace,
            null, dir, true, ConflictResolution.Overwrite);

        Assert.Equal(1, result.SuccessCount);
        Assert.Contains("Managed fallback text", DocxText(Path.Combine(dir, "memo.docx")));
        Assert.Contains("Cafés line", DocxText(Path.Combine(dir, "memo.docx")));
        // With Replace, the source is deleted once its output has been written.
        Assert.False(File.Exists(wpd));
    }

    [Fact]
    public async Task A_font_mapping_sets_the_font_in_the_pdf()
    {
        TestEnvironment.UseLibreOffice();
        var dir = NewDir();
        var rtf = Path.Combine(dir, "mapped.rtf");
        // The RTF's font table names a font, Zyx Nowhere, that the mapping below must replace with
        // DejaVu Serif in the PDF.
        File.WriteAllText(rtf, @"{\rtf1\ansi{\fonttbl{\f0 Zyx Nowhere;}}\f0 Mapped text\par}");
        var service = new ConversionService(ProductConfigurations.LegacyFileConverter);
        Assert.True(await service.InitializeAsync());
        var options = new ConversionOptions { FontMappings = [new FontMappingEntry { SourceFont = "Zyx Nowhere", TargetFont = "DejaVu Serif" }] };

        var result = await service.ConvertParallelAsync([new WpdFileInfo { FullPath = rtf, FileName = "mapped.rtf", RelativePath = "mapped.rtf", Directory = dir }],
            OutputFormat.Pdf, OutputMode.Alongside, null, dir, true, ConflictResolution.Overwrite, options: options);

        Assert.Equal(1, result.SuccessCount);
        using var pdf = PdfDocument.Open(Path.Combine(dir, "mapped.pdf"));
        // An embedded font name may carry a subset tag before '+', so only the part after the last
        // '+' is compared. Every letter on page 1 must use DejaVuSerif.
        Assert.Equal(["DejaVuSerif"], pdf.GetPage(1).Letters.Select(l => l.FontName.Split('+')[^1]).Distinct());
    }

    [Fact]
    public async Task A_Word_97_doc_converts_to_docx()
    {
        var soffice = TestEnvironment.UseLibreOffice();
        var dir = NewDir();
        File.WriteAllText(Path.Combine(dir, "memo.rtf"), @"{\rtf1\ansi Word 97 text\par}");
        var toDoc = new ProcessStartInfo(soffice, ["--headless", $"-env:UserInstallation=file://{dir}/profile", "--convert-to", "doc", "--outdir", dir, Path.Combine(dir, "memo.rtf")]);
        toDoc.Environment.Remove("URE_BOOTSTRAP"); // InitializeAsync sets it process-wide to where a Windows install keeps fundamental.ini
        using (var lo = Process.Start(toDoc)!)
            lo.WaitForExit();
        var doc = Path.Combine(dir, "memo.doc");
        var service = new ConversionService(ProductConfigurations.LegacyFileConverter);
        Assert.True(await service.InitializeAsync());

        var result = await service.ConvertParallelAsync([new WpdFileInfo { FullPath = doc, FileName = "memo.doc", RelativePath = "memo.doc", Directory = dir }],
            OutputFormat.Docx, OutputMode.Alongside, null, dir, true, ConflictResolution.Overwrite);

        Assert.Equal(1, result.SuccessCount);
        Assert.Contains("Word 97 text", DocxText(Path.Combine(dir, "memo.docx")));
    }

    private static string NewDir()
    {
        // Each call makes a new, uniquely named folder under the temp path. Nothing deletes it
        // afterwards.
        var dir = Path.Combine(Path.GetTempPath(), "pipeline-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Returns the folder's own files first, then each subfolder's files recursively, depth first.
    /// </summary>
    private static IEnumerable<WpdFileInfo> Flatten(WpdFolderInfo folder) =>
        folder.Files.Concat(folder.SubFolders.SelectMany(Flatten));

    private static string DocxText(string path)
    {
        // Returns the raw XML of the main document part, so assertions match text only where it
        // sits contiguously in that XML.
        using var zip = ZipFile.OpenRead(path);
        using var reader = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
        return reader.ReadToEnd();
    }
}
