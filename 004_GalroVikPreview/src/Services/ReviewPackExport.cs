/*
 * Export copies each requested file into a "files" folder under the destination, then writes
 * index.csv and summary.md describing the request. A missing source or a failed copy counts as
 * skipped and adds a message to Errors, and the loop moves on, so one bad file does not stop the
 * pack. Both reports are built from the full request list, so skipped files still appear in them.
 * Cancellation is checked before each file and once before the reports, so a cancelled export can
 * leave copied files with no index. Before copying, relative paths are cleaned and made unique,
 * and on Windows long ones get an extended-length prefix.
 */
using System.IO;
using GalroVik.Preview.Localization;

namespace GalroVik.Preview.Services;

/// <summary>Result of exporting a review pack to disk.</summary>
internal sealed class ReviewPackExportResult
{
    public required string DestinationFolder { get; init; }
    public required string IndexCsvPath { get; init; }
    public required string SummaryMarkdownPath { get; init; }
    public int CopiedCount { get; init; }
    public int SkippedCount { get; init; }
    /// <summary>
    /// Holds one message per skipped file; CopiedCount plus SkippedCount equals the files processed
    /// before any cancellation.
    /// </summary>
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Copies indexed library PDFs into a local folder with a portable <c>index.csv</c> and
/// <c>summary.md</c> for customer delivery or shared review.
/// </summary>
internal static class LibraryReviewPackExporter
{
    public static string BuildIndexCsv(IEnumerable<ReviewPackFileItem> files, string? query = null)
    {
        var sb = new System.Text.StringBuilder();
        // Every row repeats the same query in its last column.
        sb.AppendLine("RelativePath,Name,SizeBytes,ModifiedUtc,Tags,Snippet,Query");
        foreach (var f in files)
        {
            sb.Append(Csv(f.RelativePath)).Append(',')
                .Append(Csv(f.Title)).Append(',')
                .Append(f.SizeBytes).Append(',')
                .Append(Csv(f.LastWriteUtc.UtcDateTime.ToString("o"))).Append(',')
                .Append(Csv(string.Join("; ", f.Tags))).Append(',')
                .Append(Csv(f.Snippet)).Append(',')
                .Append(Csv(query))
                .AppendLine();
        }

        return sb.ToString();
    }

    public static string BuildSummaryMarkdown(ReviewPackExportRequest request)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("# ").AppendLine(request.PackTitle.Trim());
        sb.AppendLine();
        sb.Append("- **")
            .Append(LibraryStrings.Pack_SummarySourceLibrary)
            .Append("** `")
            .Append(request.LibraryRoot)
            .AppendLine("`");
        sb.Append("- **")
            .Append(LibraryStrings.Pack_SummaryExported)
            .Append("** ")
            .AppendLine(DateTimeOffset.UtcNow.ToString("u"));
        sb.Append("- **")
            .Append(LibraryStrings.Pack_SummaryFiles)
            .Append("** ")
            .AppendLine(request.Files.Count.ToString());
        if (!string.IsNullOrWhiteSpace(request.Query))
        {
            sb.Append("- **")
                .Append(LibraryStrings.Pack_SummaryQuery)
                .Append("** ")
                .AppendLine(request.Query.Trim());
        }

        sb.AppendLine();
        sb.Append("| ")
            .Append(MdCell(LibraryStrings.Pack_ColumnPath))
            .Append(" | ")
            .Append(MdCell(LibraryStrings.Pack_ColumnSize))
            .Append(" | ")
            .Append(MdCell(LibraryStrings.Pack_ColumnModified))
            .Append(" | ")
            .Append(MdCell(LibraryStrings.Pack_ColumnTags))
            .AppendLine(" |");
        // The "---:" marker right-aligns the size column.
        sb.AppendLine("| --- | ---: | --- | --- |");
        foreach (var f in request.Files)
        {
            // Sizes are raw byte counts, and times are cut to the minute, unlike the
            // full-precision stamp in the CSV.
            sb.Append("| `").Append(MdCell(f.RelativePath)).Append("` | ")
                .Append(f.SizeBytes).Append(" | ")
                .Append(f.LastWriteUtc.UtcDateTime.ToString("yyyy-MM-dd HH:mm")).Append(" | ")
                .Append(MdCell(string.Join(", ", f.Tags)))
                .AppendLine(" |");
        }

        return sb.ToString();
    }

