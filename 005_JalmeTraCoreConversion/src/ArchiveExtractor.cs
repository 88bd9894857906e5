using System.Collections.Concurrent;
using DiscUtils.Wim;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Extracts archives (zip, 7z, rar, tar, gz, bz2, xz, …) into a per-session temp tree so the
/// existing file-type pipeline can process the inner files.
/// </summary>
public sealed class ArchiveExtractor
{
    /// <summary>
    /// All extract roots live under this one folder, so CleanupTempRoot and PruneEmptyTempRoot can
    /// remove every session's output at once.
    /// </summary>
    public static string TempRoot { get; } = Path.Combine(Path.GetTempPath(), "LegacyFileConverter", "archives");

    /// <summary>Archive paths → extract root, used for preview and cleanup.</summary>
    private static readonly ConcurrentDictionary<string, string> ExtractRootsByArchive =
        new(StringComparer.OrdinalIgnoreCase);

    public sealed class Options
    {
        /// <summary>
        /// 4 GiB across all files of one archive; sizes an entry reports as zero or negative count
        /// as zero against it.
        /// </summary>
        public long MaxTotalUncompressedBytes { get; set; } = 4L * 1024 * 1024 * 1024;
        /// <summary>
        /// Counts written files only; directories, encrypted entries and skipped traversal paths do
        /// not use up this limit.
        /// </summary>
        public int MaxEntries { get; set; } = 50_000;
    }

    public sealed class Result
    {
        public required string ArchivePath { get; init; }
        public required string ExtractRoot { get; init; }
        public int FileCount { get; set; }
        /// <summary>
        /// Set when either limit stopped extraction early; the files already written stay on disk
        /// and stay counted.
        /// </summary>
        public bool Truncated { get; set; }
        public string? Error { get; set; }
        public bool Success => Error == null;
        /// <summary>
        /// Keys of entries that were flagged encrypted or threw CryptographicException on write;
        /// these do not make Error non-null.
        /// </summary>
        public List<string> SkippedEncrypted { get; } = new();
    }

    /// <summary>
    /// Tries WIM first, then random-access archives, then forward-only streams. Any failure except
    /// cancellation ends up in Error, not in a thrown exception.
    /// </summary>
    public Result Extract(string archivePath, Options? options = null,
                          CancellationToken cancellationToken = default)
    {
        options ??= new Options();
        var folderName = SanitizeFolderName(ArchiveFormats.GetBaseName(archivePath));
        // Adds eight hex digits from a new Guid, so extracting the same archive twice never shares
        // a folder.
        var extractRoot = Path.Combine(TempRoot, $"{folderName}_{Guid.NewGuid().ToString("N")[..8]}");
        var result = new Result { ArchivePath = archivePath, ExtractRoot = extractRoot };

        try
        {
            Directory.CreateDirectory(extractRoot);

            // WIM is checked first because it is handled only through DiscUtils, not through
            // SharpCompress.
            if (ArchiveFormats.IsWim(archivePath))
            {
                ExtractWim(archivePath, extractRoot, options, result, cancellationToken);
                return result;
            }

            // A false return also covers an archive that opened but wrote no files; the reader
            // path then reads the same file again from its start.
            if (TryExtractWithArchiveFactory(archivePath, extractRoot, options, result, cancellationToken))
                return result;

            ExtractWithReaderFactory(archivePath, extractRoot, options, result, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers can tell it apart from a broken archive.
            throw;
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
        }

        return result;
    }

    private static bool TryExtractWithArchiveFactory(string archivePath, string extractRoot,
        Options options, Result result, CancellationToken cancellationToken)
    {
        IArchive archive;
        try
        {
            archive = ArchiveFactory.OpenArchive(archivePath);
        }
        catch
        {
            // Any open failure falls back to the forward-only reader instead of being reported as
            // an error.
            return false;
        }

        using (archive)
        {
            var totalBytes = 0L;
            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (entry.IsDirectory) continue;
                if (entry.IsEncrypted)
                {
                    result.SkippedEncrypted.Add(entry.Key ?? "(unnamed)");
                    continue;
                }
                // Checked before the size limit, so reaching MaxEntries sets Truncated even if
                // there is byte budget left.
                if (result.FileCount >= options.MaxEntries)
                {
                    result.Truncated = true;
                    break;
                }

                // The size the entry reports is checked first; the bytes actually written are held
                // to the same budget.
                var size = entry.Size > 0 ? entry.Size : 0L;
                // Example: with 3.9 GiB used and a 0.2 GiB entry, the 4 GiB limit is passed and
                // extraction stops rather than skipping to smaller later entries.
                if (totalBytes + size > options.MaxTotalUncompressedBytes)
                {
                    result.Truncated = true;
                    break;
                }

                var destPath = ResolveDestPath(extractRoot, entry.Key, archivePath);
                // A null path means the key would land outside extractRoot; only that entry is
                // skipped.
                if (destPath == null) continue;

                var overLimit = false;
                try
                {
                    var written = WriteWithinBudget(entry.OpenEntryStream(), destPath, options.MaxTotalUncompressedBytes - totalBytes);
                    if (written < 0)
                    {
                        overLimit = true;
                    }
                    else
                    {
                        totalBytes += written;
                        result.FileCount++;
                    }
                }
                catch (CryptographicException)
                {
                    result.SkippedEncrypted.Add(entry.Key ?? "(unnamed)");
                }
                catch (Exception)
                {
                    // Corrupt member — skip, continue with siblings.
                }
                if (overLimit) { result.Truncated = true; break; }
            }
        }

        // A true return with zero files is impossible; zero written files hands over to the reader
        // path.
        return result.FileCount > 0;
    }

