/*
 * Keeps a SQLite FTS5 full-text index of the files under one library root, stored as a per-root
 * database under local application data, and answers searches over it with optional semantic hits
 * appended. RebuildAsync scans the disk or takes a supplied file list and fingerprints it. It then
 * tries to reuse the stored index, pruning rows for vanished files and backfilling new ones, and
 * falls back to a full rebuild. UpsertFilesAsync and FinalizeRootMeta write into the same database
 * incrementally. Every method shares one connection, guarded by _gate, and a meta table whose
 * root, schema and fingerprint keys decide whether a stored index is reused.
 */
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;
using GalroVik.Preview.Abstractions;
using GalroVik.Preview.Localization;

namespace GalroVik.Preview.Services;

/// <summary>Full-text library index backed by SQLite FTS5 with optional semantic (vector) side index.</summary>
internal sealed class LibraryIndexService : IDisposable
{
    /// <summary>
    /// Serializes every read and write of _connection. Monitor locks are reentrant, so nested lock
    /// blocks on the same thread succeed. This is why RebuildCore can hold it through GateHold and
    /// still enter lock(_gate) later, and why SyncMissingFilesCore can call
    /// PruneStaleIndexedFilesCore.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Null means no index is open; Search and the other query methods then return empty results.
    /// TryOpenExistingCore, RebuildCore and EnsureOpenForWrite assign it, and DisposeConnection or
    /// a failed open clears it.
    /// </summary>
    private SqliteConnection? _connection;

    /// <summary>Bump when indexed <c>content</c> extraction (XLSX inline strings, etc.) changes — forces a one-time full rebuild.</summary>
    public const string ContentSchemaVersion = "7-xlsx-inline";

    /// <summary>
    /// Number of documents written per transaction in UpsertFilesCore. For example, 20 documents
    /// commit as batches of 8, 8 and 4, so a cancellation between batches keeps the batches already
    /// committed.
    /// </summary>
    private const int UpsertBatchSize = 8;

    public string? SqliteVersion { get; private set; }
    /// <summary>
    /// After a cache reuse this holds the stored file_count; after a rebuild or meta refresh it
    /// holds the current file list's count.
    /// </summary>
    public int DocumentCount { get; private set; }
    /// <summary>
    /// RebuildCore counts only files whose body text was extracted. The other paths recompute it
    /// with CountIndexedDocs, which counts every row with non-empty content, including title-only
    /// rows.
    /// </summary>
    public int IndexedCount { get; private set; }
    public DateTimeOffset? LastSyncedUtc { get; private set; }
    /// <summary>
    /// Set by SyncMissingFilesCore and FinalizeRootMetaCore from the number of stale rows deleted;
    /// reset to 0 when a cached index is opened.
    /// </summary>
    public int LastPrunedCount { get; private set; }
    /// <summary>
    /// Number of files appended by SyncMissingFilesCore during the latest reuse; 0 when nothing was
    /// missing.
    /// </summary>
    public int LastBackfilledCount { get; private set; }
    /// <summary>
    /// Set to None at the start of RebuildAsync and then to Cached, IncrementalCatchUp or
    /// FullRebuild, depending on how the index ended up open.
    /// </summary>
    public LibraryIndexOpenMode LastOpenMode { get; private set; }

