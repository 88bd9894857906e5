/*
 * Rebuilds the SQLite file from nothing and fills it inside one transaction. For each table it
 * runs a CREATE TABLE with de-duplicated TEXT columns, then one reused parameterized INSERT per
 * row. UniqueColumns cleans the column names, and Quote escapes every table and column identifier.
 */
using Microsoft.Data.Sqlite;

namespace JalmeTra.Core.DataPerfect;

/// <summary>Writes tables into a new SQLite database: one table per panel/sheet, every column TEXT.</summary>
public static class DataPerfectSqliteWriter
{
    public static void Write(string sqlitePath, IReadOnlyList<DataPerfectTableData> tables)
    {
        // Starting from an empty database keeps CREATE TABLE from meeting tables left by an
        // earlier run.
        if (File.Exists(sqlitePath))
            File.Delete(sqlitePath);

        // With pooling off, disposing the connection closes the file instead of keeping it open in
        // a pool.
        var builder = new SqliteConnectionStringBuilder { DataSource = sqlitePath, Pooling = false };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        // Nothing is committed until every table and row is in; if a statement throws, Commit is
        // not reached and disposing the transaction rolls it back.
        using var transaction = connection.BeginTransaction();
        foreach (var table in tables)
        {
            var columns = UniqueColumns(table.Columns);
            using (var create = connection.CreateCommand())
            {
                create.Transaction = transaction;
                create.CommandText = $"CREATE TABLE {Quote(table.Name)} ({string.Join(", ", columns.Select(c => Quote(c) + " TEXT"))})";
                create.ExecuteNonQuery();
            }

            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = $"INSERT INTO {Quote(table.Name)} VALUES ({string.Join(", ", columns.Select((_, i) => "$p" + i))})";
            var parameters = columns.Select((_, i) => insert.Parameters.Add("$p" + i, SqliteType.Text)).ToArray();
            foreach (var row in table.Rows)
            {
                for (var i = 0; i < parameters.Length; i++)
                    parameters[i].Value = i < row.Length && row[i] is not null ? row[i] : DBNull.Value;
                insert.ExecuteNonQuery();
            }
        }

        transaction.Commit();
    }

    private static List<string> UniqueColumns(IReadOnlyList<string> columns)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>(columns.Count);
        for (var i = 0; i < columns.Count; i++)
        {
            var name = string.IsNullOrWhiteSpace(columns[i]) ? "Column" + (i + 1) : columns[i].Trim();
            var candidate = name;
            // Names compare case-insensitively, so the columns ["a", "", "A"] become "a",
            // "Column2", "A 2".
            for (var n = 2; !used.Add(candidate); n++)
                candidate = name + " " + n;
            result.Add(candidate);
        }

        // A table with no columns still gets one, because CREATE TABLE needs at least one column.
        return result.Count > 0 ? result : ["Column1"];
    }

    /// <summary>
    /// Doubling inner quotes lets any name work, e.g. a"b becomes "a""b".
    /// </summary>
    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
}
