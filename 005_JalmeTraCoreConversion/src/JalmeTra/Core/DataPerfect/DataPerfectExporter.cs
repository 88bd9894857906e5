using System.Text;
using JalmeTra.Core.Localization;

namespace JalmeTra.Core.DataPerfect;

/// <summary>
/// Exports a DataPerfect database, opened through its .STR structure file, to CSV, XLSX and/or
/// SQLite: one table per panel, one row per record.
/// <para>
/// The layout read: the .STR file holds a 16-bit panel count, then for each panel its name (one
/// length byte, then the characters), a 16-bit field count, and for each field its name, a type
/// byte ('A' alphanumeric, 'N' packed number, 'T' text kept in the text file) and a 16-bit width.
/// Each panel's records sit beside the .STR in "NAME.01", "NAME.02", ... as fixed-length records
/// whose fields follow the .STR order: 'A' takes its width in bytes (blank or NUL padded), 'N'
/// eight bytes (a sign and digit-count byte, then the digits two to a byte), 'T' a three-byte block
/// number into "NAME.TXT" (0 when empty), whose 32-byte blocks hold a 16-bit length and then the
/// text, running on into the following blocks. Numbers are little-endian, text is DOS code page.
/// </para>
/// </summary>
public static class DataPerfectExporter
{
    private const int TextBlockSize = 32;
    private const int PackedNumberSize = 8;

