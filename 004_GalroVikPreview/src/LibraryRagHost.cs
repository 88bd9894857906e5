using System.Collections.Concurrent;
using System.IO;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Services;

namespace GalroVik.Preview;

/// <summary>
/// Queues converted outputs and indexes their real library root (including subfolders such as
/// <c>&lt;library&gt;/md</c> or <c>&lt;library&gt;/pdf</c>).
/// </summary>
public static class LibraryRagHost
{
    /// <summary>
    /// One semaphore per index database path, created on first use and never removed. Indexing, tag
    /// warmup, .meta finalization and exclusive reads all take this same gate, so work on one
    /// library never overlaps.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> DbGates = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentQueue<QueuedConversion> Pending = new();
    /// <summary>
    /// Holds a path from TryQueue until its batch finishes. This stops duplicate queue entries, and
    /// it lets the snapshot flush tell when a path is done.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> QueuedKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths indexed without error in this process. Backfill skips them; a fresh
    /// EnqueueConvertedOutput clears the entry so the file is indexed again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> RecentlyIndexed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Roots the worker indexed whose tag sidecar has not been rebuilt yet. A warmup pass removes
    /// each root before rebuilding it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> TouchedRoots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Roots whose index became query-ready but whose .meta still needs finalization (see FinalizeRootMeta).</summary>
    private static readonly ConcurrentDictionary<string, byte> MetaDirtyRoots = new(StringComparer.OrdinalIgnoreCase);
    private static Task _workerLoop = Task.CompletedTask;
    private static CancellationTokenSource _workerCts = new();
    /// <summary>
    /// This is 1 while a worker loop runs and 0 otherwise. KickWorker's compare-exchange means at
    /// most one loop runs at a time.
    /// </summary>
    private static int _activeWorkers;

    /// <summary>Pre-open flush budget: keep the open path responsive even on bursts.</summary>
    public static readonly TimeSpan LibraryOpenFlushTimeout = TimeSpan.FromSeconds(2.5);

    public static async Task IndexConvertedFilesAsync(
        string libraryRoot,
        IReadOnlyList<string> absoluteFilePaths,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(libraryRoot) || absoluteFilePaths is null || absoluteFilePaths.Count == 0)
        {
            return;
        }

        EnsureConfigured();

        // The root is normalized with trailing separators trimmed, so "C:\lib\" and "C:\lib" map
        // to the same gate and dictionary keys.
        var root = Path.GetFullPath(libraryRoot).TrimEnd('\\', '/');
        var dbPath = LibraryIndexService.GetIndexDbPath(root);
        var gate = DbGates.GetOrAdd(dbPath, static _ => new SemaphoreSlim(1, 1));

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var index = new LibraryIndexService();
            var libraryProgress = new Progress<LibraryLoadProgress>(p =>
            {
                if (!string.IsNullOrWhiteSpace(p.Detail))
                {
                    progress?.Report(p.Detail);
                }
            });

            await index.UpsertFilesAsync(root, absoluteFilePaths, libraryProgress, cancellationToken).ConfigureAwait(false);
            // The root is marked dirty only after the upsert succeeds, so .meta finalization runs
            // later outside this gate.
            MetaDirtyRoots.TryAdd(root, 0);