    /// <summary>
    /// Windows Imaging Format (.wim) images are walked with DiscUtils' WimFileSystem. When the
    /// file holds more than one image, each image is extracted into its own subfolder.
    /// </summary>
    private static void ExtractWim(string archivePath, string extractRoot,
        Options options, Result result, CancellationToken cancellationToken)
    {
        using var fs = File.OpenRead(archivePath);
        var wim = new WimFile(fs);
        var totalBytes = 0L;

        for (var imageIndex = 0; imageIndex < wim.ImageCount; imageIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checked per image as well, so a full entry budget stops before the next image is
            // opened.
            if (result.FileCount >= options.MaxEntries)
            {
                result.Truncated = true;
                return;
            }

            using var image = wim.GetImage(imageIndex);
            // Prefixes such as "image2\" keep images apart only when there is more than one image,
            // so a single image extracts flat.
            var prefix = wim.ImageCount > 1 ? $"image{imageIndex + 1}{Path.DirectorySeparatorChar}" : "";
            var root = image.Root.FullName;

            foreach (var innerPath in image.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (result.FileCount >= options.MaxEntries)
                {
                    result.Truncated = true;
                    break;
                }

                // WIM paths run through the same ResolveDestPath traversal guard as SharpCompress
                // keys.
                var entryKey = prefix + NormalizeWimEntryPath(innerPath);
                var destPath = ResolveDestPath(extractRoot, entryKey, archivePath);
                if (destPath == null) continue;

                long size;
                // A length that cannot be read counts as zero, so the file is still tried.
                try { size = image.GetFileLength(innerPath); } catch { size = 0; }

                if (totalBytes + size > options.MaxTotalUncompressedBytes)
                {
                    result.Truncated = true;
                    break;
                }

                try
                {
                    using var src = image.OpenFile(innerPath, FileMode.Open, FileAccess.Read);
                    using var dst = File.Create(destPath);
                    src.CopyTo(dst);
                    totalBytes += size;
                    result.FileCount++;
                }
                catch
                {
                    // Single corrupt member — skip and continue with siblings.
                }
            }
        }
    }

    /// <summary>Normalises a DiscUtils WIM entry path (forward-slash, may carry a leading slash) to a Windows-style relative path.</summary>
    private static string NormalizeWimEntryPath(string entryPath)
    {
        var normalized = entryPath
            .Replace('/', Path.DirectorySeparatorChar)
            .TrimStart(Path.DirectorySeparatorChar);
        // An entry whose path is only separators gets the name "extracted".
        return string.IsNullOrWhiteSpace(normalized) ? "extracted" : normalized;
    }

