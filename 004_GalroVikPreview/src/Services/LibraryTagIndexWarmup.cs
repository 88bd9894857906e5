using System.IO;

namespace GalroVik.Preview.Services;

/// <summary>
/// Keeps the tag sidecar current from the background indexer: converted files are upserted into
/// the cached index, and a warmup rebuilds it from the whole library.
/// </summary>
internal static class LibraryTagIndexWarmup
{
    /// <summary>
    /// Upserts the given files into the cached index. The result is saved without a fingerprint,
    /// until FinalizeFingerprint stamps it for the library's file set.
    /// </summary>
    public static Task UpsertAndSaveAsync(
        string libraryRoot,
        IReadOnlyList<string> absoluteFilePaths,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            var index = LibraryTagIndexStore.TryLoadAny(libraryRoot);
            if (index == null)
                return;

            var inputs = new List<LibraryTagDocumentInput>();
            foreach (var path in absoluteFilePaths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!File.Exists(path) || !LibraryTextExtractor.CanIndex(Path.GetExtension(path)))
                    continue;
                var info = new FileInfo(path);
                inputs.Add(ToInput(new LibraryIndexDocument(
                    Path.GetRelativePath(libraryRoot, path),
                    path,
                    Path.GetFileNameWithoutExtension(path),
                    info.Extension,
                    info.LastWriteTimeUtc,
                    info.Length)));
            }

            if (inputs.Count == 0)
                return;
            LibraryTagIndexBuilder.UpsertDocuments(index, inputs, libraryRoot);
            LibraryTagIndexStore.Save(libraryRoot, null, index);
        }, cancellationToken);

    /// <summary>Builds the index from every indexable file of the library and saves it.</summary>
    public static Task RebuildAndSaveAsync(
        string libraryRoot,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            var files = LibraryIndexService.CollectLibraryFiles(libraryRoot, null, cancellationToken);
            var indexable = files.Where(f => LibraryTextExtractor.CanIndex(f.Extension)).ToList();
            var inputs = new List<LibraryTagDocumentInput>(indexable.Count);
            foreach (var file in indexable)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(file.RelativePath);
                inputs.Add(ToInput(file));
            }

            var index = LibraryTagIndexBuilder.Build(inputs, libraryRoot);
            LibraryTagIndexStore.Save(libraryRoot, LibraryIndexService.ComputeFingerprint(files), index);
        }, cancellationToken);

    /// <summary>The same input the library window builds for a file.</summary>
    private static LibraryTagDocumentInput ToInput(LibraryIndexDocument file) => new()
    {
        FileId = LibraryTagSeedResolver.NormalizeFileId(file.RelativePath),
        AbsolutePath = file.AbsolutePath,
        Title = file.Title,
        Body = LibraryTextExtractor.TryExtract(file.AbsolutePath, out _),
        FrontmatterTags = LibraryTagSeedResolver.ResolveSeedTags(file),
    };
}
