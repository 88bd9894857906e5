/*
 * Tests the services around conversion: the folder watcher, saved history and lifetime totals,
 * named presets, extension-filtered scanning and file name pattern previews. Each test gets its
 * own temp folder, which is created per instance and deleted recursively by Dispose. History,
 * totals and presets are written to their services' own storage, so those checks compare against
 * earlier values or delete what they saved.
 */
using JalmeTra.Core.Conversion;
using JalmeTra.Core.Models;
using JalmeTra.Core.Services;
using Xunit;

namespace Program.Tests.Core;

public class ServicesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("services").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task Watch_folder_reports_a_new_document_once_and_nothing_after_stop()
    {
        var reports = new List<List<string>>();
        using var service = new WatchFolderService();
        // FilesDetected may be raised off the test thread, so additions to the list are locked.
        service.FilesDetected += (_, files) => { lock (reports) reports.Add(files); };
        service.Start(_dir, includeSubfolders: false, detectByContent: false);
        Assert.True(service.IsWatching);

        // Only letter.wpd is a convertible document. notes.xyz must be ignored.
        File.WriteAllBytes(Path.Combine(_dir, "letter.wpd"), [0xFF, (byte)'W', (byte)'P', (byte)'C', 0, 0]);
        File.WriteAllText(Path.Combine(_dir, "notes.xyz"), "not convertible");
        // Polls up to 100 times at 100 ms, 10 s in all, for the first report. The extra 2.5 s wait
        // then catches any second report of the same file.
        for (var i = 0; i < 100 && reports.Count == 0; i++)
            await Task.Delay(100);
        await Task.Delay(2500);

        var report = Assert.Single(reports);
        Assert.Equal("letter.wpd", Path.GetFileName(Assert.Single(report)));

        service.Stop();
        // After Stop, a new file must raise nothing. This is checked by waiting 3 s and finding
        // the count unchanged.
        File.WriteAllBytes(Path.Combine(_dir, "later.wpd"), [0xFF, (byte)'W', (byte)'P', (byte)'C']);
        await Task.Delay(3000);
        Assert.Single(reports);
    }

    [Fact]
    public async Task History_session_and_lifetime_total_are_read_back()
    {
        var log = Path.Combine(_dir, "conversion_log.txt");
        File.WriteAllText(log, "run log");
        // SnapshotLogFile copies the log and returns the copy's path, and the saved session reads
        // the original text back from it. A missing source file yields null.
        var snapshot = ConversionHistory.SnapshotLogFile(log);
        await ConversionHistory.SaveSessionAsync(new ConversionSession { Formats = ["Docx"], TotalFiles = 3, SuccessCount = 2, LogFilePath = snapshot });

        // The newest session is the last in the list; earlier runs may have left others before it.
        var saved = ConversionHistory.LoadSessions()[^1];
        Assert.Equal(2, saved.SuccessCount);
        Assert.Equal("run log", File.ReadAllText(saved.LogFilePath!));
        Assert.Null(ConversionHistory.SnapshotLogFile(Path.Combine(_dir, "missing.txt")));

        var product = ProductConfigurations.WordPerfect;
        // Lifetime totals persist across runs for the real product, so only the increase, 3 + 4 =
        // 7, is checked.
        var before = ConversionLifetimeStats.GetSuccessfulFormatJobs(product);
        ConversionLifetimeStats.AddSuccessfulFormatJobs(product, 3);
        ConversionLifetimeStats.AddSuccessfulFormatJobs(product, 4);
        Assert.Equal(before + 7, ConversionLifetimeStats.GetSuccessfulFormatJobs(product));
    }

    [Fact]
    public void Preset_is_saved_listed_replaced_and_deleted()
    {
        PresetManager.Save(new ConversionPreset { Name = "Archive", Formats = ["Pdf"], OutputMode = "MirrorStructure" });
        // Names match without regard to case, so this save replaces the Archive preset instead of
        // adding a second one, and its formats win.
        PresetManager.Save(new ConversionPreset { Name = "archive", Formats = ["Docx", "Pdf"] });

        Assert.Single(PresetManager.GetAll(), p => p.Name.Equals("archive", StringComparison.OrdinalIgnoreCase));
        Assert.Equal(["Docx", "Pdf"], PresetManager.GetByName("ARCHIVE")!.Formats);
        // Delete, like GetByName, ignores case, so the preset saved as archive is removed.
        PresetManager.Delete("Archive");
        Assert.Null(PresetManager.GetByName("archive"));
    }

    [Fact]
    public async Task Scan_with_an_extension_filter_finds_only_those_files()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "db"));
        File.WriteAllText(Path.Combine(_dir, "db", "clients.str"), "x");
        File.WriteAllBytes(Path.Combine(_dir, "letter.wpd"), [0xFF, (byte)'W', (byte)'P', (byte)'C']);

        // Only .str files pass the filter, so letter.wpd in the root is left out, while
        // clients.str is found inside the db subfolder.
        var result = await new DirectoryScanner().ScanAsync(_dir, true, null, default, false, new[] { ".str" });

        Assert.Equal(1, result.TotalFiles);
        Assert.Equal("clients.str", result.RootFolder!.SubFolders.Single().Files.Single().FileName);
    }

    [Fact]
    public void File_name_pattern_preview_expands_the_menu_tokens()
    {
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        // Preview fills the tokens from a sample file: name Document, extension wpd, format PDF,
        // today's date as yyyy-MM-dd and counter 001.
        Assert.Equal($"Document-wpd-PDF-{today}-001.pdf", FilenamePattern.Preview("{name}-{ext}-{format}-{date}-{counter}", OutputFormat.Pdf));
        Assert.Matches(@"^\d{2}-\d{2}-\d{2}\.docx$", FilenamePattern.Preview("{time}", OutputFormat.Docx));
        // An empty pattern falls back to the plain name Document.
        Assert.Equal("Document.docx", FilenamePattern.Preview("", OutputFormat.Docx));
    }
}