            try
            {
                await LibraryTagIndexWarmup
                    .UpsertAndSaveAsync(root, absoluteFilePaths, progress, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch
            {
                // Tag sidecar is an optimization; ignore failures.
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Indexes converted files in small batches. The full tag-sidecar rebuild runs once afterwards via
    /// <see cref="WarmTagIndexAsync"/> when <paramref name="warmTags"/> is set.
    /// </summary>
    public static async Task IndexConvertedFilesInBatchesAsync(
        string libraryRoot,
        IReadOnlyList<string> absoluteFilePaths,
        int batchSize = 8,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        bool warmTags = true)
    {
        if (absoluteFilePaths is null || absoluteFilePaths.Count == 0)
        {
            return;
        }

        // A zero or negative batch size falls back to 8, which keeps the loop from never
        // advancing. For example, 20 files in batches of 8 give three calls with 8, 8 and 4 files.
        var size = batchSize <= 0 ? 8 : batchSize;
        for (var offset = 0; offset < absoluteFilePaths.Count; offset += size)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var batch = absoluteFilePaths.Skip(offset).Take(size).ToList();
            // Each batch takes and releases the gate on its own, so readers waiting on the library
            // can get in between batches.
            await IndexConvertedFilesAsync(libraryRoot, batch, progress, cancellationToken).ConfigureAwait(false);
        }

        if (warmTags)
        {
            // The tag rebuild runs once, after all batches are done, and not once per batch.
            await WarmTagIndexAsync(libraryRoot, progress, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Rebuilds + persists the library tag sidecar so later tag filtering is instant.
    /// Call once after a conversion batch completes (never per file).
    /// </summary>
    public static async Task WarmTagIndexAsync(
        string libraryRoot,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(libraryRoot))
        {
            return;
        }

        EnsureConfigured();
        var root = Path.GetFullPath(libraryRoot).TrimEnd('\\', '/');
        var dbPath = LibraryIndexService.GetIndexDbPath(root);
        var gate = DbGates.GetOrAdd(dbPath, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await LibraryTagIndexWarmup
                .RebuildAndSaveAsync(root, progress, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // Tag sidecar is an optimization; ignore failures.
        }
        finally
        {
            gate.Release();
        }
    }

    public static async Task IndexConvertedOutputPathsAsync(
        IReadOnlyList<string> absoluteFilePaths,
        string? preferredLibraryRoot = null,
        int batchSize = 8,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        bool warmTags = true)
    {
        foreach (var (libraryRoot, paths) in GroupOutputPathsByLibraryRoot(absoluteFilePaths, preferredLibraryRoot))
        {
            cancellationToken.ThrowIfCancellationRequested();
            await IndexConvertedFilesInBatchesAsync(libraryRoot, paths, batchSize, progress, cancellationToken, warmTags)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Background RAG indexing. Fast: enqueue and return immediately.
    /// </summary>
    public static void EnqueueConvertedOutput(string absoluteFilePath, string? preferredLibraryRoot = null)
    {
        if (string.IsNullOrWhiteSpace(absoluteFilePath))
        {
            return;
        }

        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(absoluteFilePath);
        }
        catch
        {
            return;
        }

        // A new conversion should re-index even if we recently indexed this path.
        RecentlyIndexed.TryRemove(fullPath, out _);
        TryQueue(fullPath, preferredLibraryRoot);
        KickWorker();
    }

    public static void EnqueueConvertedOutputs(IEnumerable<string> absoluteFilePaths, string? preferredLibraryRoot = null)
    {
        if (absoluteFilePaths is null)
        {
            return;
        }

        foreach (var path in absoluteFilePaths)
        {
            EnqueueConvertedOutput(path, preferredLibraryRoot);
        }
    }

    /// <summary>
    /// Ensures files that were converted but never queued (e.g. completed before the worker existed, or an O/S crash)
    /// are still indexed. Skips paths already queued or recently successful in this process.
    /// </summary>
    public static void EnqueueConvertedOutputsBackfill(IEnumerable<string> absoluteFilePaths, string? preferredLibraryRoot = null)
    {
        if (absoluteFilePaths is null)
        {
            return;
        }

        foreach (var path in absoluteFilePaths)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            string full;
            try
            {
                full = Path.GetFullPath(path);
            }
            catch
            {
                continue;
            }

            // Only a path that is already queued or already done is skipped. Paths that failed or
            // were cancelled are not in RecentlyIndexed, so they are picked up again.
            if (RecentlyIndexed.ContainsKey(full) || QueuedKeys.ContainsKey(full))
            {
                continue;
            }

            TryQueue(full, preferredLibraryRoot);
        }

        KickWorker();
    }

    /// <summary>
    /// Cancels the background indexer and starts a fresh token for future queues.
    /// </summary>
    public static void CancelBackgroundIndexing()
    {
        try
        {
            // The running loop sees its captured token cancel. It then re-queues its current batch
            // and exits.
            _workerCts.Cancel();
        }
        catch
        {
            // Ignore cancellation race conditions.
        }

        var next = new CancellationTokenSource();
        // The swap happens before KickWorker, so a new loop captures the fresh token. The old
        // source is disposed only after the exchange.
        var prev = Interlocked.Exchange(ref _workerCts, next);
        try
        {
            prev.Dispose();
        }
        catch
        {
            // Ignore dispose races.
        }

        // Items re-queued by the cancelled loop can restart under the new token. If the old loop
        // still holds _activeWorkers, this call does nothing, and the old loop's finally restarts
        // the worker once the flag clears.
        KickWorker();
    }

    /// <summary>
    /// Waits until the background queue is quiet (no active worker and no pending items).
    /// Default for shutdown — waits as long as the queue needs to fully drain.
    /// </summary>
    public static async Task FlushPendingAsync(CancellationToken cancellationToken = default)
    {
        // The queue can refill while the worker runs, so the check repeats until both the active
        // flag and the queue are empty at once.
        while (Volatile.Read(ref _activeWorkers) != 0 || !Pending.IsEmpty)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var loop = Volatile.Read(ref _workerLoop);
            if (!loop.IsCompleted)
            {
                await loop.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // The loop task has finished but the flag or queue is not yet settled, for example
                // while the finally block re-kicks the worker. A short poll avoids a busy spin.
                await Task.Delay(15, cancellationToken).ConfigureAwait(false);
            }
        }

        await FinalizeDirtyRootsMetaAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Bounded flush used by the library-open path.
    /// Snapshots the items queued right now and waits at most <paramref name="timeout"/> for them to
    /// be indexed; anything that arrives after the snapshot stays queued for the worker. A still-busy
    /// queue only causes a small consistency gap (the affected file may momentarily appear unindexed),
    /// which is far better than blocking the browser open behind a multi-minute queue drain.
    /// </summary>
    public static async Task FlushPendingSnapshotAsync(
        TimeSpan timeout,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Only paths queued at this moment are waited on. Anything queued later does not extend
        // the wait.
        var snapshot = QueuedKeys.Keys.ToArray();
        if (snapshot.Length == 0 && Volatile.Read(ref _activeWorkers) == 0)
        {
            await FinalizeDirtyRootsMetaAsync(cancellationToken).ConfigureAwait(false);

            return;
        }

        progress?.Report(snapshot.Length == 0
            ? LibraryStrings.Load_FinishingConvertIndexing
            : LibraryStrings.Format(LibraryStrings.Rag_MergingQueued, snapshot.Length));

        // A zero or negative timeout falls back to the default 2.5 second budget.
        var deadline = DateTime.UtcNow + (timeout <= TimeSpan.Zero ? LibraryOpenFlushTimeout : timeout);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var remaining = 0;
            foreach (var path in snapshot)
            {
                // A path leaves QueuedKeys when its batch finishes, fails or is re-queued. If it
                // was re-queued after a cancel it is back in QueuedKeys, so it still counts as
                // remaining.
                if (QueuedKeys.ContainsKey(path))
                {
                    remaining++;
                }
            }
            if (remaining == 0)
            {
                break;
            }

            if (DateTime.UtcNow >= deadline)
            {
                progress?.Report(LibraryStrings.Rag_StillRunning);
                break;
            }

            progress?.Report(LibraryStrings.Format(LibraryStrings.Rag_MergingRemaining, remaining));
            await Task.Delay(40, cancellationToken).ConfigureAwait(false);
        }

        // Keep this step bounded so the library-open pre-flush can't hang behind .meta finalization.
        await FinalizeDirtyRootsMetaAsync(cancellationToken, TimeSpan.FromMilliseconds(400)).ConfigureAwait(false);
    }

    /// <summary>
    /// Flushes pending indexing then rebuilds the tag index for every library root touched this session.
    /// Prefer <see cref="WarmTouchedRootsInBackground"/> after conversion so this only runs while idle.
    /// </summary>
    public static async Task FlushAndWarmTagsAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        await FlushPendingAsync(cancellationToken).ConfigureAwait(false);

        // The keys are copied first, so roots added during the warmup stay for a later pass.
        var roots = TouchedRoots.Keys.ToList();
        foreach (var root in roots)
        {
            TouchedRoots.TryRemove(root, out _);
            cancellationToken.ThrowIfCancellationRequested();
            await WarmTagIndexAsync(root, progress, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Fire-and-forget warmup (used right after a conversion run finishes). Finalizes pending .meta
    /// first so converted files are searchable, then rebuilds the tag index of each touched root.
    /// </summary>
    public static void WarmTouchedRootsInBackground(IProgress<string>? progress = null)
    {
        var roots = TouchedRoots.Keys.ToList();
        // There may be no touched roots and still be dirty .meta left, for example after a direct
        // IndexConvertedFilesAsync call. In that case the task still runs.
        if (roots.Count == 0 && MetaDirtyRoots.IsEmpty)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // Make freshly converted files query-ready before spending time on heavier tag/meta work.
                await FinalizeDirtyRootsMetaAsync(CancellationToken.None).ConfigureAwait(false);

                foreach (var root in roots)
                {
                    TouchedRoots.TryRemove(root, out _);
                    await WarmTagIndexAsync(root, progress, CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch
            {
                // Window may be closed; best-effort only.
            }
        });
    }

    /// <summary>
    /// Ensures any pending RAG writes for the active library have finished before opening or swapping libraries.
    /// Bounded pre-flush so the library open path never blocks behind a huge conversion queue.
    /// </summary>
    public static async Task PrepareLibraryOpenAsync(
        string libraryRoot,
        Func<CancellationToken, Task> action,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        bool warmTags = true)
    {
        ArgumentNullException.ThrowIfNull(action);

        if (string.IsNullOrWhiteSpace(libraryRoot))
        {
            await action(cancellationToken).ConfigureAwait(false);
            return;
        }

        // Bounded snapshot flush: send in-flight conversion writes for the target root before opening,
        // but never block the open behind a queue that may take minutes to drain.
        await FlushPendingSnapshotAsync(LibraryOpenFlushTimeout, progress, cancellationToken).ConfigureAwait(false);

        await RunExclusiveForLibraryRootAsync(libraryRoot, action, cancellationToken).ConfigureAwait(false);

        if (warmTags)
        {
            // The warmup runs after the action has released the gate, so it does not delay the
            // open.
            WarmTouchedRootsInBackground(progress);
        }
    }

    /// <summary>
    /// Serializes browser table/tag reads against writers (conversion RAG upsert, tag sidecar rebuild)
    /// using the same per-library semaphore as <see cref="IndexConvertedFilesAsync"/>.
    /// </summary>
    public static async Task RunExclusiveForLibraryRootAsync(
        string libraryRoot,
        Func<CancellationToken, Task> action,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);

        if (string.IsNullOrWhiteSpace(libraryRoot))
        {
            await action(cancellationToken).ConfigureAwait(false);
            return;
        }

        var root = Path.GetFullPath(libraryRoot).TrimEnd('\\', '/');
        var dbPath = LibraryIndexService.GetIndexDbPath(root);
        var gate = DbGates.GetOrAdd(dbPath, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await action(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    private static void TryQueue(string fullPath, string? preferredLibraryRoot)
    {
        // The key is claimed first, so a path is never in Pending twice.
        if (!QueuedKeys.TryAdd(fullPath, 0))
        {
            return;
        }

        Pending.Enqueue(new QueuedConversion(fullPath, preferredLibraryRoot));
    }

    private static void KickWorker()
    {
        if (Pending.IsEmpty)
        {
            return;
        }

        if (Interlocked.CompareExchange(ref _activeWorkers, 1, 0) != 0)
        {
            return;
        }

        var ct = _workerCts.Token;
        _workerLoop = Task.Run(async () =>
        {
            try
            {
                await WorkerLoopAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                // The flag is cleared before the re-check. An enqueue that arrives in between
                // either sees the flag at 0 and starts its own loop, or is caught by the check
                // below.
                Interlocked.Exchange(ref _activeWorkers, 0);

                // This covers items enqueued after the loop's last drain but before the flag was
                // cleared.
                if (!Pending.IsEmpty && !_workerCts.IsCancellationRequested)
                {
                    KickWorker();
                }
            }
        });
    }

    private static async Task WorkerLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var batch = DrainPending();
            if (batch.Count == 0)
            {
                // The queue is empty, so dirty .meta is finalized before the loop ends.
                await FinalizeDirtyRootsMetaAsync(cancellationToken).ConfigureAwait(false);

                break;
            }

            var cancelled = false;
            try
            {
                EnsureConfigured();

                var paths = batch.Select(item => item.AbsolutePath).ToList();
                // A drained batch can hold items with different preferred roots. Only the first
                // non-blank one is used for the whole batch.
                var preferred = batch.Select(item => item.PreferredRoot).FirstOrDefault(root => !string.IsNullOrWhiteSpace(root));

                foreach (var (libraryRoot, grouped) in GroupOutputPathsByLibraryRoot(paths, preferred))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    TouchedRoots.TryAdd(libraryRoot, 0);
                    MetaDirtyRoots.TryAdd(libraryRoot, 0);
                    await IndexConvertedFilesInBatchesAsync(
                        libraryRoot,
                        grouped,
                        batchSize: 8,
                        progress: null,
                        cancellationToken: cancellationToken,
                        warmTags: false).ConfigureAwait(false);

                    foreach (var path in grouped)
                    {
                        RecentlyIndexed.TryAdd(path, 0);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
                foreach (var item in batch)
                {
                    // The key must be removed first, because TryQueue refuses keys already
                    // present. Without this the item would never be queued again.
                    QueuedKeys.TryRemove(item.AbsolutePath, out _);
                    TryQueue(item.AbsolutePath, item.PreferredRoot);
                }
            }
            catch
            {
                // Best-effort indexer: never let one bad file kill the background loop.
            }
            finally
            {
                // Success and non-cancel failures both release the keys. Failed paths are not
                // added to RecentlyIndexed, so a later backfill can retry them.
                if (!cancelled)
                {
                    foreach (var item in batch)
                    {
                        QueuedKeys.TryRemove(item.AbsolutePath, out _);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds + persists the query-ready file manifest (.meta) for every root whose index changed.
    /// Roots whose gate is busy are left dirty for the next idle cycle.
    /// </summary>
    private static async Task FinalizeDirtyRootsMetaAsync(CancellationToken cancellationToken, TimeSpan? softTimeout = null)
    {
        // Fast path: benign read with no database access.
        var roots = MetaDirtyRoots.Keys.ToList();
        if (roots.Count == 0)
        {
            return;
        }

        var deadline = softTimeout.HasValue ? DateTime.UtcNow + softTimeout.Value : (DateTime?)null;

        foreach (var root in roots)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (deadline.HasValue && DateTime.UtcNow >= deadline.Value)
            {
                return;
            }

            var dbPath = LibraryIndexService.GetIndexDbPath(root);
            var gate = DbGates.GetOrAdd(dbPath, static _ => new SemaphoreSlim(1, 1));
            // A zero-wait try-acquire means finalization never waits behind a reader or writer. A
            // busy root stays dirty.
            if (!await gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            {
                // Library open (or another writer) holds the gate; try again next idle cycle.
                continue;
            }

            try
            {
                // The dirty mark is removed before the work starts. An upsert that marks the root
                // dirty again during finalization is then kept for the next pass.
                MetaDirtyRoots.TryRemove(root, out _);

                using var index = new LibraryIndexService();

                await Task.Run(() => index.FinalizeRootMeta(root, cancellationToken), cancellationToken).ConfigureAwait(false);

                var docs = await Task.Run(
                        () => LibraryIndexService.CollectLibraryFiles(root, null, cancellationToken),
                        cancellationToken)
                    .ConfigureAwait(false);

                LibraryTagIndexStore.FinalizeFingerprint(root, docs, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // The dirty mark is restored on any failure, so the root is retried on a later
                // idle cycle.
                MetaDirtyRoots.TryAdd(root, 0);
                throw;
            }
            catch
            {
                MetaDirtyRoots.TryAdd(root, 0);
            }
            finally
            {
                gate.Release();
            }
        }
    }

    private static List<QueuedConversion> DrainPending()
    {
        var list = new List<QueuedConversion>();
        while (Pending.TryDequeue(out var item))
        {
            list.Add(item);
        }

        return list;
    }

    /// <summary>
    /// Maps saved outputs to their library folder: the preferred root when they live under it,
    /// otherwise their longest common directory (or each file's own folder).
    /// </summary>
    public static IReadOnlyList<(string LibraryRoot, IReadOnlyList<string> Paths)> GroupOutputPathsByLibraryRoot(
        IReadOnlyList<string> absoluteFilePaths,
        string? preferredLibraryRoot = null)
    {
        var existingPaths = new List<string>();
        if (absoluteFilePaths is not null)
        {
            foreach (var raw in absoluteFilePaths)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                try
                {
                    var full = Path.GetFullPath(raw);
                    if (!File.Exists(full))
                    {
                        continue;
                    }

                    existingPaths.Add(full);
                }
                catch
                {
                    // Skip malformed paths.
                }
            }
        }

        if (existingPaths.Count == 0)
        {
            return Array.Empty<(string, IReadOnlyList<string>)>();
        }

        string? normalizedPreferred = null;
        if (!string.IsNullOrWhiteSpace(preferredLibraryRoot))
        {
            try
            {
                var full = Path.GetFullPath(preferredLibraryRoot).TrimEnd('\\', '/');
                if (Directory.Exists(full))
                {
                    normalizedPreferred = full;
                }
            }
            catch
            {
                normalizedPreferred = null;
            }
        }

        var buckets = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var orphans = new List<string>();

        // Duplicates are removed case-insensitively, to match the ordinal ignore-case keys used
        // everywhere else.
        foreach (var path in existingPaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (normalizedPreferred is not null && IsUnderLibraryRoot(path, normalizedPreferred))
            {
                AddToGroup(buckets, normalizedPreferred, path);
                continue;
            }

            orphans.Add(path);
        }

        if (orphans.Count > 0)
        {
            // Files outside the preferred root are grouped under their shared folder. For example,
            // C:\a\b\x.md and C:\a\c\y.md share C:\a.
            var common = LongestCommonDirectory(orphans);
            // A drive root such as "C:" is rejected as a library, so each file then falls back to
            // its own folder.
            if (!string.IsNullOrEmpty(common) && IsUsableLibraryRoot(common))
            {
                foreach (var path in orphans)
                {
                    AddToGroup(buckets, common, path);
                }
            }
            else
            {
                foreach (var path in orphans)
                {
                    var dir = Path.GetDirectoryName(path);
                    if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                    {
                        continue;
                    }

                    var fallback = Path.GetFullPath(dir).TrimEnd('\\', '/');
                    AddToGroup(buckets, fallback, path);
                }
            }
        }

        return buckets.Select(kv => (kv.Key, (IReadOnlyList<string>)kv.Value)).ToList();
    }

    private static void AddToGroup(Dictionary<string, List<string>> groups, string root, string path)
    {
        if (!groups.TryGetValue(root, out var list))
        {
            list = new List<string>();
            groups[root] = list;
        }

        if (!list.Contains(path, StringComparer.OrdinalIgnoreCase))
        {
            list.Add(path);
        }
    }

    private static string? LongestCommonDirectory(IReadOnlyList<string> files)
    {
        if (files.Count == 0)
        {
            return null;
        }

        var dirs = files
            .Select(f => Path.GetDirectoryName(f))
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => Path.GetFullPath(d!).TrimEnd('\\', '/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (dirs.Count == 0)
        {
            return null;
        }

        if (dirs.Count == 1)
        {
            return dirs[0];
        }

        // The split drops empty entries, so a UNC path loses its leading separators here. The path
        // root is added back from dirs[0] below.
        var segments = dirs.Select(d => d.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)).ToList();
        var commonSegments = new List<string>();
        for (var i = 0;; i++)
        {
            // Stops at the shortest path. For example, C:\a\b and C:\a give the common segments
            // ["C:", "a"].
            if (segments.Any(p => i >= p.Length))
            {
                break;
            }

            var segment = segments[0][i];
            if (segments.Any(p => !string.Equals(p[i], segment, StringComparison.OrdinalIgnoreCase)))
            {
                break;
            }

            commonSegments.Add(segment);
        }

        if (commonSegments.Count == 0)
        {
            return null;
        }

        var prefix = Path.GetPathRoot(dirs[0]) ?? "";
        var joined = Path.Combine(commonSegments.ToArray());
        var trimmedPrefix = prefix.TrimEnd('\\', '/');
        // The first segment usually repeats the drive, for example "C:". It is removed so that
        // combining with the prefix does not double it.
        if (!string.IsNullOrEmpty(prefix) && joined.StartsWith(trimmedPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var rest = joined.Substring(trimmedPrefix.Length).TrimStart('\\', '/');
            if (rest.Length == 0)
            {
                return null;
            }

            return Path.GetFullPath(Path.Combine(prefix, rest)).TrimEnd('\\', '/');
        }

        return Path.GetFullPath(Path.Combine(prefix, joined)).TrimEnd('\\', '/');
    }

    private static bool IsUsableLibraryRoot(string directory)
    {
        try
        {
            var normalized = Path.GetFullPath(directory).TrimEnd('\\', '/');
            if (!Directory.Exists(normalized))
            {
                return false;
            }

            var drive = Path.GetPathRoot(normalized)?.TrimEnd('\\', '/');
            return !string.Equals(normalized, drive, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsUnderLibraryRoot(string absoluteFilePath, string libraryRoot)
    {
        // The character after the prefix must be a separator, so C:\lib does not match
        // C:\library\x.md.
        if (absoluteFilePath.StartsWith(libraryRoot, StringComparison.OrdinalIgnoreCase))
        {
            if (absoluteFilePath.Length == libraryRoot.Length)
            {
                return true;
            }

            var separator = absoluteFilePath[libraryRoot.Length];
            return separator == '\\' || separator == '/';
        }

        // This second check handles a file directly in the root when the prefix test fails,
        // comparing the file's normalized parent folder to the root.
        var directory = Path.GetDirectoryName(absoluteFilePath);
        return directory is not null
               && string.Equals(
                   Path.GetFullPath(directory).TrimEnd('\\', '/'),
                   libraryRoot,
                   StringComparison.OrdinalIgnoreCase);
    }

    private static void EnsureConfigured()
    {
        if (!PreviewBootstrap.IsConfigured)
        {
            throw new InvalidOperationException(
                "Call PreviewBootstrap.Configure once during app startup before using LibraryRagHost.");
        }
    }

    private readonly record struct QueuedConversion(string AbsolutePath, string? PreferredRoot);
}
