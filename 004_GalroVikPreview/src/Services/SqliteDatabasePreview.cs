/*
 * Reads a SQLite file in read-only mode and renders its tables and views as switchable HTML grid
 * panels. SqliteDatabaseReader lists them and captures for each its column names, a full row count
 * and a capped set of rows as strings. BuildDocument then passes each snapshot to
 * CsvSpreadsheetPreview with the column names as the first row, plus a row and column summary.
 */
using System.Data;
using System.Net;
using Microsoft.Data.Sqlite;
using GalroVik.Preview.Localization;

namespace GalroVik.Preview.Services;

internal static class SqliteDatabasePreview
{
    private const int MaxTables = 40;
    private const int MaxRows = 500;
    private const int MaxColumns = 48;

    /// <summary>
    /// Only MaxRows - 1, that is 499, data rows are requested, because the header row takes one of
    /// the 500 rows the grid allows. A file with no tables or views gets the shell with an empty
    /// message.
    /// </summary>
    public static string BuildDocument(string path, string title, string relativePath, bool dark)
    {
        var tables = SqliteDatabaseReader.ReadTables(path, MaxTables, Math.Max(0, MaxRows - 1));
        if (tables.Count == 0)
        {
            return CsvSpreadsheetPreview.BuildShell(
                title,
                relativePath,
                dark,
                "<p class=\"empty\">" + WebUtility.HtmlEncode(LibraryStrings.Sqlite_NoTables) + "</p>",
                LibraryStrings.Csv_EmptyMeta,
                LibraryStrings.FileType_Sqlite);
        }

        var panels = new List<SheetPanel>(tables.Count);
        foreach (var table in tables)
        {
            // Column headers always count as a row so empty tables still render their schema.
            var rows = new List<IReadOnlyList<string>>
            {
                table.Columns.Count > 0 ? table.Columns : [""],
            };
            rows.AddRange(table.Rows);
            var grid = CsvSpreadsheetPreview.BuildGrid(rows, MaxRows, MaxColumns);
            var meta = LibraryStrings.Format(
                LibraryStrings.Csv_Meta,
                table.TotalRows,
                table.Columns.Count);
            // The truncation note is added when the grid shows fewer rows or columns than exist; a
            // 1,200-row table shows at most 499 rows and so gets it.
            if (table.TotalRows > grid.ShownDataRows || table.Columns.Count > grid.ShownColumns)
            {
                meta += " · " + LibraryStrings.Format(
                    LibraryStrings.Csv_MetaTruncated,
                    grid.ShownDataRows,
                    grid.ShownColumns);
            }

            panels.Add(new SheetPanel(table.Name, grid.Html, meta));
        }

        return CsvSpreadsheetPreview.BuildSwitchedDocument(
            "sqlite-tables",
            LibraryStrings.Sqlite_Tables,
            panels,
            LibraryStrings.Format(LibraryStrings.Sqlite_TableCount, tables.Count),
            title,
            relativePath,
            dark,
            LibraryStrings.FileType_Sqlite);
    }
}

/// <summary>
/// Each row array holds one string per column. TotalRows comes from COUNT(*), so it can exceed
/// Rows.Count.
/// </summary>
internal sealed class SqliteTableSnapshot
{
    public required string Name { get; init; }
    public required IReadOnlyList<string> Columns { get; init; }
    public required IReadOnlyList<string[]> Rows { get; init; }
    public int TotalRows { get; init; }
}

internal static class SqliteDatabaseReader
{
    public static IReadOnlyList<SqliteTableSnapshot> ReadTables(string path, int maxTables, int maxRowsPerTable)
    {
        // Read-only mode means the file is never written. With pooling off, the connection really
        // closes on dispose instead of staying in a pool.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();

        var names = new List<string>();
        using (var command = connection.CreateCommand())
        {
            // Only tables and views are listed, sorted by name, and names matching the sqlite_
            // pattern are left out.
            command.CommandText = """
SELECT name
FROM sqlite_master
WHERE type IN ('table', 'view')
  AND name NOT LIKE 'sqlite_%'
ORDER BY name
""";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var name = reader.GetString(0);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    names.Add(name);
                }
            }
        }

        var tables = new List<SqliteTableSnapshot>();
        foreach (var name in names.Take(Math.Max(0, maxTables)))
        {
            var quoted = Quote(name);
            var columns = new List<string>();
            using (var command = connection.CreateCommand())
            {
                // LIMIT 0 returns no rows but still exposes the result's column names, so empty
                // tables keep their schema.
                command.CommandText = "SELECT * FROM " + quoted + " LIMIT 0";
                using var reader = command.ExecuteReader();
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    columns.Add(reader.GetName(i));
                }
            }

            int total;
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM " + quoted;
                total = Convert.ToInt32(command.ExecuteScalar());
            }

            var rows = new List<string[]>();
            // Rows are read only when the table has columns and the limit is positive. SQL NULL
            // becomes an empty string, and other values use their ToString text.
            if (columns.Count > 0 && maxRowsPerTable > 0)
            {
                using var command = connection.CreateCommand();
                command.CommandText = $"SELECT * FROM {quoted} LIMIT {maxRowsPerTable}";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var row = new string[columns.Count];
                    for (var i = 0; i < columns.Count; i++)
                    {
                        row[i] = reader.IsDBNull(i) ? "" : reader.GetValue(i)?.ToString() ?? "";
                    }

                    rows.Add(row);
                }
            }

            tables.Add(new SqliteTableSnapshot
            {
                Name = name,
                Columns = columns,
                Rows = rows,
                TotalRows = total,
            });
        }

        return tables;
    }

    /// <summary>
    /// Wraps the name in double quotes and doubles any inside it, so each name forms a single
    /// SQLite identifier: a"b becomes "a""b".
    /// </summary>
    private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
