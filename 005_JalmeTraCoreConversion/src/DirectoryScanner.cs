using JalmeTra.Core.Models;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Scans directories recursively to detect files the selected product can convert.
/// </summary>
public class DirectoryScanner
{
    /// <summary>
    /// One extractor serves every archive this scanner opens.
    /// </summary>
    private readonly ArchiveExtractor _extractor = new();
    private readonly ProductConfiguration _product;

    /// <summary>
    /// The parameterless constructor scans for the WordPerfect product.
    /// </summary>
    public DirectoryScanner()
        : this(ProductConfigurations.WordPerfect)
    {
    }

    public DirectoryScanner(ProductConfiguration product)
    {
        _product = product;
    }

    private static readonly byte[] WpdMagicBytes = [0xFF, (byte)'W', (byte)'P', (byte)'C'];

    /// <summary>Signature check; use only when extension matching is insufficient.</summary>
    public static bool IsWpdFileBySignature(string filePath)
    {
        try
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Files shorter than the four signature bytes cannot match.
            if (stream.Length < 4)
            {
                return false;
            }

            Span<byte> header = stackalloc byte[4];
            // A short read is treated as no match rather than comparing a partly filled header.
            if (stream.Read(header) < 4)
            {
                return false;
            }

            return header.SequenceEqual(WpdMagicBytes);
        }
        catch
        {
            // Any failure to open or read, such as a missing file, a lock or no permission, counts
            // as not a match.
            return false;
        }
    }

    // The context a scan is walking through. `LookInside` is whether the scan opens
    // archives at all; `DepthRemaining` is how many more levels of archive may still be
    // opened; the rest track, for an entry found inside an archive, which archive it
    // came from and where it sits within that archive's contents.
    private sealed record ArchiveContext(bool LookInside, int DepthRemaining, string? SourceArchivePath = null, string? RelativeRoot = null, string InternalBase = "")
    {
        /// <summary>
        /// Only entries found inside an archive carry a source archive path; this is what switches
        /// relative paths to archive-internal ones.
        /// </summary>
        public bool InArchive => SourceArchivePath != null;

        /// <summary>The extensions the scan looks for in place of the product's own, when set.</summary>
        public IReadOnlyList<string>? Extensions { get; init; }
    }

    /// <summary>
    /// How many archive levels deep a scan will go. An archive can hold further
    /// archives, so following them has to stop somewhere.
    /// </summary>
    private const int MaxArchiveDepth = 2;

    /// <param name="detectByContent">
    /// True for "scan everything": every file in a folder is a candidate, and it is
    /// kept when the product accepts its extension, recognizes its signature, or
    /// (for products using the format registry) the registry recognizes its content.
    /// </param>
    /// <param name="extensions">
    /// Extensions to look for instead of the product's, such as ".str" for DataPerfect databases.
    /// </param>
    /// <param name="lookInsideArchives">
    /// True to treat an archive as a folder to look inside. Off by default.
    /// </param>
    public async Task<ScanResult> ScanAsync(
        string rootPath,
        bool recursive = true,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        bool detectByContent = false,
        IReadOnlyList<string>? extensions = null,
        bool lookInsideArchives = false)
    {
        var result = new ScanResult { RootPath = rootPath };
        var archive = new ArchiveContext(lookInsideArchives, MaxArchiveDepth) { Extensions = extensions };

        if (!Directory.Exists(rootPath))
        {
            result.Error = "Directory does not exist.";
            return result;
        }

        // The scan folder is itself a package: add it as a single work item rather
        // than descending into its internals.
        if (IWorkFormats.IsPackageDirectory(rootPath) && ProductAcceptsPath(rootPath))
        {
            // The package's parent stands in as the root. This gives the single file a relative
            // path equal to the package's own name rather than an empty one.
            var packageParent = Path.GetDirectoryName(rootPath) ?? rootPath;
            result.RootFolder = new WpdFolderInfo
            {
                FullPath = packageParent,
                RelativePath = "",
                FolderName = Path.GetFileName(packageParent) ?? packageParent,
                Files = { CreateDiscoveredFile(rootPath, packageParent, archive, packageParent) }
            };
            // A package root always counts as exactly one file in one folder.
            result.TotalFiles = 1;
            result.TotalFolders = 1;
            return result;
        }

        try
        {
            result.RootFolder = await ScanFolderAsync(rootPath, rootPath, recursive, detectByContent, archive, progress, cancellationToken);
            result.TotalFiles = result.RootFolder.TotalFileCount;
            result.TotalFolders = CountFolders(result.RootFolder);
        }
        catch (OperationCanceledException)
        {
            result.Error = "Scan cancelled.";
        }
        catch (Exception ex)
        {
            result.Error = $"Error scanning directory: {ex.Message}";
        }

        return result;
    }

    private async Task<WpdFolderInfo> ScanFolderAsync(
        string folderPath,
        string rootPath,
        bool recursive,
        bool detectByContent,
        ArchiveContext archive,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var relativePath = Path.GetRelativePath(rootPath, folderPath);
        // GetRelativePath returns "." for the root itself, and an empty relative path is used for
        // the root instead.
        if (relativePath == ".")
        {
            relativePath = "";
        }
        progress?.Report($"Scanning: {relativePath}");

        var folder = new WpdFolderInfo
        {
            FullPath = folderPath,
            RelativePath = relativePath,
            FolderName = Path.GetFileName(folderPath) ?? folderPath
        };

        // File enumeration and the per-file checks run on a worker thread, so a slow disk or
        // content sniffing does not block the caller.
        await Task.Run(() =>
        {
            IEnumerable<string> candidates = detectByContent
                ? Directory.EnumerateFiles(folderPath, "*", SearchOption.TopDirectoryOnly)
                : EnumerateByExtensions(folderPath, archive.Extensions);

            foreach (var file in candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Excluded files, package internals and companion-only inputs are
                // skipped before anything is done with them.
                if (ScanExclusions.ShouldExcludeFile(file) ||
                    IWorkFormats.IsInsidePackage(file) ||
                    CompanionInputFiles.IsCompanionOnly(file))
                {
                    continue;
                }

                // In content mode every file is a candidate, so it must match by extension, by
                // product signature or, for registry products, by the registry's content check.
                // Otherwise it is skipped.
                if (detectByContent && !(_product.HasInputExtension(file) || _product.MatchesSignature(file)
                    || (_product.UseFormatRegistry && FormatRegistry.MatchesContentSignature(file))))
                {
                    continue;
                }

                // When archives are looked inside, they are scanned as folders below;
                // only a TeX project archive is kept as a file of its own.
                if (archive.LookInside && ArchiveFormats.IsArchiveFile(file))
                {
                    // A TeX project archive is a single input for the LaTeX converter, so it stays
                    // a file even when archives are opened.
                    if (LatexDocumentConverter.IsTexProjectArchive(file))
                    {
                        folder.Files.Add(CreateDiscoveredFile(file, rootPath, archive, folderPath));
                    }
                    continue;
                }

                folder.Files.Add(CreateDiscoveredFile(file, rootPath, archive, folderPath));
            }
        }, cancellationToken);

        IEnumerable<string> enumeratedSubdirectories;
        try
        {
            // ToList forces enumeration inside the try, so an access denial on this folder is
            // caught here and the folder simply has no subfolders.
            enumeratedSubdirectories = Directory.EnumerateDirectories(folderPath).ToList();
        }
        catch (UnauthorizedAccessException)
        {
            enumeratedSubdirectories = Array.Empty<string>();
        }

        foreach (var subdirectory in enumeratedSubdirectories)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // build outputs, upgrade copies and other generated noise never become
            // folders in the tree.
            if (ScanExclusions.ShouldExcludeDirectory(subdirectory))
            {
                continue;
            }

            // A product package is a single work item and is never descended into.
            if (IWorkFormats.IsPackageDirectory(subdirectory))
            {
                // A package the product cannot handle is still not descended into; it is simply
                // skipped.
                if (ProductAcceptsPath(subdirectory))
                {
                    folder.Files.Add(CreateDiscoveredFile(subdirectory, rootPath, archive, folderPath));
                }

                continue;
            }

            if (recursive)
            {
                try
                {
                    var subFolder = await ScanFolderAsync(subdirectory, rootPath, recursive, detectByContent, archive, progress, cancellationToken);
                    // Subfolders with nothing convertible anywhere beneath them are left out of
                    // the tree.
                    if (subFolder.TotalFileCount > 0)
                    {
                        folder.SubFolders.Add(subFolder);
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Skip directories we don't have permission to access
                }
            }
        }

        // An archive is a folder too, for as long as this scan is willing to open it:
        // its contents are scanned below it as a folder node. Nested archives come
        // back around this step with a smaller DepthRemaining, and are refused at zero.
        if (archive.LookInside && archive.DepthRemaining > 0)
        {
            // Archives are handled after ordinary subfolders, so their nodes follow the real
            // folders in SubFolders. This step runs whether or not the scan is recursive.
            foreach (var archiveFile in EnumerateArchives(folderPath))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var archiveFolder = await ScanArchiveAsync(archiveFile, rootPath, archive, progress, cancellationToken);
                if (archiveFolder != null && archiveFolder.TotalFileCount > 0)
                {
                    folder.SubFolders.Add(archiveFolder);
                }
            }
        }

        return folder;
    }

    /// <summary>
    /// Scans a single archive as a folder, opening it whatever the archive option says.
    /// </summary>
    public Task<WpdFolderInfo?> ScanArchiveFileAsync(
        string archivePath,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        bool detectByContent = false)
    {
        // Opening is forced on and depth starts at the full limit, regardless of how any folder
        // scan was configured.
        var archive = new ArchiveContext(true, MaxArchiveDepth);
        // Using the archive's directory as root makes the node's relative path just the archive's
        // file name.
        var parentFolder = Path.GetDirectoryName(archivePath) ?? archivePath;
        return ScanArchiveAsync(archivePath, parentFolder, archive, progress, cancellationToken);
    }

    /// <summary>
    /// Expand one archive and present what is inside it the way a folder presents its
    /// contents.
    /// </summary>
    private async Task<WpdFolderInfo?> ScanArchiveAsync(
        string archiveFile,
        string rootPath,
        ArchiveContext parent,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report($"Opening archive: {Path.GetFileName(archiveFile)}");

        ArchiveExtractor.Result extracted;
        try
        {
            extracted = await Task.Run(() => _extractor.Extract(archiveFile, cancellationToken: cancellationToken), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the whole scan reports "Scan cancelled." rather than
            // quietly treating the archive as unreadable.
            throw;
        }
        catch
        {
            // Any other extraction failure drops just this archive; the rest of the folder is
            // still scanned.
            return null;
        }

        // An archive that fails or holds no files gives no node at all, just like an empty
        // subfolder.
        if (!extracted.Success || extracted.FileCount == 0)
        {
            return null;
        }

        // Entries in nested archives keep the outermost archive as their source, so every item
        // points at the file the user actually put on disk, not at a temporary extraction.
        var sourceArchive = parent.SourceArchivePath ?? archiveFile;
        // The extraction root is registered under that outermost archive, so every root extracted
        // from it, nested ones included, is filed under one source path.
        ArchiveExtractor.RegisterExtractRoot(sourceArchive, extracted.ExtractRoot);

        // What follows is walked with the archive as the place the user put it, and the
        // root beneath it as the folder it expands to.
        var archiveContext = new ArchiveContext(
            parent.LookInside,
            parent.DepthRemaining - 1,
            sourceArchive,
            extracted.ExtractRoot,
            parent.InArchive
                ? CombineInternal(parent.InternalBase, Path.GetRelativePath(parent.RelativeRoot!, archiveFile))
                : "");

        // Walk the extracted root recursively, choosing candidates by content rather
        // than by extension.
        var contents = await ScanFolderAsync(
            extracted.ExtractRoot,
            extracted.ExtractRoot,
            recursive: true,
            detectByContent: true,
            archiveContext,
            progress,
            cancellationToken);

        // Present the archive itself the way a folder presents itself. The node keeps
        // the archive's place in RelativePath and its real name; only the extracted
        // root is internal.
        var node = new WpdFolderInfo
        {
            FullPath = archiveFile,
            RelativePath = parent.InArchive
                ? CombineInternal(parent.InternalBase, Path.GetRelativePath(parent.RelativeRoot!, archiveFile))
                : Path.GetRelativePath(rootPath, archiveFile),
            FolderName = Path.GetFileName(archiveFile)
        };
        // The extracted root's own node is discarded: its files and subfolders hang directly under
        // a node named after the archive, so the temporary root never shows in the tree.
        node.Files.AddRange(contents.Files);
        node.SubFolders.AddRange(contents.SubFolders);

        return node;
    }

    /// <summary>Every archive directly inside <paramref name="folderPath"/>.</summary>
    private static IEnumerable<string> EnumerateArchives(string folderPath)
    {
        IEnumerable<string> files;
        try
        {
            files = Directory.EnumerateFiles(folderPath, "*", SearchOption.TopDirectoryOnly);
        }
        catch (UnauthorizedAccessException)
        {
            // An unreadable folder simply contributes no archives.
            yield break;
        }

        foreach (var file in files)
        {
            // A TeX project archive is kept as a file of its own, not opened as a folder.
            if (ArchiveFormats.IsArchiveFile(file) && !LatexDocumentConverter.IsTexProjectArchive(file))
            {
                yield return file;
            }
        }
    }

    /// <summary>Extension-based candidates, deduplicated -- overlapping extensions such
    /// as .wpw and .wpw4 must not produce the same file twice.</summary>
    private IEnumerable<string> EnumerateByExtensions(string folderPath, IReadOnlyList<string>? extensions)
    {
        // The set is case-insensitive, so a file picked up by two overlapping patterns is yielded
        // only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var patterns = extensions ?? _product.InputExtensions;
        // Registry products also pick up compound package and archive types by extension, so these
        // reach the archive and package checks.
        if (_product.UseFormatRegistry)
        {
            // Also the compound package and archive types.
            patterns = patterns.Concat(IWorkFormats.CompoundExtensions).ToArray();
        }

        foreach (var pattern in patterns)
        {
            // Each pattern is used as a suffix filter; the pattern is expected to carry its own
            // dot.
            var filter = "*" + pattern;
            IEnumerable<string> files;
            try
            {
                files = Directory.EnumerateFiles(folderPath, filter, SearchOption.TopDirectoryOnly);
            }
            catch (UnauthorizedAccessException)
            {
                // An unreadable folder yields nothing for this pattern and the next pattern is
                // still tried.
                continue;
            }

            foreach (var file in files)
            {
                if (seen.Add(file))
                {
                    yield return file;
                }
            }
        }
    }

    // True when the path is something the selected product understands -- by its
    // input extensions, or (for products that read beyond the official input set) by
    // any extension in the format registry.
    private bool ProductAcceptsPath(string path)
        => _product.HasInputExtension(path)
           || (_product.UseFormatRegistry && FormatRegistry.IsKnownExtension(path));

    private static WpdFileInfo CreateDiscoveredFile(string path, string rootPath, ArchiveContext archive, string folderPath)
        => new()
        {
            FullPath = path,
            // Inside an archive the relative path is the file's place within the
            // archive, not within the extraction root.
            RelativePath = archive.InArchive
                ? BuildInternalPath(archive, path)
                : Path.GetRelativePath(rootPath, path),
            FileName = Path.GetFileName(path),
            Directory = folderPath,
            FileSize = IWorkFormats.GetContentLength(path),
            SourceArchivePath = archive.SourceArchivePath,
            ArchiveInternalPath = archive.InArchive
                ? BuildInternalPath(archive, path)
                : null
        };

    private static string BuildInternalPath(ArchiveContext archive, string file)
        => CombineInternal(archive.InternalBase, Path.GetRelativePath(archive.RelativeRoot!, file));

    /// <summary>
    /// With no base, the path is relative to the outermost archive and is returned unchanged.
    /// </summary>
    private static string CombineInternal(string? baseName, string relative)
        => string.IsNullOrEmpty(baseName) ? relative : Path.Combine(baseName, relative);

    // Counts this folder and every folder beneath it.
    private int CountFolders(WpdFolderInfo folder)
    {
        // The count includes the folder itself, so a root with two subfolders, one of which has a
        // child, gives 4.
        return 1 + folder.SubFolders.Sum(CountFolders);
    }

    /// <summary>
    /// Gets all selected files from a folder and its subfolders.
    /// </summary>
    public IEnumerable<WpdFileInfo> GetSelectedFiles(WpdFolderInfo folder)
    {
        foreach (var file in folder.Files.Where(f => f.IsSelected))
        {
            yield return file;
        }

        foreach (var subFolder in folder.SubFolders)
        {
            foreach (var file in GetSelectedFiles(subFolder))
            {
                yield return file;
            }
        }
    }
}

/// <summary>
/// Result of a directory scan.
/// </summary>
public class ScanResult
{
    public required string RootPath { get; init; }
    public WpdFolderInfo? RootFolder { get; set; }
    public int TotalFiles { get; set; }
    public int TotalFolders { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// A scan counts as successful only with no error and a built tree; a missing root directory
    /// leaves RootFolder null.
    /// </summary>
    public bool Success => Error == null && RootFolder != null;
}
