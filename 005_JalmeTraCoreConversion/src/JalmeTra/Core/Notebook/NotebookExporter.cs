using System.Text;
using JalmeTra.Core.DataPerfect;
using JalmeTra.Core.Localization;

namespace JalmeTra.Core.Notebook;

/// <summary>
/// Exports a WordPerfect Notebook (.nb) to CSV, XLSX and/or SQLite. A Notebook is a WordPerfect
/// 5.x merge data file: the WPC header gives the document area's offset, fields end with the
/// end-field merge code (^R, 0x12), records with the end-record code (^E, 0x05) and the hard page
/// after it; the first record holds the field names. Fixed-length functions (0xC0-0xC7) and
/// function groups (0xD0 and up) are skipped.
/// </summary>
public static class NotebookExporter
{
    private const byte EndField = 0x12;
    private const byte EndRecord = 0x05;

    /// <summary>Total lengths of the WordPerfect 5 fixed-length functions 0xC1 to 0xC7.</summary>
    private static readonly int[] FixedLengths = [9, 11, 3, 3, 5, 6, 7];

    public static NotebookExportResult Export(string nbPath, string outputDirectory, NotebookOutputFormat formats)
    {
        if (string.IsNullOrWhiteSpace(nbPath))
            throw new ArgumentException(CoreStrings.NotebookInputRequired, nameof(nbPath));
        if (!File.Exists(nbPath))
            throw new FileNotFoundException(CoreStrings.NotebookInputNotFound(nbPath), nbPath);

        var records = ReadRecords(File.ReadAllBytes(nbPath));
        if (records is null)
            throw new InvalidDataException(CoreStrings.NotANotebook);
        if (records.Count < 2)
            return new NotebookExportResult { Warnings = [CoreStrings.NotebookNoRecords] };

        var width = records.Max(r => r.Count);
        var columns = Enumerable.Range(0, width)
            .Select(i => i < records[0].Count && !string.IsNullOrWhiteSpace(records[0][i]) ? records[0][i].Trim() : "Field" + (i + 1))
            .ToArray();
        var rows = records.Skip(1).Select(r => Enumerable.Range(0, width).Select(i => i < r.Count ? r[i] : "").ToArray()).ToList();
        var baseName = Path.GetFileNameWithoutExtension(nbPath);
        var table = new DataPerfectTableData { Name = baseName, Columns = columns, Rows = rows };
        var outputs = TableExportWriter.WriteAll(outputDirectory, baseName, [table],
            formats.HasFlag(NotebookOutputFormat.Csv),
            formats.HasFlag(NotebookOutputFormat.Xlsx),
            formats.HasFlag(NotebookOutputFormat.Sqlite));
        return new NotebookExportResult { RecordCount = rows.Count, OutputFiles = outputs };
    }

    /// <summary>The mirror folder for a notebook: the mirror root plus the file's relative folder.</summary>
    public static string ResolveOutputDirectory(string mirrorRoot, string relativePath)
    {
        var relativeFolder = Path.GetDirectoryName(relativePath);
        return string.IsNullOrEmpty(relativeFolder) ? mirrorRoot : Path.Combine(mirrorRoot, relativeFolder);
    }

    /// <summary>Null when the bytes are not a WordPerfect merge data file.</summary>
    private static List<List<string>>? ReadRecords(byte[] data)
    {
        if (data.Length < 16 || data[0] != 0xFF || data[1] != 'W' || data[2] != 'P' || data[3] != 'C')
            return null;
        var start = BitConverter.ToInt32(data, 4);
        if (start < 16 || start > data.Length)
            return null;

        var records = new List<List<string>>();
        var fields = new List<string>();
        var field = new StringBuilder();
        var sawEndField = false;
        var pos = start;
        while (pos < data.Length)
        {
            var b = data[pos];
            if (b >= 0xD0)
            {
                if (pos + 4 > data.Length)
                    break;
                pos += 4 + BitConverter.ToUInt16(data, pos + 2);
                continue;
            }

            pos++;
            switch (b)
            {
                case EndField:
                    fields.Add(field.ToString().TrimEnd('\n'));
                    field.Clear();
                    sawEndField = true;
                    // The hard return after the code only ends the line.
                    if (pos < data.Length && data[pos] == 0x0A)
                        pos++;
                    break;
                case EndRecord:
                    records.Add(fields);
                    fields = new List<string>();
                    field.Clear();
                    while (pos < data.Length && data[pos] is 0x0A or 0x0C)
                        pos++;
                    break;
                case 0x0A:
                    field.Append('\n');
                    break;
                case 0x0D:
                    field.Append(' ');
                    break;
                case 0xC0 when pos + 2 < data.Length:
                    // Extended character: C0, character, character set, C0.
                    field.Append(data[pos + 1] == 0 && data[pos] is >= 0x20 and < 0x7F ? (char)data[pos] : '?');
                    pos += 3;
                    break;
                case >= 0xC1 and <= 0xC7:
                    // Other fixed-length functions: the code, its data, the code again.
                    pos += FixedLengths[b - 0xC1] - 1;
                    break;
                default:
                    if (b is >= 0x20 and < 0x7F)
                        field.Append((char)b);
                    else if (b == 0xA0)
                        field.Append(' ');
                    break;
            }
        }

        return sawEndField ? records : null;
    }
}