    /// <summary>
    /// The file name is the lowercase hex SHA-1 of the lowercased, normalized root. For example,
    /// "C:\Lib\" and "c:\lib" map to the same database file. Creating the indexes directory is a
    /// side effect of every call.
    /// </summary>
    public static string GetIndexDbPath(string libraryRoot)
    {
        var normalized = NormalizeLibraryRoot(libraryRoot);
        var key = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
            System.Text.Encoding.UTF8.GetBytes(normalized.ToLowerInvariant()))).ToLowerInvariant();
        // When the bootstrap has no options yet, storage falls under a fixed "GalroVik.Preview"
        // folder name.
        var baseName = PreviewBootstrap.IsConfigured ? PreviewBootstrap.Options.StorageBaseName : "GalroVik.Preview";
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            baseName,
            "ConversionLibrary",
            "indexes");
        Directory.CreateDirectory(root);
        return Path.Combine(root, $"{key}.sqlite");
    }

    /// <summary>
    /// Convenience overload that always scans the disk itself and never forces a rebuild.
    /// </summary>
    public Task RebuildAsync(
        string libraryRoot,
        IProgress<LibraryLoadProgress>? progress = null,
        CancellationToken ct = default)
        => RebuildAsync(libraryRoot, null, progress, ct);

    /// <summary>
    /// Read-only probe: open persisted cache if present and valid. False on missing, root change,
    /// corrupt, or schema mismatch (caller should run full <see cref="RebuildAsync"/>).
    /// </summary>
    public async Task<bool> TryOpenExistingAsync(
        string libraryRoot,
        IReadOnlyList<LibraryIndexDocument> files,
        IProgress<LibraryLoadProgress>? progress = null,
        CancellationToken ct = default)
    {
        // The fingerprint is computed on the caller's thread; only the database probe runs on the
        // thread pool.
        var root = NormalizeLibraryRoot(libraryRoot);
        var dbPath = GetIndexDbPath(root);
        var fingerprint = ComputeFingerprint(files);

        // The fingerprint must match exactly here, so any file change makes this return false
        // instead of opening in catch-up mode.
        return await Task.Run(
            () => TryOpenExistingCore(root, dbPath, files.Count, fingerprint, progress, allowFingerprintMismatch: false),
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Overload that reuses the stored index whenever possible.
    /// </summary>
    public Task RebuildAsync(
        string libraryRoot,
        IReadOnlyList<LibraryIndexDocument>? precollectedFiles,
        IProgress<LibraryLoadProgress>? progress = null,
        CancellationToken ct = default)
        => RebuildAsync(libraryRoot, precollectedFiles, forceRebuild: false, progress, ct);

    /// <summary>
    /// Opens (or creates) the library index. By default, reuses the persisted on-disk SQLite index when
    /// present and valid — so a restart is near-instant instead of a full body scan. A full rebuild runs
    /// on first index, root or schema change, or when the cache cannot be opened. Use <paramref name="forceRebuild"/>
    /// to never reuse the cache.
    /// </summary>
    public async Task RebuildAsync(
        string libraryRoot,
        IReadOnlyList<LibraryIndexDocument>? precollectedFiles,
        bool forceRebuild,
        IProgress<LibraryLoadProgress>? progress = null,
        CancellationToken ct = default)
    {
        var root = NormalizeLibraryRoot(libraryRoot);
        var dbPath = GetIndexDbPath(root);

        progress?.Report(new LibraryLoadProgress(
            LibraryLoadPhase.PreparingIndex,
            LibraryStrings.Index_CheckingDatabase,
            Percent: 0));

        // A supplied list is copied into a List because the core methods take List. Without one,
        // the disk is scanned here with progress reporting.
        var files = precollectedFiles?.ToList() ?? CollectLibraryFiles(root, progress, ct);

        ct.ThrowIfCancellationRequested();
        // The fingerprint comes from the complete file list before any database work, so it
        // describes the library state this run indexes against.
        var fingerprint = ComputeFingerprint(files);

        // Closes any previous connection first, so the file can be deleted in RebuildCore and no
        // connection from an earlier root survives into this run.
        DisposeConnection();
        LastOpenMode = LibraryIndexOpenMode.None;

        if (!forceRebuild)
        {
            // Mismatch is allowed, so a changed fingerprint yields an open index in
            // IncrementalCatchUp mode rather than a rebuild. Only a missing file, a root or schema
            // change, or an open failure returns false.
            var canReuse = await Task.Run(
                () => TryOpenExistingCore(root, dbPath, files.Count, fingerprint, progress, allowFingerprintMismatch: true),
                ct).ConfigureAwait(false);

            if (canReuse)
            {
                // Recorded before syncing so the later check can tell an exact fingerprint hit
                // from a catch-up open.
                var exactCacheHit = LastOpenMode == LibraryIndexOpenMode.Cached;

                // Files are compared by relative path only. Indexed paths no longer on disk are
                // deleted, and paths not yet indexed are extracted and inserted. Rows for paths
                // still present keep their stored content.
                await Task.Run(() => SyncMissingFilesCore(root, files, progress, ct), ct).ConfigureAwait(false);

                // The meta table is rewritten only when the stored fingerprint differed or rows
                // were added or removed. An exact hit with nothing changed writes nothing.
                if (!exactCacheHit || LastBackfilledCount > 0 || LastPrunedCount > 0)
                {
                    // Storing the new fingerprint lets the next start with the same files open as
                    // an exact Cached hit.
                    await Task.Run(() => RefreshMetaFingerprintCore(root, files, fingerprint), ct).ConfigureAwait(false);

                    // A Cached open that still pruned or backfilled rows is reported as
                    // IncrementalCatchUp; a mode already set to IncrementalCatchUp is left alone.
                    if (LastOpenMode != LibraryIndexOpenMode.IncrementalCatchUp)
                    {
                        LastOpenMode = LastBackfilledCount > 0 || LastPrunedCount > 0
                            ? LibraryIndexOpenMode.IncrementalCatchUp
                            : LastOpenMode;
                    }
                }

                return;
            }
        }

        // Reached when forceRebuild is set or TryOpenExistingCore rejected the stored index.
        LastOpenMode = LibraryIndexOpenMode.FullRebuild;
        await Task.Run(() => RebuildCore(root, dbPath, files, fingerprint, progress, ct), ct).ConfigureAwait(false);
    }

    /// <summary>Incrementally indexes specific files without deleting the SQLite FTS store.</summary>
    public async Task UpsertFilesAsync(
        string libraryRoot,
        IReadOnlyList<string> absoluteFilePaths,
        IProgress<LibraryLoadProgress>? progress = null,
        CancellationToken ct = default)
    {
        var root = NormalizeLibraryRoot(libraryRoot);
        if (absoluteFilePaths is null || absoluteFilePaths.Count == 0)
        {
            return;
        }

        var docs = new List<LibraryIndexDocument>();
        // Duplicates differing only in letter case are collapsed before any file is checked.
        foreach (var path in absoluteFilePaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            // Blank paths and files that no longer exist are skipped without error.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                continue;
            }

            try
            {
                var full = Path.GetFullPath(path);
                // The root plus a separator is required as a prefix, so with root "C:\Lib" a file
                // at "C:\Lib2\a.md" is rejected. A path equal to the root itself is also rejected.
                if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    && !full.StartsWith(root + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Forward slashes keep the key in the same form as rows written by the disk scan.
                var relativePath = Path.GetRelativePath(root, full).Replace('\\', '/');
                var extension = Path.GetExtension(full);
                // Uses the same inclusion rule as the disk scan. Unlike that scan, dot-prefixed
                // folders and files are not excluded here.
                if (!ShouldIncludeInLibrary(full, extension))
                {
                    continue;
                }

                var info = new FileInfo(full);
                docs.Add(new LibraryIndexDocument(
                    relativePath,
                    full,
                    Path.GetFileNameWithoutExtension(full),
                    extension,
                    info.LastWriteTimeUtc,
                    info.Length));
            }
            catch
            {
            }
        }

        // When no path survived the checks, no database is opened or created.
        if (docs.Count == 0)
        {
            return;
        }

        await Task.Run(() => UpsertFilesCore(root, docs, progress, ct), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Produces "count|totalBytes|maxLastWriteTicks". For example, two files of 100 and 250 bytes
    /// whose newest write has ticks T give "2|350|T". Only these three aggregates are compared, so
    /// lists with equal aggregates share a fingerprint. An empty list gives "0|0|0".
    /// </summary>
    public static string ComputeFingerprint(IReadOnlyList<LibraryIndexDocument> files)
    {
        long totalBytes = 0, maxTicks = 0;
        foreach (var f in files)
        {
            totalBytes += f.SizeBytes;
            var ticks = f.LastWriteUtc.UtcTicks;
            if (ticks > maxTicks)
            {
                maxTicks = ticks;
            }
        }
        return $"{files.Count}|{totalBytes}|{maxTicks}";
    }

    /// <summary>
    /// Trailing slashes and backslashes are trimmed, so "C:\Lib\" and "C:\Lib" yield the same
    /// string; a drive root such as "C:\" becomes "C:".
    /// </summary>
    private static string NormalizeLibraryRoot(string libraryRoot)
        => Path.GetFullPath(libraryRoot).TrimEnd('\\', '/');

    /// <summary>
    /// Null becomes an empty string, and backslashes become forward slashes so stored and in-memory
    /// paths compare consistently.
    /// </summary>
    internal static string NormalizeRelativePath(string? relativePath)
        => (relativePath ?? "").Replace('\\', '/');

    /// <summary>
    /// The set is case-insensitive, so rows whose paths differ only in letter case count as one
    /// entry.
    /// </summary>
    private static HashSet<string> GetIndexedRelativePaths(SqliteConnection conn)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT relative_path FROM docs_fts;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            set.Add(NormalizeRelativePath(reader.GetString(0)));
        }
        return set;
    }

    /// <summary>
    /// Publishes the connection to _connection only after the root, schema and, when required,
    /// fingerprint checks pass; every rejected or failed attempt leaves _connection null.
    /// </summary>
    private bool TryOpenExistingCore(
        string root,
        string dbPath,
        int fileCount,
        string fingerprint,
        IProgress<LibraryLoadProgress>? progress,
        bool allowFingerprintMismatch)
    {
        // Checked before opening because ReadWriteCreate would otherwise create an empty database
        // file at this path.
        if (!File.Exists(dbPath))
        {
            progress?.Report(new LibraryLoadProgress(
                LibraryLoadPhase.PreparingIndex,
                LibraryStrings.Index_NoCachedIndex,
                Percent: 0,
                ActivityMessage: LibraryStrings.Index_ActivityNoCachedIndex));
            return false;
        }

        SqliteConnection? conn = null;
        try
        {
            conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Mode = SqliteOpenMode.ReadWriteCreate }.ToString());
            conn.Open();

            string? storedRoot = null;
            string? storedFingerprint = null;
            string? storedFileCount = null;
            string? storedIndexedCount = null;
            string? storedSchema = null;

            // Unknown keys are ignored and missing keys stay null. A database without a meta table
            // throws here and ends in the catch block.
            using (var meta = conn.CreateCommand())
            {
                meta.CommandText = "SELECT key, value FROM meta;";
                using var reader = meta.ExecuteReader();
                while (reader.Read())
                {
                    var key = reader.GetString(0);
                    var value = reader.IsDBNull(1) ? null : reader.GetString(1);
                    switch (key)
                    {
                        case "library_root": storedRoot = value; break;
                        case "fingerprint": storedFingerprint = value; break;
                        case "file_count": storedFileCount = value; break;
                        case "indexed_count": storedIndexedCount = value; break;
                        case "content_schema": storedSchema = value; break;
                    }
                }
            }

            // The root is compared case-insensitively and the schema exactly. A missing stored
            // value fails either check and forces a rebuild.
            if (!string.Equals(storedRoot, root, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(storedSchema, ContentSchemaVersion, StringComparison.Ordinal))
            {
                // When both the root and the schema differ, only the root change is reported.
                var reason = !string.Equals(storedRoot, root, StringComparison.OrdinalIgnoreCase)
                    ? LibraryStrings.Format(LibraryStrings.Index_CacheRebuildRootChanged, storedRoot ?? "?", root)
                    : LibraryStrings.Format(LibraryStrings.Index_CacheRebuildSchemaOutdated, storedSchema ?? "?", ContentSchemaVersion);
                progress?.Report(new LibraryLoadProgress(
                    LibraryLoadPhase.PreparingIndex,
                    reason,
                    Percent: 0,
                    ActivityMessage: LibraryStrings.Index_ActivityCacheMiss,
                    Milestone: LibraryLoadMilestone.RebuildingIndex));
                // Disposed here because this connection was never published to _connection.
                conn.Dispose();
                return false;
            }

            // A null stored fingerprint, or the "pending" value written by EnsureOpenForWrite,
            // never matches a computed fingerprint.
            var fpMatch = string.Equals(storedFingerprint, fingerprint, StringComparison.Ordinal);
            if (!fpMatch && !allowFingerprintMismatch)
            {
                progress?.Report(new LibraryLoadProgress(
                    LibraryLoadPhase.PreparingIndex,
                    LibraryStrings.Format(LibraryStrings.Index_CacheRebuildFilesChanged, storedFingerprint ?? "?", fingerprint),
                    Percent: 0,
                    ActivityMessage: LibraryStrings.Index_ActivityCacheMiss,
                    Milestone: LibraryLoadMilestone.RebuildingIndex));
                conn.Dispose();
                return false;
            }

            using (var q = conn.CreateCommand())
            {
                q.CommandText = "SELECT sqlite_version();";
                SqliteVersion = Convert.ToString(q.ExecuteScalar());
            }

            // Stored counts take priority. An unparsable file_count falls back to the caller's
            // file count, and an unparsable indexed_count falls back to 0.
            DocumentCount = int.TryParse(storedFileCount, out var fc) ? fc : fileCount;
            IndexedCount = int.TryParse(storedIndexedCount, out var ic) ? ic : 0;

            // Published before the semantic schema step, so the catch block below must clear
            // _connection if that step throws.
            lock (_gate)
            {
                _connection = conn;
            }

            LibrarySemanticIndex.TryEnsureSchema(conn);
            LastSyncedUtc = DateTimeOffset.UtcNow;
            // Counters from any previous sync are reset; SyncMissingFilesCore fills them in
            // afterwards when RebuildAsync continues.
            LastPrunedCount = 0;
            LastBackfilledCount = 0;
            LastOpenMode = fpMatch ? LibraryIndexOpenMode.Cached : LibraryIndexOpenMode.IncrementalCatchUp;

            if (fpMatch)
            {
                progress?.Report(new LibraryLoadProgress(
                    LibraryLoadPhase.Indexing,
                    LibraryStrings.Format(LibraryStrings.Index_UsingCached, DocumentCount, IndexedCount),
                    Percent: 100,
                    ActivityMessage: LibraryStrings.Index_ActivityUsingCached,
                    Milestone: LibraryLoadMilestone.UsingCachedIndex));
            }
            else
            {
                progress?.Report(new LibraryLoadProgress(
                    LibraryLoadPhase.Indexing,
                    LibraryStrings.Format(LibraryStrings.Index_CatchingUp, DocumentCount),
                    Percent: 0,
                    ActivityMessage: LibraryStrings.Index_ActivityCatchUp,
                    Milestone: LibraryLoadMilestone.CatchingUpIndex));
            }

            return true;
        }
        catch (Exception ex)
        {
            progress?.Report(new LibraryLoadProgress(
                LibraryLoadPhase.PreparingIndex,
                LibraryStrings.Format(LibraryStrings.Index_CacheOpenFailed, ex.Message),
                Percent: 0,
                ActivityMessage: LibraryStrings.Index_ActivityCacheOpenFailed,
                Milestone: LibraryLoadMilestone.RebuildingIndex));
            try
            {
                conn?.Dispose();
            }
            catch
            {
            }

            lock (_gate)
            {
                _connection = null;
            }

            return false;
        }
    }

    /// <summary>
    /// Deletes or empties the database, recreates the full-text and meta tables, and inserts one
    /// row per file inside a single transaction, finishing with the meta row.
    /// </summary>
    private void RebuildCore(
        string root,
        string dbPath,
        List<LibraryIndexDocument> files,
        string fingerprint,
        IProgress<LibraryLoadProgress>? progress,
        CancellationToken ct)
    {
        LastOpenMode = LibraryIndexOpenMode.FullRebuild;
        if (progress is not null)
        {
            progress.Report(new LibraryLoadProgress(
                LibraryLoadPhase.PreparingIndex,
                LibraryStrings.Index_OpeningDatabase,
                Percent: 0));
        }

        // Holds _gate for the whole rebuild, including the indexing loop, so Search and the other
        // readers wait until the new index is committed or the rebuild throws. The using statement
        // releases it on both paths.
        using var gateHold = new GateHold(_gate);

        // Stays false when the file exists but could not be removed; the tables are then dropped
        // inside the open database instead.
        var deleteFileOk = false;
        try
        {
            if (File.Exists(dbPath))
            {
                File.Delete(dbPath);
                deleteFileOk = !File.Exists(dbPath);
            }
            else
            {
                deleteFileOk = true;
            }

            // The write-ahead-log and shared-memory companions are removed with the main file. A
            // failure on either is ignored individually.
            foreach (var aux in new[] { dbPath + "-wal", dbPath + "-shm" })
            {
                try
                {
                    if (File.Exists(aux))
                    {
                        File.Delete(aux);
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
        }.ToString());
        conn.Open();

        lock (_gate)
        {
            _connection = conn;
        }

        using (var v = conn.CreateCommand())
        {
            v.CommandText = "SELECT sqlite_version();";
            SqliteVersion = Convert.ToString(v.ExecuteScalar());
        }

        // Creating and dropping a throwaway FTS5 table makes a SQLite build without FTS5 fail
        // here, before any real table is created.
        using (var probe = conn.CreateCommand())
        {
            probe.CommandText = "CREATE VIRTUAL TABLE IF NOT EXISTS _fts5_probe USING fts5(x); DROP TABLE _fts5_probe;";
            probe.ExecuteNonQuery();
        }

        // Fallback for an undeletable file: the tables are dropped so the CREATE statements below
        // start from an empty schema.
        if (!deleteFileOk)
        {
            using var drop = conn.CreateCommand();
            drop.CommandText = """
                DROP TABLE IF EXISTS chunks_fts;
                DROP TABLE IF EXISTS rag_chunks;
                DROP TABLE IF EXISTS semantic_chunks;
                DROP TABLE IF EXISTS docs_fts;
                DROP TABLE IF EXISTS meta;
                """;
            drop.ExecuteNonQuery();
        }

        using (var pragmaCmd = conn.CreateCommand())
        {
            // Only title and content are tokenized for MATCH; the UNINDEXED columns are stored but
            // not searched. Porter stemming over unicode61 lets "indexing" match "index". Column
            // positions matter: content is column 4, which the snippet call in Search refers to.
            pragmaCmd.CommandText = """
                PRAGMA journal_mode=WAL;
                CREATE VIRTUAL TABLE docs_fts USING fts5(
                  relative_path UNINDEXED,
                  absolute_path UNINDEXED,
                  title,
                  extension UNINDEXED,
                  content,
                  tokenize = 'porter unicode61'
                );
                CREATE TABLE meta(key TEXT PRIMARY KEY, value TEXT);
                """;
            pragmaCmd.ExecuteNonQuery();
            // The non-Try variant is used here, so a semantic schema failure aborts the rebuild
            // instead of being skipped.
            LibrarySemanticIndex.EnsureSchema(conn);
        }

        DocumentCount = files.Count;
        IndexedCount = 0;

        if (progress is not null)
        {
            progress.Report(new LibraryLoadProgress(
                LibraryLoadPhase.Indexing,
                LibraryStrings.Format(LibraryStrings.Index_FullTextFor, files.Count),
                Percent: 0,
                ActivityMessage: LibraryStrings.Format(LibraryStrings.Index_ActivityIndexingFiles, files.Count)));
        }

        // All rows go into one transaction. A cancellation or exception disposes it uncommitted,
        // leaving tables without a meta row, so the next open sees no stored root and rebuilds
        // again.
        using var tx = conn.BeginTransaction();
        using var insert = conn.CreateCommand();
        insert.Transaction = tx;
        insert.CommandText = """
            INSERT INTO docs_fts (relative_path, absolute_path, title, extension, content)
            VALUES ($rel, $abs, $title, $ext, $content);
            """;
        // Parameters are created once and rebound on every row instead of building a new command
        // per file.
        var pRel = insert.Parameters.Add("$rel", SqliteType.Text);
        var pAbs = insert.Parameters.Add("$abs", SqliteType.Text);
        var pTitle = insert.Parameters.Add("$title", SqliteType.Text);
        var pExt = insert.Parameters.Add("$ext", SqliteType.Text);
        var pContent = insert.Parameters.Add("$content", SqliteType.Text);

        var processed = 0;
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();

            var normalized = file with { RelativePath = NormalizeRelativePath(file.RelativePath) };
            processed++;
            // Percent of files processed. For example, the 3rd of 12 files reports 25. The zero
            // check never fires inside the loop because an empty list runs no iterations.
            var pct = files.Count == 0 ? 100 : processed * 100.0 / files.Count;

            if (progress is not null)
            {
                progress.Report(new LibraryLoadProgress(
                    LibraryLoadPhase.Indexing,
                    $"{processed:N0} / {files.Count:N0} · {normalized.RelativePath}",
                    Percent: pct,
                    ActivityMessage: normalized.RelativePath));
            }

            // The title is the fallback content, so every file gets a searchable row. IndexedCount
            // grows only when real body text was extracted.
            var content = normalized.Title;
            var body = TryExtractIndexText(normalized.AbsolutePath, normalized.Extension);
            if (!string.IsNullOrWhiteSpace(body))
            {
                content = body;
                IndexedCount++;
            }

            pRel.Value = normalized.RelativePath;
            pAbs.Value = normalized.AbsolutePath;
            pTitle.Value = normalized.Title;
            pExt.Value = normalized.Extension;
            pContent.Value = content;
            insert.ExecuteNonQuery();

            // Semantic chunks are written from the same text and in the same transaction as the
            // full-text row.
            WriteSemanticChunks(conn, tx, normalized, content);
        }

        // Meta is written in the same transaction as the rows, so a committed meta row implies the
        // full set of document rows was committed too.
        WriteMeta(conn, tx, root, fingerprint, files.Count, IndexedCount);
        tx.Commit();

        if (progress is not null)
        {
            progress.Report(new LibraryLoadProgress(
                LibraryLoadPhase.Indexing,
                LibraryStrings.Format(LibraryStrings.Index_Indexed, IndexedCount, files.Count),
                Percent: 100,
                ActivityMessage: LibraryStrings.Index_ActivityReady));
        }
    }

    /// <summary>
    /// Replaces the rows of the given documents, opening or creating the database first if no
    /// connection is open.
    /// </summary>
    private void UpsertFilesCore(
        string root,
        List<LibraryIndexDocument> docs,
        IProgress<LibraryLoadProgress>? progress,
        CancellationToken ct)
    {
        var dbPath = GetIndexDbPath(root);
        // Runs before taking the lock; afterwards a null connection means the open failed, and an
        // exception is thrown.
        EnsureOpenForWrite(root, dbPath);

        lock (_gate)
        {
            if (_connection is null)
            {
                throw new InvalidOperationException("Library index connection is not open.");
            }

            var processed = 0;

            foreach (var batch in docs.Chunk(UpsertBatchSize))
            {
                ct.ThrowIfCancellationRequested();
                // Each batch has its own transaction, but the lock is held across all batches, so
                // readers wait until the whole list is written.
                using var tx = _connection.BeginTransaction();

                foreach (var item in batch)
                {
                    var normalized = item with { RelativePath = NormalizeRelativePath(item.RelativePath) };
                    processed++;
                    if (progress is not null)
                    {
                        progress.Report(new LibraryLoadProgress(
                            LibraryLoadPhase.Indexing,
                            LibraryStrings.Format(LibraryStrings.Index_IncrementalProgress, processed, docs.Count, normalized.RelativePath),
                            Percent: docs.Count == 0 ? 100 : processed * 100.0 / docs.Count,
                            ActivityMessage: normalized.RelativePath));
                    }

                    // FTS5 has no unique key on relative_path, so existing rows for the path are
                    // deleted first; without this step an upsert would leave duplicate rows.
                    DeleteDocsFtsRow(_connection, tx, normalized.RelativePath);

                    // Same fallback as the rebuild: title text stands in when no body can be
                    // extracted.
                    var content = normalized.Title;
                    var body = TryExtractIndexText(normalized.AbsolutePath, normalized.Extension);
                    if (!string.IsNullOrWhiteSpace(body))
                    {
                        content = body;
                    }

                    using var insert = _connection.CreateCommand();
                    insert.Transaction = tx;
                    insert.CommandText = """
                        INSERT INTO docs_fts (relative_path, absolute_path, title, extension, content)
                        VALUES ($rel, $abs, $title, $ext, $content);
                        """;
                    insert.Parameters.AddWithValue("$rel", normalized.RelativePath);
                    insert.Parameters.AddWithValue("$abs", normalized.AbsolutePath);
                    insert.Parameters.AddWithValue("$title", normalized.Title);
                    insert.Parameters.AddWithValue("$ext", normalized.Extension);
                    insert.Parameters.AddWithValue("$content", content);
                    insert.ExecuteNonQuery();

                    WriteSemanticChunks(_connection, tx, normalized, content);
                }

                tx.Commit();
            }

            // Recomputed from the table because replaced rows may have gained or lost content.
            // Meta is not rewritten here, so the stored fingerprint and counts keep their earlier
            // values.
            IndexedCount = CountIndexedDocs(_connection);
            LastSyncedUtc = DateTimeOffset.UtcNow;

            if (progress is not null)
            {
                progress.Report(new LibraryLoadProgress(
                    LibraryLoadPhase.Indexing,
                    LibraryStrings.Format(LibraryStrings.Index_IncrementalReady, docs.Count),
                    Percent: 100,
                    ActivityMessage: LibraryStrings.Index_ActivityIncrementalReady));
            }
        }
    }

    /// <summary>Finalize root meta after a per-folder lazy tree load exhausted its scan (reload root only).</summary>
    public void FinalizeRootMeta(string libraryRoot, CancellationToken ct = default)
    {
        // When there is neither a database file nor an open connection, the method returns without
        // creating anything.
        var root = NormalizeLibraryRoot(libraryRoot);
        var dbPath = GetIndexDbPath(root);
        if (!File.Exists(dbPath) && _connection is null)
        {
            return;
        }

        EnsureOpenForWrite(root, dbPath);
        FinalizeRootMetaCore(root, ct);
    }

    /// <summary>
    /// Rescans the whole library under the lock, deletes rows for files no longer present, and
    /// stores a fresh fingerprint and counts. Files missing from the index are not added here.
    /// </summary>
    private void FinalizeRootMetaCore(string root, CancellationToken ct)
    {
        lock (_gate)
        {
            if (_connection is null)
            {
                return;
            }

            var files = CollectLibraryFiles(root, null, ct);
            LastPrunedCount = PruneStaleIndexedFilesCore(files, null);
            DocumentCount = files.Count;
            IndexedCount = CountIndexedDocs(_connection);
            LastSyncedUtc = DateTimeOffset.UtcNow;
            var fingerprint = ComputeFingerprint(files);

            using var tx = _connection.BeginTransaction();
            WriteMeta(_connection, tx, root, fingerprint, files.Count, IndexedCount);
            tx.Commit();
        }
    }

    /// <summary>
    /// Pruning runs first, so the indexed set read afterwards already excludes deleted paths. The
    /// lock is released before UpsertFilesCore, which takes it again for the backfill.
    /// </summary>
    private void SyncMissingFilesCore(
        string root,
        List<LibraryIndexDocument> files,
        IProgress<LibraryLoadProgress>? progress,
        CancellationToken ct)
    {
        LastPrunedCount = PruneStaleIndexedFilesCore(files, progress);

        List<LibraryIndexDocument> toAppend;
        lock (_gate)
        {
            if (_connection is null)
            {
                return;
            }

            var indexed = GetIndexedRelativePaths(_connection);
            // Paths are compared after slash normalization and without regard to letter case.
            toAppend = files.Where(f => !indexed.Contains(NormalizeRelativePath(f.RelativePath))).ToList();
            if (toAppend.Count == 0)
            {
                LastBackfilledCount = 0;
                LastSyncedUtc = DateTimeOffset.UtcNow;
                return;
            }

            if (progress is not null)
            {
                progress.Report(new LibraryLoadProgress(
                    LibraryLoadPhase.Indexing,
                    LibraryStrings.Format(LibraryStrings.Index_Backfilling, toAppend.Count),
                    Percent: 0,
                    ActivityMessage: LibraryStrings.Index_ActivityBackfill,
                    Milestone: LibraryLoadMilestone.BackfillingIndex));
            }
        }

        // Set before the backfill runs, so the count reflects files attempted even if the upsert
        // is cancelled partway.
        LastBackfilledCount = toAppend.Count;
        UpsertFilesCore(root, toAppend, progress, ct);
        LastSyncedUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Writes the current fingerprint and counts into meta without touching document rows.
    /// </summary>
    private void RefreshMetaFingerprintCore(string root, List<LibraryIndexDocument> files, string fingerprint)
    {
        lock (_gate)
        {
            if (_connection is null)
            {
                return;
            }

            DocumentCount = files.Count;
            IndexedCount = CountIndexedDocs(_connection);
            LastSyncedUtc = DateTimeOffset.UtcNow;

            using var tx = _connection.BeginTransaction();
            WriteMeta(_connection, tx, root, fingerprint, files.Count, IndexedCount);
            tx.Commit();
        }
    }

    /// <summary>
    /// Returns the number of indexed paths missing from the current file list and deletes their
    /// full-text and semantic rows in one transaction. For example, with indexed {a.md, b.md} and
    /// live {a.md}, b.md is removed and 1 is returned. It returns 0 with no connection or nothing
    /// to delete.
    /// </summary>
    private int PruneStaleIndexedFilesCore(
        IReadOnlyList<LibraryIndexDocument> currentFiles,
        IProgress<LibraryLoadProgress>? progress)
    {
        lock (_gate)
        {
            if (_connection is null)
            {
                return 0;
            }

            var live = new HashSet<string>(
                currentFiles.Select(f => NormalizeRelativePath(f.RelativePath)),
                StringComparer.OrdinalIgnoreCase);
            var indexed = GetIndexedRelativePaths(_connection);
            var stale = indexed.Where(p => !live.Contains(p)).ToList();
            if (stale.Count == 0)
            {
                return 0;
            }

            if (progress is not null)
            {
                progress.Report(new LibraryLoadProgress(
                    LibraryLoadPhase.Indexing,
                    LibraryStrings.Format(LibraryStrings.Index_Pruning, stale.Count),
                    Percent: 0,
                    ActivityMessage: LibraryStrings.Index_ActivityPrune));
            }

            using var tx = _connection.BeginTransaction();
            foreach (var path in stale)
            {
                DeleteDocsFtsRow(_connection, tx, path);
                LibrarySemanticIndex.DeletePath(_connection, tx, path);
            }

            tx.Commit();
            IndexedCount = CountIndexedDocs(_connection);
            return stale.Count;
        }
    }

    /// <summary>Ensure SQLite is open for incremental writes (prefer reopening cached DB).</summary>
    private void EnsureOpenForWrite(string root, string dbPath)
    {
        // Does nothing when a connection is already open, whatever root that connection belongs
        // to.
        lock (_gate)
        {
            if (_connection is not null)
            {
                return;
            }

            // Captured before Open, because Open with ReadWriteCreate creates the file and would
            // hide whether it existed.
            var dbExists = File.Exists(dbPath);
            var conn = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Mode = SqliteOpenMode.ReadWriteCreate,
            }.ToString());
            conn.Open();

            // A new database gets the tables and a meta row with fingerprint "pending" and zero
            // counts. A later reuse with mismatch allowed therefore opens it in catch-up mode,
            // while a strict probe rejects it.
            if (!dbExists)
            {
                using var pragma = conn.CreateCommand();
                pragma.CommandText = """
                    PRAGMA journal_mode=WAL;
                    CREATE VIRTUAL TABLE IF NOT EXISTS docs_fts USING fts5(
                      relative_path UNINDEXED,
                      absolute_path UNINDEXED,
                      title,
                      extension UNINDEXED,
                      content,
                      tokenize = 'porter unicode61'
                    );
                    CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value TEXT);
                    """;
                pragma.ExecuteNonQuery();
                LibrarySemanticIndex.TryEnsureSchema(conn);
                using var tx = conn.BeginTransaction();
                WriteMeta(conn, tx, root, "pending", 0, 0);
                tx.Commit();
            }
            else
            {
                // An existing file is assumed to already contain docs_fts and meta; only the
                // semantic schema is ensured.
                LibrarySemanticIndex.TryEnsureSchema(conn);
            }

            using (var q = conn.CreateCommand())
            {
                q.CommandText = "SELECT sqlite_version();";
                SqliteVersion = Convert.ToString(q.ExecuteScalar());
            }

            _connection = conn;
        }
    }

    /// <summary>
    /// Matches rows whose stored path, with backslashes (char 92) turned into slashes, equals the
    /// normalized path, so rows stored with either separator are found. Row ids are collected and
    /// the reader closed before any DELETE runs.
    /// </summary>
    private static void DeleteDocsFtsRow(SqliteConnection conn, SqliteTransaction tx, string relativePath)
    {
        var normalized = NormalizeRelativePath(relativePath);
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            SELECT rowid FROM docs_fts
            WHERE replace(relative_path, char(92), '/') = $rel;
            """;
        cmd.Parameters.AddWithValue("$rel", normalized);
        var ids = new List<long>();
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                ids.Add(reader.GetInt64(0));
            }
        }

        foreach (var id in ids)
        {
            using var del = conn.CreateCommand();
            del.Transaction = tx;
            del.CommandText = "DELETE FROM docs_fts WHERE rowid = $id;";
            del.Parameters.AddWithValue("$id", id);
            del.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Counts rows with non-empty content, which includes rows holding only the title fallback. The
    /// scalar normally comes back as long; the Convert path covers other numeric types.
    /// </summary>
    private static int CountIndexedDocs(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM docs_fts WHERE content IS NOT NULL AND length(content) > 0;";
        var scalar = cmd.ExecuteScalar();
        return scalar is long l ? (int)l : Convert.ToInt32(scalar ?? 0);
    }

    /// <summary>
    /// INSERT OR REPLACE on the primary key overwrites each of the five keys. All writes run in the
    /// caller's transaction, so they commit or roll back with it.
    /// </summary>
    private static void WriteMeta(SqliteConnection conn, SqliteTransaction tx, string root, string fingerprint, int fileCount, int indexedCount)
    {
        using var meta = conn.CreateCommand();
        meta.Transaction = tx;
        meta.CommandText = "INSERT OR REPLACE INTO meta (key, value) VALUES ($k, $v);";
        var pKey = meta.Parameters.Add("$k", SqliteType.Text);
        var pVal = meta.Parameters.Add("$v", SqliteType.Text);
        // The local function rebinds the two shared parameters and executes the same command for
        // each key.
        void SetMeta(string key, string value)
        {
            pKey.Value = key;
            pVal.Value = value;
            meta.ExecuteNonQuery();
        }
        SetMeta("library_root", root);
        SetMeta("fingerprint", fingerprint);
        SetMeta("content_schema", ContentSchemaVersion);
        SetMeta("file_count", fileCount.ToString());
        SetMeta("indexed_count", indexedCount.ToString());
    }

    /// <summary>
    /// Wraps plain text in a query with default match mode, no title restriction and no filters.
    /// </summary>
    public IReadOnlyList<LibrarySearchHit> Search(string query, int limit = 50)
        => Search(new LibrarySearchQuery { Text = query }, limit);

    public IReadOnlyList<LibrarySearchHit> Search(LibrarySearchQuery query, int limit = 50)
    {
        lock (_gate)
        {
            if (_connection is null)
            {
                return Array.Empty<LibrarySearchHit>();
            }

            var rawText = query.Text?.Trim() ?? "";
            // Blank text yields no MATCH clause, and results then depend only on the extension and
            // folder filters.
            var ftsQuery = string.IsNullOrWhiteSpace(rawText) ? "" : ToFtsQuery(rawText, query.MatchMode);
            if (!string.IsNullOrWhiteSpace(ftsQuery) && query.TitleOnly)
            {
                // The FTS5 column filter restricts matching to the title column. For example, the
                // text "budget" becomes {title} : ("budget"*).
                ftsQuery = "{title} : (" + ftsQuery + ")";
            }

            var extension = NormalizeSearchExtension(query.Extension);
            var pathPrefix = NormalizeSearchPathPrefix(query.RelativePathPrefix);
            // With no text and no filters the method returns nothing instead of listing the whole
            // table.
            if (string.IsNullOrWhiteSpace(ftsQuery) && extension is null && pathPrefix is null)
            {
                return Array.Empty<LibrarySearchHit>();
            }

            using var cmd = _connection.CreateCommand();
            var filters = new List<string>();
            if (!string.IsNullOrWhiteSpace(ftsQuery))
            {
                // The MATCH expression is bound as a parameter; only fixed SQL fragments are
                // spliced into the command text below.
                filters.Add("docs_fts MATCH $q");
                cmd.Parameters.AddWithValue("$q", ftsQuery);
            }

            if (extension is not null)
            {
                filters.Add("lower(extension) = lower($ext)");
                cmd.Parameters.AddWithValue("$ext", extension);
            }

            if (pathPrefix is not null)
            {
                // Matches either a file whose path equals the prefix or anything under that
                // folder. The LIKE pattern escapes wildcards, so the prefix "a_b" becomes a\_b/%
                // and "_" matches only itself.
                filters.Add("(relative_path = $path OR relative_path LIKE $pathLike ESCAPE '\\')");
                cmd.Parameters.AddWithValue("$path", pathPrefix);
                cmd.Parameters.AddWithValue("$pathLike", EscapeLikePrefix(pathPrefix) + "/%");
            }

            // With text, rows sort by bm25(), where better matches have lower values, so ascending
            // order lists them first. Without text, they sort by title.
            var orderBy = string.IsNullOrWhiteSpace(ftsQuery) ? "title COLLATE NOCASE" : "bm25(docs_fts)";
            var snippetExpr = string.IsNullOrWhiteSpace(ftsQuery)
                ? "''"
                : "snippet(docs_fts, 4, '', '', '…', 28)";
            cmd.CommandText = $"""
                SELECT relative_path, absolute_path, title, extension,
                       {snippetExpr} AS snip
                FROM docs_fts
                WHERE {string.Join(" AND ", filters)}
                ORDER BY {orderBy}
                LIMIT $limit;
                """;
            cmd.Parameters.AddWithValue("$limit", limit);

            var hits = new List<LibrarySearchHit>();
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    hits.Add(new LibrarySearchHit(
                        reader.GetString(0),
                        reader.GetString(1),
                        reader.GetString(2),
                        reader.GetString(3),
                        reader.IsDBNull(4) ? "" : reader.GetString(4)));
                }
            }

            // Semantic results are added only for free-text, non-title-only searches, and only to
            // fill the slots left under the limit.
            if (!string.IsNullOrWhiteSpace(rawText) && !query.TitleOnly)
            {
                AppendSemanticHits(_connection, rawText, extension, pathPrefix, hits, limit);
            }

            return hits;
        }
    }

    /// <summary>Optional embedder for semantic side index (tests may override).</summary>
    internal static ILibraryEmbedder? SemanticEmbedderOverride { get; set; }

    /// <summary>One embedder instance shared process-wide, resolved lazily on first use.</summary>
    private static ILibraryEmbedder? _sharedEmbedder;
    /// <summary>
    /// Kept separate from the embedder value, so a null result from TryCreate is remembered and
    /// creation is not retried on later calls.
    /// </summary>
    private static bool _sharedEmbedderResolved;

    private static ILibraryEmbedder? ResolveEmbedder()
    {
        // The override is checked on every call and bypasses the cached shared instance entirely.
        if (SemanticEmbedderOverride is not null)
        {
            return SemanticEmbedderOverride;
        }

        if (_sharedEmbedderResolved)
        {
            return _sharedEmbedder;
        }

        _sharedEmbedder = OnnxEmbeddingGemmaEmbedder.TryCreate();
        _sharedEmbedderResolved = true;
        return _sharedEmbedder;
    }

    /// <summary>
    /// Writes or clears the semantic chunks for one file inside the caller's transaction. Any
    /// exception is swallowed, so a semantic failure does not stop the full-text write.
    /// </summary>
    private static void WriteSemanticChunks(
        SqliteConnection conn,
        SqliteTransaction tx,
        LibraryIndexDocument file,
        string content)
    {
        try
        {
            if (!LibrarySemanticIndex.TryEnsureSchema(conn, tx))
            {
                return;
            }

            var embedder = ResolveEmbedder();
            if (embedder is null)
            {
                // Without an embedder, the path's existing chunks are removed so no vectors from
                // earlier content remain.
                LibrarySemanticIndex.DeletePath(conn, tx, file.RelativePath);
                return;
            }

            LibrarySemanticIndex.ReplaceChunks(conn, tx, embedder, file, content);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Appends up to limit minus the current hit count. For example, with limit 50 and 42 full-text
    /// hits, at most 8 semantic hits are added. Paths already in the results are passed as
    /// exclusions, and any failure leaves the full-text hits unchanged.
    /// </summary>
    private static void AppendSemanticHits(
        SqliteConnection conn,
        string queryText,
        string? extension,
        string? pathPrefix,
        List<LibrarySearchHit> hits,
        int limit)
    {
        var embedder = ResolveEmbedder();
        if (embedder is null || hits.Count >= limit)
        {
            return;
        }

        try
        {
            LibrarySemanticIndex.EnsureSchema(conn);
            var existing = new HashSet<string>(
                hits.Select(h => NormalizeRelativePath(h.RelativePath)),
                StringComparer.OrdinalIgnoreCase);
            var semantic = LibrarySemanticIndex.Search(
                conn,
                embedder,
                queryText,
                extension,
                pathPrefix,
                existing,
                limit - hits.Count);
            hits.AddRange(semantic);
        }
        catch
        {
        }
    }

    /// <summary>Distinct indexed file extensions (e.g. <c>.md</c>, <c>.png</c>) for filter UI.</summary>
    public IReadOnlyList<string> GetIndexedExtensions()
    {
        // Values are lowercased and given a leading dot, then de-duplicated again, because ".MD"
        // and "md" both become ".md" only after this step.
        lock (_gate)
        {
            if (_connection is null)
            {
                return Array.Empty<string>();
            }

            using var cmd = _connection.CreateCommand();
            cmd.CommandText = """
                SELECT DISTINCT extension FROM docs_fts
                WHERE extension IS NOT NULL AND trim(extension) != ''
                ORDER BY extension COLLATE NOCASE;
                """;
            var items = new List<string>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var ext = reader.GetString(0).Trim();
                if (ext.Length > 0)
                {
                    items.Add(ext.StartsWith('.') ? ext.ToLowerInvariant() : "." + ext.ToLowerInvariant());
                }
            }

            return items
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(e => e, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// <summary>Relative folder prefixes (including parent folders) for indexed files.</summary>
    public IReadOnlyList<string> GetIndexedFolderPrefixes()
    {
        // Every ancestor folder of each file is added. For example, "a/b/c.md" adds "a/b" and then
        // "a"; a file at the root adds nothing. The sorted set ignores letter-case duplicates.
        lock (_gate)
        {
            if (_connection is null)
            {
                return Array.Empty<string>();
            }

            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT relative_path FROM docs_fts;";
            var folders = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var rel = NormalizeRelativePath(reader.GetString(0));
                var slash = rel.LastIndexOf('/');
                while (slash > 0)
                {
                    folders.Add(rel[..slash]);
                    rel = rel[..slash];
                    slash = rel.LastIndexOf('/');
                }
            }

            return folders.ToList();
        }
    }

    /// <summary>
    /// Exact lookup by relative path after backslashes become slashes. Missing or empty content
    /// returns null. Longer text is cut to maxChars with a newline and ellipsis appended: 30000
    /// characters with the default limit return the first 24000 plus "\n…".
    /// </summary>
    public string? TryGetIndexedContent(string relativePath, int maxChars = 24000)
    {
        lock (_gate)
        {
            if (_connection is null || string.IsNullOrWhiteSpace(relativePath))
            {
                return null;
            }

            using var cmd = _connection.CreateCommand();
            cmd.CommandText = """
                SELECT content FROM docs_fts
                WHERE relative_path = $rel
                LIMIT 1;
                """;
            cmd.Parameters.AddWithValue("$rel", relativePath.Replace('\\', '/'));
            var text = cmd.ExecuteScalar() as string;
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            return text.Length <= maxChars ? text : text[..maxChars] + "\n…";
        }
    }

    /// <summary>
    /// Returns a fully built list, not a lazy sequence; no progress is reported and the scan cannot
    /// be cancelled.
    /// </summary>
    public static IEnumerable<LibraryIndexDocument> EnumerateLibraryFiles(string libraryRoot)
        => CollectLibraryFiles(libraryRoot, null, CancellationToken.None);

    /// <summary>Scans disk once; used before <see cref="RebuildAsync"/> when the caller needs the list for fingerprint.</summary>
    public static List<LibraryIndexDocument> CollectLibraryFiles(
        string libraryRoot,
        IProgress<LibraryLoadProgress>? progress,
        CancellationToken ct)
    {
        // Unlike NormalizeLibraryRoot, trailing separators are not trimmed here; a missing
        // directory gives an empty list.
        var root = Path.GetFullPath(libraryRoot);
        var results = new List<LibraryIndexDocument>();
        if (!Directory.Exists(root))
        {
            return results;
        }

        // Folders are walked depth-first with an explicit stack, so result order follows pop order
        // rather than alphabetical order.
        var pending = new Stack<string>();
        pending.Push(root);
        var foldersScanned = 0;
        var filesSeen = 0;
        var filesIndexed = 0;
        string RelativeForProgress(string dir)
        {
            try
            {
                var rel = Path.GetRelativePath(root, dir).Replace('\\', '/');
                return rel is "." or "" ? LibraryStrings.Common_RootFolder : rel;
            }
            catch
            {
                return dir;
            }
        }

        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = pending.Pop();
            foldersScanned++;
            var folderLabel = RelativeForProgress(dir);

            if (progress is not null)
            {
                progress.Report(new LibraryLoadProgress(
                    LibraryLoadPhase.ScanningFolders,
                    LibraryStrings.Format(LibraryStrings.Index_ScanProgress, foldersScanned, filesIndexed),
                    ActivityMessage: LibraryStrings.Format(LibraryStrings.Index_ActivityFolder, folderLabel)));
            }

            try
            {
                foreach (var sub in Directory.EnumerateDirectories(dir))
                {
                    ct.ThrowIfCancellationRequested();
                    var name = Path.GetFileName(sub);
                    // Skips folders with an empty name, a leading dot, the name node_modules, or a
                    // name ending in "_media", along with everything beneath them.
                    if (string.IsNullOrEmpty(name) || name.StartsWith('.')
                        || name.Equals("node_modules", StringComparison.OrdinalIgnoreCase)
                        || name.EndsWith("_media", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    pending.Push(sub);
                }
            }
            catch
            {
            }

            try
            {
                foreach (var file in Directory.EnumerateFiles(dir))
                {
                    ct.ThrowIfCancellationRequested();
                    filesSeen++;
                    string relative;
                    try
                    {
                        relative = Path.GetRelativePath(root, file).Replace('\\', '/');
                    }
                    catch
                    {
                        continue;
                    }

                    // Skips dot files anywhere in the tree, such as ".env" at the root or
                    // "docs/.notes.md", because their relative path starts with "." or contains
                    // "/.".
                    if (relative.StartsWith('.') || relative.Contains("/.", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var extension = Path.GetExtension(file);
                    if (!ShouldIncludeInLibrary(file, extension))
                    {
                        // While skipping files, progress is reported only on every 200th file
                        // seen, so large folders of unsupported files still show activity.
                        if (filesSeen % 200 == 0 && progress is not null)
                        {
                            progress.Report(new LibraryLoadProgress(
                                LibraryLoadPhase.ScanningFolders,
                                LibraryStrings.Format(LibraryStrings.Index_ScanProgressSeen, foldersScanned, filesSeen, filesIndexed),
                                ActivityMessage: LibraryStrings.Format(LibraryStrings.Index_ActivitySkipping, relative)));
                        }
                        continue;
                    }

                    DateTimeOffset lastWriteUtc;
                    long length;
                    try
                    {
                        var info = new FileInfo(file);
                        lastWriteUtc = info.LastWriteTimeUtc;
                        length = info.Length;
                    }
                    catch
                    {
                        // Files whose size or timestamp cannot be read are left out rather than
                        // stored with made-up values.
                        continue;
                    }

                    results.Add(new LibraryIndexDocument(
                        relative,
                        file,
                        Path.GetFileNameWithoutExtension(file),
                        extension,
                        lastWriteUtc,
                        length));
                    filesIndexed++;

                    // Progress is reported on the first included file and then on every 15th.
                    if (filesIndexed == 1 || filesIndexed % 15 == 0)
                    {
                        if (progress is not null)
                        {
                            progress.Report(new LibraryLoadProgress(
                                LibraryLoadPhase.ScanningFolders,
                                LibraryStrings.Format(LibraryStrings.Index_ScanProgress, foldersScanned, filesIndexed),
                                ActivityMessage: relative));
                        }
                    }
                }
            }
            catch
            {
            }
        }

        if (progress is not null)
        {
            progress.Report(new LibraryLoadProgress(
                LibraryLoadPhase.ScanningFolders,
                LibraryStrings.Format(LibraryStrings.Index_ScanDone, foldersScanned, filesIndexed, filesSeen),
                Percent: 100,
                ActivityMessage: LibraryStrings.Format(LibraryStrings.Index_ActivityFound, filesIndexed)));
        }

        return results;
    }

    /// <summary>
    /// A file is included when the local extractor can browse or index its extension; otherwise
    /// inclusion depends on the host text provider accepting the path.
    /// </summary>
    internal static bool ShouldIncludeInLibrary(string absolutePath, string extension)
    {
        if (LibraryTextExtractor.CanBrowse(extension) || LibraryTextExtractor.CanIndex(extension))
        {
            return true;
        }

        return HostProviderCanRead(absolutePath);
    }

    /// <summary>
    /// The local extractor is tried first, and empty output falls through to the host provider,
    /// whose text is capped at 262144 characters. Null means only the title will be indexed.
    /// </summary>
    internal static string? TryExtractIndexText(string absolutePath, string extension)
    {
        if (LibraryTextExtractor.CanIndex(extension))
        {
            var local = LibraryTextExtractor.TryExtract(absolutePath, out _);
            if (!string.IsNullOrWhiteSpace(local))
            {
                return local;
            }
        }

        if (!HostProviderCanRead(absolutePath))
        {
            return null;
        }

        // Options are read here only after HostProviderCanRead has confirmed the bootstrap is
        // configured.
        var provider = PreviewBootstrap.Options.DocumentTextProvider;
        if (provider is null
            || !provider.TryGetPreviewText(absolutePath, maxCharacters: 262144, out var text, out _)
            || string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        return text;
    }

    private static bool HostProviderCanRead(string absolutePath)
    {
        // Without a configured bootstrap there is no host provider, so only locally supported
        // extensions count.
        if (!PreviewBootstrap.IsConfigured)
        {
            return false;
        }

        var provider = PreviewBootstrap.Options.DocumentTextProvider;
        return provider is not null && provider.CanHandle(absolutePath);
    }

    /// <summary>
    /// Case-insensitive. Besides common English function words, it holds request-phrasing words
    /// such as "find", "show" and "document", so question-style queries reduce to their content
    /// terms.
    /// </summary>
    private static readonly HashSet<string> FtsStopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "and", "or", "but", "if", "then", "else", "when", "where", "why", "how",
        "who", "whom", "which", "what", "that", "this", "these", "those", "there", "here",
        "is", "are", "was", "were", "be", "been", "being", "am", "do", "does", "did", "doing",
        "have", "has", "had", "having", "can", "could", "would", "should", "will", "shall", "may", "might", "must",
        "about", "into", "from", "with", "without", "within", "for", "to", "of", "in", "on", "at", "by", "as",
        "than", "too", "very", "just", "also", "not", "no", "yes",
        "all", "any", "some", "more", "most", "other", "own", "same", "so", "such", "only", "over", "after", "before", "between", "out", "up", "down",
        "me", "my", "mine", "you", "your", "yours", "we", "our", "they", "them", "their", "it", "its", "he", "she", "his", "her",
        "please", "tell", "show", "find", "search", "ask", "question", "answer", "say", "says", "said", "mention", "mentions", "mentioned",
        "document", "documents", "file", "files", "content", "excerpt", "excerpts", "library", "something", "anything", "everything", "nothing",
        "regarding", "related", "concerning"
    };

    /// <summary>True for a word that carries no search weight (see FtsStopWords).</summary>
    internal static bool IsFtsStopWord(string term) => FtsStopWords.Contains(term);

    /// <summary>
    /// Builds an FTS5 MATCH expression: quoted phrases stay exact, and the other terms become
    /// prefix matches. For example, find "annual report" about budgets 2024 in q3 yields phrase
    /// "annual report" and tokens find, about, budgets, 2024, in, q3. Only budgets and 2024 are
    /// non-stop words of length at least 3. In And mode the result is "annual report" AND
    /// "budgets"* AND "2024"*.
    /// </summary>
    internal static string ToFtsQuery(string query, LibraryFtsMatchMode mode = LibraryFtsMatchMode.And)
    {
        ExtractQuotedPhrases(query, out var quotedPhrases, out var remainder);

        var tokens = new List<string>();
        foreach (var raw in remainder.Split(
            new[] { ' ', '\t', '\r', '\n', ',', ';', ':', '/', '\\', '?', '!', '.', '(', ')', '"', '\'' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var token = SanitizeFtsToken(raw);
            // Tokens shorter than two characters are dropped before any other filtering.
            if (token.Length >= 2)
            {
                tokens.Add(token);
            }
        }

        var distinctive = tokens.Where(t => !FtsStopWords.Contains(t) && t.Length >= 3).ToList();
        if (distinctive.Count == 0)
        {
            // Fallbacks keep a query from going empty: first the length requirement is dropped,
            // then stop words are allowed. For example, "is it on" still searches all three words.
            distinctive = tokens.Where(t => !FtsStopWords.Contains(t)).ToList();
        }

        if (distinctive.Count == 0)
        {
            distinctive = tokens;
        }

        if (distinctive.Count > 8)
        {
            // More than eight terms are cut to the eight longest; the sort is stable, so equal
            // lengths keep their original order.
            distinctive = distinctive.OrderByDescending(t => t.Length).Take(8).ToList();
        }

        var clauses = new List<string>();
        foreach (var phrase in quotedPhrases)
        {
            var safePhrase = SanitizeFtsToken(phrase);
            if (safePhrase.Length == 0) continue;
            clauses.Add("\"" + safePhrase + "\"");
        }

        foreach (var token in distinctive)
        {
            // Each term is quoted so leftover punctuation is treated as text, and the trailing *
            // makes it a prefix match.
            clauses.Add("\"" + token + "\"*");
        }

        if (clauses.Count == 0)
        {
            // Returns an empty string when nothing usable remains; Search then treats the request
            // as having no text.
            return "";
        }

        var join = mode switch
        {
            LibraryFtsMatchMode.And => " AND ",
            LibraryFtsMatchMode.Or => " OR ",
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null),
        };
        return string.Join(join, clauses);
    }

    /// <summary>
    /// Pulls out "..." spans as phrases and leaves a space in their place so the words around them
    /// do not merge. For example, a"b c"d gives the phrase "b c" and the remainder "a d". An
    /// unmatched quote stays in the remainder as an ordinary character, and empty quotes add no
    /// phrase.
    /// </summary>
    private static void ExtractQuotedPhrases(string query, out List<string> phrases, out string remainder)
    {
        phrases = new List<string>();
        if (string.IsNullOrEmpty(query) || query.IndexOf('"') < 0)
        {
            remainder = query ?? "";
            return;
        }

        var sb = new System.Text.StringBuilder(query.Length);
        var i = 0;
        while (i < query.Length)
        {
            if (query[i] != '"')
            {
                sb.Append(query[i]);
                i++;
                continue;
            }

            var end = query.IndexOf('"', i + 1);
            if (end < 0)
            {
                sb.Append(query[i]);
                i++;
                continue;
            }

            var phrase = query.Substring(i + 1, end - i - 1).Trim();
            if (phrase.Length > 0)
            {
                phrases.Add(phrase);
            }

            sb.Append(' ');
            i = end + 1;
        }

        remainder = sb.ToString();
    }

    /// <summary>
    /// Removes the characters that carry meaning in FTS5 query syntax (quotes, asterisks, braces,
    /// colons) and trims the result; an empty input returns an empty string.
    /// </summary>
    private static string SanitizeFtsToken(string token)
    {
        if (string.IsNullOrEmpty(token)) return "";
        return token
            .Replace("\"", "", StringComparison.Ordinal)
            .Replace("*", "", StringComparison.Ordinal)
            .Replace("{", "", StringComparison.Ordinal)
            .Replace("}", "", StringComparison.Ordinal)
            .Replace(":", "", StringComparison.Ordinal)
            .Trim();
    }

    /// <summary>
    /// Produces a lowercase extension with a leading dot: "MD" becomes ".md". The values "*", "any"
    /// and "any type" mean no filter, and a lone "." also yields null because nothing follows the
    /// dot.
    /// </summary>
    internal static string? NormalizeSearchExtension(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
        {
            return null;
        }

        var value = extension.Trim().ToLowerInvariant();
        if (value is "*" or "any" or "any type")
        {
            return null;
        }

        if (!value.StartsWith('.'))
        {
            value = "." + value;
        }

        return value.Length > 1 ? value : null;
    }

    /// <summary>
    /// Normalizes slashes and trims surrounding ones: "\docs\2024\" becomes "docs/2024". An empty
    /// result or "any folder" means no filter.
    /// </summary>
    internal static string? NormalizeSearchPathPrefix(string? pathPrefix)
    {
        if (string.IsNullOrWhiteSpace(pathPrefix))
        {
            return null;
        }

        var value = NormalizeRelativePath(pathPrefix).Trim().Trim('/');
        if (value.Length == 0 || value.Equals("any folder", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Backslash is escaped first, so the backslashes added for % and _ are not doubled. For
    /// example, "50%_off" becomes 50\%\_off.
    /// </summary>
    private static string EscapeLikePrefix(string value)
        => value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);

    /// <summary>Holds _gate until disposed, on the thread that created it.</summary>
    private sealed class GateHold : IDisposable
    {
        /// <summary>
        /// The lock object entered in the constructor and exited in Dispose.
        /// </summary>
        private readonly object _target;

        public GateHold(object target)
        {
            _target = target;
            // RebuildCore runs synchronously inside a single Task.Run delegate, so Enter and the
            // matching Exit happen on the same thread.
            Monitor.Enter(_target);
        }

        public void Dispose() => Monitor.Exit(_target);
    }

    /// <summary>
    /// Closes the shared connection under the lock. Errors while disposing are ignored, and
    /// _connection is always left null afterwards.
    /// </summary>
    private void DisposeConnection()
    {
        lock (_gate)
        {
            try
            {
                _connection?.Dispose();
            }
            catch
            {
            }

            _connection = null;
        }
    }

    /// <summary>
    /// Only the connection is released; the process-wide embedder and the files on disk are left as
    /// they are.
    /// </summary>
    public void Dispose()
    {
        DisposeConnection();
    }
}
