using System.Globalization;
using System.Text;
using JalmeTra.Core.Localization;

namespace JalmeTra.Core.DataPerfect;

/// <summary>
/// Exports a DataPerfect database, opened through its .STR structure file, to CSV, XLSX and/or
/// SQLite: one table per panel, one row per record.
/// <para>
/// The layout read (as documented by the DANS DataPerfect library): the .STR file is a chain of
/// 32-byte blocks; a block group starts with two 16-bit header words. Block group 3 points (three-byte
/// block numbers, after four unknown bytes) at the printer maps, the constants and the panel list;
/// the panel list holds the block numbers of the panel definitions (ending at 0, FF00 = no panel).
/// A panel definition gives the record length, the blocks holding its data file name and its name
/// (length-prefixed strings), and the offsets of its field list (field number, type-dependent length,
/// offset in the record) and of the fields' extension data, whose typed values carry the picture
/// (type 5) and the name (type 12). A panel's data file (e.g. NAME.D01) keeps its record count at
/// byte 28 and its records from byte 32. The picture's first letter gives the type: A/U text of the
/// given length in the record, AA/AU/UU/UA a block number into NAME.TXX (16-bit total length at byte
/// 2 of the block, then sub-blocks of one length byte and the text; FF a new line, FE six bytes
/// skipped), N/G/H a 32-bit number (a packed number past nine digits), D a 16-bit day number, T a
/// 32-bit time. Numbers are little-endian, text is DOS code page 437.
/// </para>
/// </summary>
public static class DataPerfectExporter
{
    private const int BlockSize = 32;