    private static void ExtractWithReaderFactory(string archivePath, string extractRoot,
        Options options, Result result, CancellationToken cancellationToken)
    {
        using var stream = File.OpenRead(archivePath);
        // Forward-only reading; entries are written in stream order while the stream is read.
        using var reader = ReaderFactory.OpenReader(stream);
        long totalBytes = 0;
        while (reader.MoveToNextEntry())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = reader.Entry;
            if (entry.IsDirectory) continue;
            if (entry.IsEncrypted)
            {
                result.SkippedEncrypted.Add(entry.Key ?? "(unnamed)");
                continue;
            }
            if (result.FileCount >= options.MaxEntries) { result.Truncated = true; break; }

            var size = entry.Size > 0 ? entry.Size : 0L;
            if (totalBytes + size > options.MaxTotalUncompressedBytes) { result.Truncated = true; break; }

            var destPath = ResolveDestPath(extractRoot, entry.Key, archivePath);
            if (destPath == null) continue;

            var overLimit = false;
            try
            {
                var written = WriteWithinBudget(reader.OpenEntryStream(), destPath, options.MaxTotalUncompressedBytes - totalBytes);
                if (written < 0)
                {
                    overLimit = true;
                }
                else
                {
                    totalBytes += written;
                    result.FileCount++;
                }
            }
            catch (CryptographicException)
            {
                result.SkippedEncrypted.Add(entry.Key ?? "(unnamed)");
            }
            catch (Exception)
            {
                // Skip corrupt member.
            }
            if (overLimit) { result.Truncated = true; break; }
        }
    }

    /// <summary>
    /// Writes an entry's stream to destPath and returns the bytes written; when it would pass the
    /// limit, the partial file is deleted and -1 is returned.
    /// </summary>
    private static long WriteWithinBudget(Stream entryStream, string destPath, long limit)
    {
        var buffer = new byte[81920];
        long copied = 0;
        using (entryStream)
        using (var dst = File.Create(destPath))
        {
            int read;
            while ((read = entryStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                copied += read;
                if (copied > limit) break;
                dst.Write(buffer, 0, read);
            }
        }

        if (copied <= limit) return copied;
        File.Delete(destPath);
        return -1;
    }

    /// <summary>Register the extract tree for an input archive.</summary>
    public static void RegisterExtractRoot(string archivePath, string extractRoot)
    {
        // Overwrites any earlier root for the same archive path, compared case-insensitively; the
        // old tree is not deleted here.
        ExtractRootsByArchive[archivePath] = extractRoot;
    }

    /// <summary>Snapshot registered roots (archive → extract root).</summary>
    public static Dictionary<string, string> SnapshotExtractRoots()
    {
        // A copy, so a batch can retire exactly the roots it saw while new registrations go on.
        return new Dictionary<string, string>(ExtractRootsByArchive, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Forget a batch's extract roots and delete their on-disk trees.
    /// </summary>
    public static void RetireExtractRoots(IReadOnlyDictionary<string, string> snapshot)
    {
        foreach (var (archivePath, extractRoot) in snapshot)
        {
            // Removes by key only; if the archive was registered again after the snapshot, that
            // newer entry is removed as well while its tree stays on disk.
            ExtractRootsByArchive.TryRemove(archivePath, out _);
            TryDeleteDirectory(extractRoot);
        }
        // Deletes the shared root only once no session folders are left in it.
        PruneEmptyTempRoot();
    }

    /// <summary>
    /// Resolve a file on disk for preview/watermark: if this row came from an archive, ensure
    /// we've extracted its inner entries and return the inner file's path. Null if extraction
    /// failed or the inner file is not present.
    /// </summary>
    public static string? ResolveInputPath(WpdFileInfo file)
    {
        if (!file.IsFromArchive || string.IsNullOrEmpty(file.SourceArchivePath))
            return null;
        // Falls back to the file name when there is no internal path, so only top-level entries
        // resolve that way.
        var innerName = file.ArchiveInternalPath ?? file.FileName;
        if (string.IsNullOrEmpty(innerName)) return null;

        var extractRoot = EnsureExtractRoot(file.SourceArchivePath);
        if (extractRoot == null) return null;
        // The inner name is combined without the IsUnder check, so the result is used only when
        // that file exists.
        var candidate = Path.GetFullPath(Path.Combine(extractRoot, innerName));
        return File.Exists(candidate) ? candidate : null;
    }

    private static string? EnsureExtractRoot(string archivePath)
    {
        if (!File.Exists(archivePath)) return null;
        // A registered root whose folder has been deleted is extracted again instead of returned.
        if (ExtractRootsByArchive.TryGetValue(archivePath, out var existing)
            && Directory.Exists(existing))
            return existing;

        var extractor = new ArchiveExtractor();
        var result = extractor.Extract(archivePath);
        // Failed or empty extractions are not registered; their new folder stays under TempRoot
        // until CleanupTempRoot.
        if (!result.Success || result.FileCount == 0) return null;

        ExtractRootsByArchive[archivePath] = result.ExtractRoot;
        return result.ExtractRoot;
    }

    private static void TryDeleteDirectory(string path)
    {
        // Deletion errors, such as locked files, are ignored so cleanup does not throw.
        try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
    }

    private static void PruneEmptyTempRoot()
    {
        try
        {
            if (Directory.Exists(TempRoot) && !Directory.EnumerateFileSystemEntries(TempRoot).Any())
                Directory.Delete(TempRoot, false);
        }
        catch { }
    }

    public static void CleanupTempRoot()
    {
        // Clears the map before deleting, so later lookups extract again instead of returning
        // deleted folders.
        ExtractRootsByArchive.Clear();
        try
        {
            if (Directory.Exists(TempRoot))
                Directory.Delete(TempRoot, recursive: true);
        }
        catch { }
    }

    /// <summary>
    /// Maps an archive entry's `Key` to a Windows-style relative path INSIDE the extract root,
    /// with a safety check against absolute paths and `..` escapes. `null` for path-traversal
    /// attempts — the caller skips those.
    /// </summary>
    private static string? ResolveDestPath(string extractRoot, string? entryKey, string archivePath)
    {
        // Single-stream archives expose a null Key: derive a name from the input file by
        // peeling the outermost compression extension.
        var relative = NormalizeEntryKey(entryKey)
            ?? ArchiveFormats.GetSingleStreamInnerName(archivePath);

        // GetFullPath collapses ".." segments before the containment check, so "a/../../x"
        // resolves outside the root and is rejected.
        var destPath = Path.GetFullPath(Path.Combine(extractRoot, relative));

        // Path traversal guard: ensure the final path is still under extractRoot.
        if (!IsUnder(extractRoot, destPath)) return null;

        var destDir = Path.GetDirectoryName(destPath);
        // Parent folders are created here, so callers can write nested entries directly.
        if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);
        return destPath;
    }

    private static string? NormalizeEntryKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        // Convert to forward slashes, strip leading slashes, reject rooted and drive-letter
        // paths, then convert to the host separator.
        var normalized = key.Replace('\\', '/').TrimStart('/');
        if (normalized.Length == 0) return null;
        if (Path.IsPathRooted(normalized)) return null;
        // Catches "C:foo" forms that are drive-relative on Windows but not rooted by IsPathRooted.
        if (normalized.Length >= 2 && normalized[1] == ':') return null; // Windows drive prefix
        return normalized.Replace('/', Path.DirectorySeparatorChar);
    }

    private static bool IsUnder(string root, string candidate)
    {
        // A trailing separator stops "root_x" counting as under "root"; for example, C:\t\a does
        // not contain C:\t\ab\f.
        var rootNorm = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(candidate).StartsWith(rootNorm, StringComparison.OrdinalIgnoreCase);
    }

    private static string SanitizeFolderName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        // A name left empty or only whitespace falls back to "archive".
        return string.IsNullOrWhiteSpace(name) ? "archive" : name;
    }
}
