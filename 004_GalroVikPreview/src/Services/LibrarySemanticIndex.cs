/*
 * Keeps document text as overlapping chunks with unit-length embedding vectors in a SQLite table,
 * and searches them by cosine similarity. ReplaceChunks clears a path's rows, splits the content
 * with Chunk, embeds each piece, trims and normalizes it with Fit, and stores it as a float blob.
 * Search embeds the query the same way and scans every stored row. It filters rows by the
 * exclusion set, the path prefix and a similarity floor, and keeps the best chunk per path. It
 * then resolves the title and absolute path from docs_fts. Both paths create the table on demand
 * when it is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace GalroVik.Preview.Services;

/// <summary>本地 ONNX 向量表（与 SQLite FTS5 同库·存 256 维）。</summary>
internal static class LibrarySemanticIndex
{
    /// <summary>
    /// Fit truncates longer vectors to this size but leaves shorter ones at their own length, so
    /// stored blobs need not all be 256 floats.
    /// </summary>
    public const int StoredDimensions = 256;
    public const int MaxChunksPerFile = 12;
    public const int ChunkChars = 1200;
    /// <summary>
    /// Windows start 1050 characters apart, so the 12 chunks cover at most 11×1050+1200 = 12,750
    /// characters and later text is not embedded.
    /// </summary>
    public const int ChunkOverlap = 150;

    /// <summary>
    /// The composite key means rows for a path must be deleted before its chunk indexes are written
    /// again.
    /// </summary>
    public static void EnsureSchema(SqliteConnection conn, SqliteTransaction? tx = null)
    {
        using var create = conn.CreateCommand();
        create.Transaction = tx;
        create.CommandText = """
            CREATE TABLE IF NOT EXISTS semantic_chunks (
              relative_path TEXT NOT NULL,
              chunk_index INTEGER NOT NULL,
              chunk_text TEXT NOT NULL,
              embedding BLOB NOT NULL,
              PRIMARY KEY (relative_path, chunk_index)
            );
            """;
        create.ExecuteNonQuery();
    }

    /// <summary>建表·成功返回 true（v6.3.2｜OVH-08）。</summary>
    public static bool TryEnsureSchema(SqliteConnection conn, SqliteTransaction? tx = null)
    {
        // Any failure is swallowed, so callers can skip their work instead of throwing.
        try
        {
            EnsureSchema(conn, tx);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void DeletePath(SqliteConnection conn, SqliteTransaction? tx, string relativePath)
    {
        // When the table is absent and cannot be created, nothing is deleted and no error
        // surfaces.
        if (!TableExists(conn, tx, "semantic_chunks") && !TryEnsureSchema(conn, tx))
            return;

        using var del = conn.CreateCommand();
        del.Transaction = tx;
        // Stored backslashes (char 92) are turned into forward slashes before comparing, so rows
        // written with either separator match a slash-separated argument.
        del.CommandText =
            """
            DELETE FROM semantic_chunks
            WHERE replace(relative_path, char(92), '/') = $rel;
            """;
        del.Parameters.AddWithValue("$rel", LibraryIndexService.NormalizeRelativePath(relativePath));
        del.ExecuteNonQuery();
    }

    public static void ReplaceChunks(
        SqliteConnection conn,
        SqliteTransaction? tx,
        ILibraryEmbedder embedder,
        LibraryIndexDocument file,
        string content)
    {
        // Deleting first avoids key collisions and drops stale chunks left by a longer earlier
        // version; empty or whitespace content leaves the path with no chunks at all.
        DeletePath(conn, tx, file.RelativePath);

        if (string.IsNullOrWhiteSpace(content))
            return;

        var chunks = Chunk(content);
        for (var i = 0; i < chunks.Count; i++)
        {
            var vec = Fit(embedder.EmbedDocument(file.Title, chunks[i]));
            using var ins = conn.CreateCommand();
            ins.Transaction = tx;
            ins.CommandText =
                """
                INSERT INTO semantic_chunks (relative_path, chunk_index, chunk_text, embedding)
                VALUES ($rel, $idx, $text, $vec);
                """;
            // The path is stored as given; Search normalizes it when reading.
            ins.Parameters.AddWithValue("$rel", file.RelativePath);
            ins.Parameters.AddWithValue("$idx", i);
            ins.Parameters.AddWithValue("$text", chunks[i]);
            ins.Parameters.Add("$vec", SqliteType.Blob).Value = ToBlob(vec);
            ins.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// 对全部块做余弦相似度筛选·排除 FTS 已命中路径·每路径取最佳块·
    /// 返回与关键词同形的 <see cref="LibrarySearchHit"/>。
    /// </summary>
    public static List<LibrarySearchHit> Search(
        SqliteConnection conn,
        ILibraryEmbedder embedder,
        string query,
        string? extension,
        string? pathPrefix,
        HashSet<string> excludePaths,
        int limit)
    {
        if (!TableExists(conn, null, "semantic_chunks") && !TryEnsureSchema(conn))
            return [];

        // Both query and chunk vectors pass through Fit, so Dot on them is the cosine, in the
        // range −1 to 1.
        var qvec = Fit(embedder.EmbedQuery(query));
        const double minCosine = 0.35;

        var scored = new List<(string Path, string Snippet, double Score)>();
        using (var read = conn.CreateCommand())
        {
            read.CommandText = "SELECT relative_path, chunk_text, embedding FROM semantic_chunks;";
            using var reader = read.ExecuteReader();
            while (reader.Read())
            {
                var rel = LibraryIndexService.NormalizeRelativePath(reader.GetString(0));
                if (excludePaths.Contains(rel))
                    continue;

                if (pathPrefix is not null)
                {
                    // The prefix matches itself or a child path, case-insensitively: "notes"
                    // matches "notes/a.md" but not "notesX/a.md".
                    if (!string.Equals(rel, pathPrefix, StringComparison.OrdinalIgnoreCase)
                        && !rel.StartsWith(pathPrefix + "/", StringComparison.OrdinalIgnoreCase))
                        continue;
                }

                var blob = (byte[])reader["embedding"];
                var emb = FromBlob(blob);
                // Dot covers only the shared length, so vectors of different sizes compare on
                // their common leading dimensions.
                var cos = Dot(qvec, emb);
                if (cos < minCosine)
                    continue;

                scored.Add((rel, reader.GetString(1), cos));
            }
        }

        var best = new Dictionary<string, (string Snippet, double Score)>(StringComparer.OrdinalIgnoreCase);
        // In descending score order, the first row seen for a path is its best chunk. Collection
        // stops once limit distinct paths are held, and a limit of zero or less still keeps one
        // path.
        foreach (var row in scored.OrderByDescending(r => r.Score))
        {
            if (!best.ContainsKey(row.Path))
                best[row.Path] = (row.Snippet, row.Score);
            if (best.Count >= limit)
                break;
        }

        var hits = new List<LibrarySearchHit>();
        // The extension filter and a missing docs_fts row are applied after the limit, so fewer
        // than limit hits can come back.
        foreach (var (rel, (snippetRaw, _)) in best)
        {
            if (!TryLookupDocument(conn, rel, extension, out var abs, out var title, out var ext))
                continue;

            // A snippet longer than 240 characters is cut to 240 and gets an ellipsis.
            var snippet = snippetRaw.Length <= 240 ? snippetRaw : snippetRaw[..240] + "…";
            hits.Add(new LibrarySearchHit(rel, abs, title, ext, snippet));
        }

        return hits;
    }

    internal static List<string> Chunk(string content)
    {
        // For a 2500-character text, windows start at 0, 1050 and 2100 with lengths 1200, 1200 and
        // 400. The third window reaches the end, so the loop breaks.
        var text = content.Replace("\r\n", "\n").Trim();
        var chunks = new List<string>();
        if (text.Length == 0)
            return chunks;

        // The guard keeps the loop advancing even if the overlap were set at or above the chunk
        // size.
        var step = Math.Max(1, ChunkChars - ChunkOverlap);
        for (var start = 0; start < text.Length && chunks.Count < MaxChunksPerFile; start += step)
        {
            var len = Math.Min(ChunkChars, text.Length - start);
            // Each window is trimmed, and one that is only whitespace is dropped without using a
            // chunk slot.
            var part = text.Substring(start, len).Trim();
            if (part.Length > 0)
                chunks.Add(part);
            if (start + len >= text.Length)
                break;
        }

        return chunks;
    }

    internal static float[] Fit(float[] source)
    {
        var n = Math.Min(StoredDimensions, source.Length);
        // Normalizing a new array leaves the embedder's array unmodified.
        var outVec = new float[n];
        Array.Copy(source, outVec, n);
        return Normalize(outVec);
    }

    internal static float[] Normalize(float[] v)
    {
        double sumSq = 0;
        foreach (var x in v)
            sumSq += x * x;
        var norm = Math.Sqrt(sumSq);
        // A near-zero vector stays as it is, so its dot product is about 0 and falls below the
        // similarity floor.
        if (norm < 1e-9)
            return v;
        for (var i = 0; i < v.Length; i++)
            v[i] = (float)(v[i] / norm);
        return v;
    }

    private static double Dot(float[] a, float[] b)
    {
        var n = Math.Min(a.Length, b.Length);
        double sum = 0;
        for (var i = 0; i < n; i++)
            sum += a[i] * b[i];
        return sum;
    }

    private static byte[] ToBlob(float[] v)
    {
        var bytes = new byte[v.Length * sizeof(float)];
        // The floats are copied as raw bytes in machine byte order, and FromBlob reverses the
        // copy; trailing bytes short of a whole float are ignored.
        Buffer.BlockCopy(v, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    private static float[] FromBlob(byte[] blob)
    {
        var n = blob.Length / sizeof(float);
        var v = new float[n];
        Buffer.BlockCopy(blob, 0, v, 0, n * sizeof(float));
        return v;
    }

    private static bool TableExists(SqliteConnection conn, SqliteTransaction? tx, string name)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            """
            SELECT 1 FROM sqlite_master
            WHERE type = 'table' AND name = $name
            LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("$name", name);
        // ExecuteScalar yields null when no row matched, which means the table does not exist.
        return cmd.ExecuteScalar() is not null;
    }

    private static bool TryLookupDocument(
        SqliteConnection conn,
        string relativePath,
        string? extension,
        out string absolutePath,
        out string title,
        out string ext)
    {
        absolutePath = "";
        title = "";
        ext = "";

        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            """
            SELECT absolute_path, title, extension FROM docs_fts
            WHERE replace(relative_path, char(92), '/') = $rel
            LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("$rel", relativePath);

        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
            return false;

        absolutePath = reader.GetString(0);
        title = reader.GetString(1);
        // A null extension column becomes "", which fails any non-null extension filter.
        ext = reader.IsDBNull(2) ? "" : reader.GetString(2);
        if (extension is not null && !string.Equals(ext, extension, StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }
}