    public static DataPerfectExportResult Export(string strPath, string outputDirectory, DataPerfectOutputFormat formats)
    {
        if (string.IsNullOrWhiteSpace(strPath))
            throw new ArgumentException(CoreStrings.DataPerfectInputRequired, nameof(strPath));
        if (!File.Exists(strPath))
            throw new FileNotFoundException(CoreStrings.DataPerfectInputNotFound(strPath), strPath);
        if (!Path.GetExtension(strPath).Equals(".str", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(CoreStrings.DataPerfectOpenStr);

        var panels = ReadStructure(File.ReadAllBytes(strPath));
        var warnings = new List<string>();
        var directory = Path.GetDirectoryName(Path.GetFullPath(strPath))!;
        var baseName = Path.GetFileNameWithoutExtension(strPath);
        var textFile = FindBeside(directory, baseName + ".txt");
        var text = textFile is null ? null : File.ReadAllBytes(textFile);

        var tables = new List<DataPerfectTableData>();
        for (var p = 0; p < panels.Count; p++)
        {
            var panel = panels[p];
            var dataFile = FindBeside(directory, $"{baseName}.{p + 1:D2}");
            var rows = new List<string[]>();
            if (dataFile is not null)
            {
                var data = File.ReadAllBytes(dataFile);
                var recordLength = panel.Fields.Sum(f => f.Size);
                var offset = 0;
                for (; offset + recordLength <= data.Length; offset += recordLength)
                {
                    if (data.AsSpan(offset, recordLength).IndexOfAnyExcept((byte)0) < 0)
                        continue; // an unused (all-zero) record slot
                    rows.Add(ReadRecord(data, offset, panel.Fields, text));
                }

                if (offset < data.Length && recordLength > 0 && !warnings.Contains(CoreStrings.DataPerfectEndedEarly))
                    warnings.Add(CoreStrings.DataPerfectEndedEarly);
            }

            tables.Add(new DataPerfectTableData
            {
                Name = panel.Name,
                Columns = panel.Fields.Select(f => f.Name).ToArray(),
                Rows = rows,
            });
        }

        var recordCount = tables.Sum(t => t.Rows.Count);
        if (recordCount == 0)
        {
            warnings.Add(CoreStrings.DatabaseNoRecords);
            return new DataPerfectExportResult { PanelCount = panels.Count, Warnings = warnings };
        }

        var outputs = TableExportWriter.WriteAll(outputDirectory, baseName, tables,
            formats.HasFlag(DataPerfectOutputFormat.Csv),
            formats.HasFlag(DataPerfectOutputFormat.Xlsx),
            formats.HasFlag(DataPerfectOutputFormat.Sqlite));
        return new DataPerfectExportResult
        {
            PanelCount = panels.Count,
            RecordCount = recordCount,
            Warnings = warnings,
            OutputFiles = outputs,
        };
    }

    private sealed record Field(string Name, char Type, int Width)
    {
        public int Size => Type switch { 'N' => PackedNumberSize, 'T' => 3, _ => Width };
    }

    private sealed record Panel(string Name, List<Field> Fields);

    private static List<Panel> ReadStructure(byte[] str)
    {
        var pos = 0;
        var panelCount = ReadUInt16(str, ref pos);
        if (panelCount == 0)
            throw new InvalidDataException(CoreStrings.DataPerfectOpenStr);

        var panels = new List<Panel>(panelCount);
        for (var p = 0; p < panelCount; p++)
        {
            var name = ReadName(str, ref pos);
            var fieldCount = ReadUInt16(str, ref pos);
            if (fieldCount == 0)
                throw new InvalidDataException(CoreStrings.DataPerfectOpenStr);
            var fields = new List<Field>(fieldCount);
            for (var f = 0; f < fieldCount; f++)
            {
                var fieldName = ReadName(str, ref pos);
                if (pos >= str.Length)
                    throw new InvalidDataException(CoreStrings.DataPerfectOpenStr);
                var type = (char)str[pos++];
                var width = ReadUInt16(str, ref pos);
                if (type is not ('A' or 'N' or 'T') || (type == 'A' && width == 0))
                    throw new InvalidDataException(CoreStrings.DataPerfectOpenStr);
                fields.Add(new Field(fieldName, type, width));
            }

            panels.Add(new Panel(name, fields));
        }

        return panels;
    }

    private static string[] ReadRecord(byte[] data, int offset, List<Field> fields, byte[]? text)
    {
        var values = new string[fields.Count];
        for (var i = 0; i < fields.Count; i++)
        {
            var field = fields[i];
            values[i] = field.Type switch
            {
                'N' => ReadPackedNumber(data.AsSpan(offset, PackedNumberSize)),
                'T' => ReadText(text, data[offset] | data[offset + 1] << 8 | data[offset + 2] << 16),
                _ => Decode(data.AsSpan(offset, field.Width)).TrimEnd(' ', '\0'),
            };
            offset += field.Size;
        }

        return values;
    }

    /// <summary>High nibble 4 = positive, 5 = negative; low nibble = digit count.</summary>
    private static string ReadPackedNumber(ReadOnlySpan<byte> bytes)
    {
        var digits = bytes[0] & 0x0F;
        if (digits == 0)
            return "";
        var text = new StringBuilder();
        if ((bytes[0] & 0xF0) == 0x50)
            text.Append('-');
        for (var i = 0; i < digits && i / 2 + 1 < bytes.Length; i++)
        {
            var b = bytes[1 + i / 2];
            text.Append((char)('0' + (i % 2 == 0 ? b >> 4 : b & 0x0F)));
        }

        return text.ToString();
    }

    private static string ReadText(byte[]? text, int block)
    {
        if (block == 0 || text is null)
            return "";
        var start = block * TextBlockSize;
        if (start + 2 > text.Length)
            return "";
        var length = text[start] | text[start + 1] << 8;
        length = Math.Min(length, text.Length - start - 2);
        return Decode(text.AsSpan(start + 2, length)).Replace("\r\n", "\n").TrimEnd('\0');
    }

    private static int ReadUInt16(byte[] bytes, ref int pos)
    {
        if (pos + 2 > bytes.Length)
            throw new InvalidDataException(CoreStrings.DataPerfectOpenStr);
        var value = bytes[pos] | bytes[pos + 1] << 8;
        pos += 2;
        return value;
    }

    private static string ReadName(byte[] bytes, ref int pos)
    {
        if (pos >= bytes.Length || bytes[pos] == 0 || pos + 1 + bytes[pos] > bytes.Length)
            throw new InvalidDataException(CoreStrings.DataPerfectOpenStr);
        var span = bytes.AsSpan(pos + 1, bytes[pos]);
        if (span.IndexOfAnyInRange((byte)0, (byte)0x1F) >= 0)
            throw new InvalidDataException(CoreStrings.DataPerfectOpenStr);
        pos += 1 + bytes[pos];
        return Decode(span).Trim();
    }

    private static readonly Encoding DosCodePage = CodePagesEncodingProvider.Instance.GetEncoding(437)!;

    private static string Decode(ReadOnlySpan<byte> bytes) => DosCodePage.GetString(bytes);

    private static string? FindBeside(string directory, string fileName) =>
        Directory.EnumerateFiles(directory)
            .FirstOrDefault(f => Path.GetFileName(f).Equals(fileName, StringComparison.OrdinalIgnoreCase));
}