    public static ReviewPackExportResult Export(
        ReviewPackExportRequest request,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.DestinationFolder))
            throw new ArgumentException("Destination folder is required.", nameof(request));

        // The full path is what the result reports, so callers get an absolute folder even for a
        // relative request.
        var destRoot = Path.GetFullPath(request.DestinationFolder);
        Directory.CreateDirectory(destRoot);
        var filesDir = Path.Combine(destRoot, "files");
        // Both folders are created before the loop, so an empty file list still produces the two
        // reports.
        Directory.CreateDirectory(filesDir);

        var errors = new List<string>();
        var copiedCount = 0;
        var skippedCount = 0;
        var total = request.Files.Count;

        for (var i = 0; i < request.Files.Count; i++)
        {
            // Cancelling throws OperationCanceledException and leaves the files copied so far in
            // place.
            cancellationToken.ThrowIfCancellationRequested();
            var item = request.Files[i];
            progress?.Report(LibraryStrings.Format(
                LibraryStrings.Pack_Copying,
                i + 1,
                total,
                item.RelativePath));

            // Missing sources are counted and reported by absolute path, not by relative path.
            if (!File.Exists(item.AbsolutePath))
            {
                skippedCount++;
                errors.Add(LibraryStrings.Format(LibraryStrings.Pack_Missing, item.AbsolutePath));
                continue;
            }

            try
            {
                var rel = SanitizeRelativePath(item.RelativePath);
                var dest = Path.Combine(filesDir, rel.Replace('/', Path.DirectorySeparatorChar));
                // A name already taken in the pack, for example by two sources whose cleaned paths
                // collide, gets a numbered name instead of being overwritten.
                dest = EnsureUniquePath(dest);
                var parent = Path.GetDirectoryName(dest);
                if (!string.IsNullOrEmpty(parent))
                    Directory.CreateDirectory(parent);
                // The copy never overwrites, so a file created at that path after the uniqueness
                // check makes the copy throw and the item is skipped.
                CopyFileSafe(item.AbsolutePath, dest);
                copiedCount++;
            }
            catch (Exception ex)
            {
                // Errors from sanitizing, creating folders or copying are all recorded with the
                // relative path and the exception message.
                skippedCount++;
                errors.Add($"{item.RelativePath}: {ex.Message}");
            }
        }

        // A cancel here skips both reports even though every file is already copied.
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report(LibraryStrings.Format(LibraryStrings.Pack_Writing, "index.csv"));
        var indexPath = Path.Combine(destRoot, "index.csv");
        LibraryPanelExport.WriteAllText(indexPath, BuildIndexCsv(request.Files, request.Query));

        progress?.Report(LibraryStrings.Format(LibraryStrings.Pack_Writing, "summary.md"));
        var summaryPath = Path.Combine(destRoot, "summary.md");
        LibraryPanelExport.WriteAllText(summaryPath, BuildSummaryMarkdown(request));

        return new ReviewPackExportResult
        {
            DestinationFolder = destRoot,
            IndexCsvPath = indexPath,
            SummaryMarkdownPath = summaryPath,
            CopiedCount = copiedCount,
            SkippedCount = skippedCount,
            Errors = errors,
        };
    }

    internal static string SanitizeRelativePath(string? relativePath)
    {
        // Worked case on Windows: "\..\a:b\.\c.pdf" becomes "../a:b/./c.pdf", splits into "..",
        // "a:b", "." and "c.pdf", and joins as "_/a_b/_/c.pdf". The result has no leading
        // separator and no "." or ".." segment, so Path.Combine appends it below the files folder.
        var trimmed = (relativePath ?? "").Replace('\\', '/').Trim().TrimStart('/');
        if (string.IsNullOrWhiteSpace(trimmed))
            trimmed = "file";
        var parts = trimmed.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(part =>
            {
                foreach (var c in Path.GetInvalidFileNameChars())
                    part = part.Replace(c, '_');
                return part is "." or ".." ? "_" : part;
            });
        return string.Join("/", parts);
    }

    internal static string EnsureUniquePath(string path)
    {
        if (!File.Exists(path))
            return path;

        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);

        // If "report.pdf" is taken, this tries "report (2).pdf", then "report (3).pdf", and so on
        // up to "(9999)".
        for (var n = 2; n < 10_000; n++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
            if (!File.Exists(candidate))
                return candidate;
        }

        // Past that range, a dashless GUID is appended, as in "report-" followed by 32 hex digits
        // and ".pdf".
        return Path.Combine(dir, $"{stem}-{Guid.NewGuid():N}{ext}");
    }

    private static void CopyFileSafe(string source, string destination)
    {
        var sourcePath = MaybeLongPath(source);
        var destPath = MaybeLongPath(destination);
        File.Copy(sourcePath, destPath, overwrite: false);
    }

    private static string MaybeLongPath(string path)
    {
        // The prefix is added only on Windows, and only for paths of 240 characters or more that
        // lack the extended-length prefix.
        if (OperatingSystem.IsWindows() && path.Length >= 240 && !path.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            if (path.StartsWith(@"\\", StringComparison.Ordinal))
            {
                // "\\server\share\x" becomes "\\?\UNC\server\share\x": both leading backslashes
                // are trimmed and replaced by the UNC form.
                return @"\\?\UNC\" + path.TrimStart('\\');
            }

            return @"\\?\" + path;
        }

        return path;
    }

    private static string Csv(string? value)
    {
        // Line breaks are unified to "\n" first; a value with a quote, comma or newline is wrapped
        // in quotes with inner quotes doubled, so say "hi", ok becomes "say ""hi"", ok".
        var s = (value ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
        if (s.Contains('"') || s.Contains(',') || s.Contains('\n'))
            return $"\"{s.Replace("\"", "\"\"")}\"";
        return s;
    }

    private static string MdCell(string? value)
    {
        // Escaped pipes keep a value from splitting its table cell, and line breaks become spaces
        // so each row stays on one line.
        return (value ?? "")
            .Replace("|", "\\|")
            .Replace("\r\n", " ")
            .Replace('\n', ' ')
            .Replace('\r', ' ');
    }
}
