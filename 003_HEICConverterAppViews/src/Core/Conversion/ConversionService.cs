/*
 * Finds ImageMagick once, then converts a batch in two phases. First, every output path is planned
 * one by one in batch order, with a shared set of claimed paths so no two inputs write the same
 * file. Then the conversions run in parallel through MagickCommand. Results go into one
 * ConversionResult under a lock, and progress is reported after each file. InitializeAsync must
 * succeed before ConvertParallelAsync is called.
 */
using System.IO;

namespace HEICConverter.Core.Conversion;

/// <summary>Converts HEIC images to JPG, PNG, WebP or PDF with ImageMagick, several at a time.</summary>
public sealed class ConversionService
{
    /// <summary>
    /// Stays null until InitializeAsync finds ImageMagick; while it is null, ConvertParallelAsync
    /// throws.
    /// </summary>
    private string? _magickPath;

    /// <summary>Finds ImageMagick; false when it cannot be found.</summary>
    public Task<bool> InitializeAsync()
    {
        _magickPath = MagickCommand.Find();
        return Task.FromResult(_magickPath != null);
    }

    public async Task<ConversionResult> ConvertParallelAsync(
        List<HeicFileInfo> files,
        OutputFormat format,
        OutputMode mode,
        string? outputDirectory,
        string rootPath,
        bool keepFolderStructure,
        ConflictResolution conflictResolution,
        IProgress<ParallelConversionProgress> progress,
        CancellationToken cancellationToken,
        bool preserveMetadata,
        string namingPattern = "{name}")
    {
        var magick = _magickPath ?? throw new InvalidOperationException("ImageMagick was not found; call InitializeAsync first.");
        var result = new ConversionResult();
        // Paths claimed by earlier files in this batch, compared case-insensitively. The planning
        // runs before Parallel.ForEachAsync starts, so only one thread uses this set.
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var completed = 0;

        var options = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount, CancellationToken = cancellationToken };
        // Taken once, so every file in the batch expands {date} to the same day.
        var date = DateTime.Now.ToString("yyyy-MM-dd");
        // Output paths are resolved in batch order before any conversion starts. A clash within the batch
        // is renamed even under Overwrite or Skip; a path that only exists on disk follows the chosen resolution.
        var jobs = files.Select((file, index) =>
        {
            var outputPath = ResolveOutputPath(file, format, mode, outputDirectory, rootPath, keepFolderStructure, namingPattern, date, index + 1);
            var taken = reserved.Contains(outputPath);
            // Under Overwrite, when two inputs map to x.jpg, the first keeps x.jpg and the second
            // becomes x (1).jpg. A skipped file is not reserved, so a later input with the same
            // path is judged against the disk again.
            var skip = !taken && File.Exists(outputPath) && conflictResolution == ConflictResolution.Skip;
            if (!skip)
            {
                // Under AutoRename, FreeName also steps past names that already exist on disk, not
                // only past batch clashes.
                if (taken || conflictResolution == ConflictResolution.AutoRename)
                    outputPath = FreeName(outputPath, reserved);
                reserved.Add(outputPath);
            }
            return (file, outputPath, skip);
        }).ToList();
        await Parallel.ForEachAsync(jobs, options, async (item, ct) =>
        {
            var (file, outputPath, skip) = item;
            if (skip)
            {
                // Workers run concurrently, so every write to the shared result lists takes this
                // lock.
                lock (result) result.SkippedFiles.Add((file, "Output file already exists"));
            }
            else
            {
                var error = await ConvertOneAsync(magick, file.FullPath, outputPath, preserveMetadata, ct).ConfigureAwait(false);
                lock (result)
                {
                    if (error == null)
                        result.SuccessfulFiles.Add(new ConversionFileResult { SourceFile = file, OutputPath = outputPath, OutputFileSize = new FileInfo(outputPath).Length });
                    else
                        result.FailedFiles.Add((file, outputPath, error));
                }
                // The source is deleted only after a successful conversion, so a failed file keeps
                // its original.
                if (error == null && mode == OutputMode.Replace)
                    File.Delete(file.FullPath);
            }

            // Interlocked gives each worker its own count, but reports can arrive out of order.
            // With 3 of 8 done, PercentComplete is 300 / 8 = 37 by integer division.
            var done = Interlocked.Increment(ref completed);
            progress.Report(new ParallelConversionProgress
            {
                CompletedCount = done,
                TotalFiles = files.Count,
                CompletedJobs = done,
                TotalJobs = files.Count,
                FormatCount = 1,
                PercentComplete = files.Count == 0 ? 100 : done * 100 / files.Count,
                LastCompletedSourcePath = file.FullPath,
                StatusMessage = $"Converted {done} of {files.Count}"
            });
        }).ConfigureAwait(false);

        return result;
    }

    private static async Task<string?> ConvertOneAsync(string magick, string input, string output, bool preserveMetadata, CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            // "[0]" converts only the first image in the file, and -auto-orient applies the stored
            // orientation to the pixels. -strip, added next, drops metadata when it is not to be
            // kept.
            var args = new List<string> { input + "[0]", "-auto-orient" };
            if (!preserveMetadata)
                args.Add("-strip");
            args.Add(output);
            var (exitCode, _, stderr) = await MagickCommand.RunAsync(magick, args, ct).ConfigureAwait(false);
            if (exitCode == 0 && File.Exists(output))
                return null;
            // A partial output is removed so it is not left looking like a finished file. The
            // message is the trimmed stderr, or the exit code when stderr is blank.
            File.Delete(output);
            return string.IsNullOrWhiteSpace(stderr) ? $"ImageMagick exited with code {exitCode}" : stderr.Trim();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so Parallel.ForEachAsync stops; any other exception becomes
            // this file's error message.
            throw;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    private static string ResolveOutputPath(HeicFileInfo file, OutputFormat format, OutputMode mode, string? outputDirectory, string rootPath, bool keepFolderStructure,
        string namingPattern, string date, int counter)
    {
        var folder = file.Directory;
        if (mode == OutputMode.Mirror && !string.IsNullOrEmpty(outputDirectory))
        {
            folder = outputDirectory;
            if (keepFolderStructure && !string.IsNullOrEmpty(rootPath))
            {
                // The subfolder is kept only for files under rootPath. A file in rootPath itself,
                // above it, or on another drive goes straight into outputDirectory.
                var relative = Path.GetRelativePath(rootPath, file.Directory);
                if (relative != "." && !relative.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(relative))
                    folder = Path.Combine(outputDirectory, relative);
            }
        }
        // The pattern expands as MainWindow's naming preview shows it; one that expands to nothing keeps {name}.
        var name = Path.GetFileNameWithoutExtension(file.FileName);
        // The counter is four digits: with pattern "{name}_{counter}", the third file IMG_1.heic
        // becomes IMG_1_0003 plus the extension.
        var expanded = namingPattern.Replace("{name}", name).Replace("{date}", date).Replace("{counter}", counter.ToString("D4"));
        return Path.Combine(folder, (string.IsNullOrWhiteSpace(expanded) ? name : expanded) + format.GetExtension());
    }

    /// <summary>The path itself when free, else "name (n).ext" with the lowest free n.</summary>
    private static string FreeName(string path, HashSet<string> reserved)
    {
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        var candidate = path;
        // When a.jpg and a (1).jpg are taken on disk or in the batch, the result is a (2).jpg.
        for (var n = 1; File.Exists(candidate) || reserved.Contains(candidate); n++)
            candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
        return candidate;
    }
}