    public static DataPerfectExportResult Export(string strPath, string outputDirectory, DataPerfectOutputFormat formats)
    {
        if (string.IsNullOrWhiteSpace(strPath))
            throw new ArgumentException(CoreStrings.DataPerfectInputRequired, nameof(strPath));
        if (!File.Exists(strPath))
            throw new FileNotFoundException(CoreStrings.DataPerfectInputNotFound(strPath), strPath);
        if (!Path.GetExtension(strPath).Equals(".str", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(CoreStrings.DataPerfectOpenStr);

        List<Panel> panels;
        try
        {
            panels = ReadStructure(File.ReadAllBytes(strPath));
        }
        catch (ArgumentException)
        {
            throw new InvalidDataException(CoreStrings.DataPerfectOpenStr);
        }
        catch (IndexOutOfRangeException)
        {
            throw new InvalidDataException(CoreStrings.DataPerfectOpenStr);
        }

        var warnings = new List<string>();
        var directory = Path.GetDirectoryName(Path.GetFullPath(strPath))!;
        var baseName = Path.GetFileNameWithoutExtension(strPath);
        var textFile = FindBeside(directory, baseName + ".txx");
        var text = textFile is null ? null : File.ReadAllBytes(textFile);

        var tables = new List<DataPerfectTableData>();
        foreach (var panel in panels)
        {
            var dataFile = FindBeside(directory, panel.FileName);
            var rows = new List<string[]>();
            if (dataFile is not null)
            {
                var data = File.ReadAllBytes(dataFile);
                var count = data.Length >= 32 ? BitConverter.ToInt32(data, 28) : 0;
                for (var r = 0; r < count; r++)
                {
                    var offset = 32 + r * panel.RecordLength;
                    if (offset + panel.RecordLength > data.Length)
                    {
                        if (!warnings.Contains(CoreStrings.DataPerfectEndedEarly))
                            warnings.Add(CoreStrings.DataPerfectEndedEarly);
                        break;
                    }

                    rows.Add(panel.Fields.Select(f => ReadValue(data, offset + f.Offset, f, text)).ToArray());
                }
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

    private sealed record Field(string Name, string Picture, int Length, int Offset);

    private sealed record Panel(string Name, string FileName, int RecordLength, List<Field> Fields);

    private static List<Panel> ReadStructure(byte[] str)
    {
        var panels = new List<Panel>();
        var list = BlockNumber(str, 3 * BlockSize + 14) * BlockSize + 4;
        for (int block; (block = BlockNumber(str, list)) != 0; list += 3)
        {
            if (block == 0xFF00)
                continue; // a panel slot without a definition
            var group = block * BlockSize;
            var fileName = StringAt(str, BlockNumber(str, group + 8));
            var nameBlock = BlockNumber(str, group + 31);
            var name = nameBlock == 0 ? "" : StringAt(str, nameBlock);
            var fieldList = group + 2 + BitConverter.ToUInt16(str, group + 16);
            var extensions = group + 2 + BitConverter.ToUInt16(str, group + 18);

            var fields = new List<Field>();
            for (var f = fieldList; str[f] != 0; f += 8)
            {
                string? picture = null, fieldName = null;
                var value = extensions + BitConverter.ToUInt16(str, f + 6) + 11;
                for (; str[value] != 0; value += 2 + str[value + 1])
                {
                    if (str[value] == 5)
                        picture = Decode(str.AsSpan(value + 2, str[value + 1]));
                    else if (str[value] == 12)
                        fieldName = Decode(str.AsSpan(value + 2, str[value + 1]));
                }

                if (picture is null)
                    continue; // no picture: nothing stored
                if (picture.Length == 0 || !"AUNGHDT".Contains(picture[0]))
                    throw new InvalidDataException(CoreStrings.DataPerfectOpenStr);
                fields.Add(new Field(fieldName ?? $"Field{str[f]}", picture, str[f + 3], BitConverter.ToUInt16(str, f + 4)));
            }

            panels.Add(new Panel(name.Length > 0 ? name : fileName, fileName, BitConverter.ToUInt16(str, group + 6), fields));
        }

        if (panels.Count == 0)
            throw new InvalidDataException(CoreStrings.DataPerfectOpenStr);
        return panels;
    }

    private static string ReadValue(byte[] data, int offset, Field field, byte[]? text)
    {
        if (field.Picture.Contains("::C"))
            return ""; // a computed field: not stored
        var picture = field.Picture;
        switch (picture[0])
        {
            case 'A' or 'U' when picture.AsSpan(1).IndexOfAny('A', 'U') >= 0:
                return ReadText(text, BlockNumber(data, offset));
            case 'A' or 'U':
                return Decode(data.AsSpan(offset, field.Length)).TrimEnd(' ', '\0');
            case 'D':
                return BitConverter.ToUInt16(data, offset).ToString(CultureInfo.InvariantCulture);
            case 'T':
                return BitConverter.ToInt32(data, offset).ToString(CultureInfo.InvariantCulture);
            default:
                var digits = picture.Count(c => c is '9' or 'Z' or '*');
                return digits <= 9
                    ? BitConverter.ToInt32(data, offset).ToString(CultureInfo.InvariantCulture)
                    : ReadPackedNumber(data.AsSpan(offset, 8));
        }
    }

    /// <summary>High nibble 4 = positive, otherwise negative; low nibble = digit count.</summary>
    private static string ReadPackedNumber(ReadOnlySpan<byte> bytes)
    {
        var digits = bytes[0] & 0x0F;
        var number = 0L;
        for (var i = 0; i < digits; i++)
        {
            var b = bytes[1 + i / 2];
            number = number * 10 + (i % 2 == 0 ? b >> 4 : b & 0x0F);
        }

        return ((bytes[0] & 0xF0) == 0x40 ? number : -number).ToString(CultureInfo.InvariantCulture);
    }

    private static string ReadText(byte[]? text, int block)
    {
        if (block == 0 || text is null)
            return "";
        var pos = block * BlockSize + 2;
        if (pos + 2 > text.Length)
            return "";
        var end = Math.Min(pos + 2 + BitConverter.ToUInt16(text, pos), text.Length);
        var result = new StringBuilder();
        for (pos += 2; pos < end;)
        {
            var code = text[pos++];
            if (code == 0xFF)
                result.Append('\n');
            else if (code == 0xFE)
                pos += 6;
            else
            {
                result.Append(Decode(text.AsSpan(pos, Math.Min(code, end - pos))));
                pos += code;
            }
        }

        return result.ToString();
    }

    private static int BlockNumber(byte[] bytes, int pos) => bytes[pos] | bytes[pos + 1] << 8 | bytes[pos + 2] << 16;

    private static string StringAt(byte[] str, int block) =>
        Decode(str.AsSpan(block * BlockSize + 5, str[block * BlockSize + 4])).Trim();

    private static readonly Encoding DosCodePage = CodePagesEncodingProvider.Instance.GetEncoding(437)!;

    private static string Decode(ReadOnlySpan<byte> bytes) => DosCodePage.GetString(bytes);

    private static string? FindBeside(string directory, string fileName) =>
        Directory.EnumerateFiles(directory)
            .FirstOrDefault(f => Path.GetFileName(f).Equals(fileName, StringComparison.OrdinalIgnoreCase));
}
