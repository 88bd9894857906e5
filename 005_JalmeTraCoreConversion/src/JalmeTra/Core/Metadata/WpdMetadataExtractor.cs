/*
 * Extract walks a file's prefix packets, keeps the summary packets and decodes their tag groups
 * into a WpdMetadata. PreserveMetadata copies that metadata into an Office package's core
 * properties. ExtractToCsvAsync runs Extract over many files to build one CSV. A tag seen more
 * than once keeps its last non-empty value, and an invalid date leaves Created null.
 */
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using JalmeTra.Core.Conversion;

namespace JalmeTra.Core.Metadata;

/// <summary>The document summary of a WordPerfect file.</summary>
public sealed class WpdMetadata
{
    /// <summary>
    /// Null means the tag was absent or had an empty value.
    /// </summary>
    public string? Title { get; init; }
    public string? Subject { get; init; }
    public string? Author { get; init; }
    public string? Typist { get; init; }
    public string? Keywords { get; init; }
    public string? Abstract { get; init; }
    public string? Account { get; init; }
    public DateTime? Created { get; init; }
}

/// <summary>
/// Reads the document summary of a WordPerfect 6+ file (prefix packet 0x12: groups of a 16-bit
/// length, a 16-bit tag, 16-bit flags, then the tag's name and value as zero-ended WordPerfect
/// characters, or a date for the date tags), stamps it into converted Office outputs and lists it
/// as CSV.
/// </summary>
public static class WpdMetadataExtractor
{
    private const byte SummaryPacket = 0x12;
    /// <summary>
    /// Tag numbers come from the second 16-bit word of each group; tags not listed here are read
    /// past but ignored.
    /// </summary>
    private const int TagAbstract = 1;
    private const int TagAccount = 2;
    private const int TagAuthor = 5;
    private const int TagCreationDate = 0x0E;
    private const int TagDescriptiveName = 17;
    private const int TagKeywords = 26;
    private const int TagSubject = 46;
    private const int TagTypist = 48;

    public static WpdMetadata Extract(string path)
    {
        var file = File.ReadAllBytes(path);
        var values = new Dictionary<int, string>();
        DateTime? created = null;
        foreach (var packet in WpdPrefixPacketReader.TryRead(file))
        {
            if (packet.Type != SummaryPacket || !WpdPrefixPacketReader.TryGetPacketData(file, packet, out var data))
                continue;

            // A group needs its 6-byte header inside the data, and a length below 6 would never
            // advance, so it ends the walk. For example, a length of 0x20 at offset 0 puts the
            // next group at 0x20.
            for (var group = 0; group + 6 <= data.Length;)
            {
                var length = BitConverter.ToUInt16(data, group);
                if (length < 6)
                    break;
                var tag = BitConverter.ToUInt16(data, group + 2);
                // A length that runs past the packet is clamped, so strings never read beyond it.
                var end = Math.Min(data.Length, group + length);
                var pos = group + 6;
                ReadWpString(data, ref pos, end); // the tag's name
                if (tag == TagCreationDate)
                {
                    try
                    {
                        // The date needs 7 bytes: a 16-bit year, then month, day, hour, minute and
                        // second as single bytes.
                        if (pos + 7 <= end)
                            created = new DateTime(BitConverter.ToUInt16(data, pos), data[pos + 2], data[pos + 3], data[pos + 4], data[pos + 5], data[pos + 6]);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // A date that cannot be a date leaves the cell empty, as a missing one does.
                    }
                }
                else
                {
                    var value = ReadWpString(data, ref pos, end);
                    // Empty values are not stored, so an earlier non-empty value of the same tag
                    // survives, while a later non-empty one replaces it.
                    if (value.Length > 0)
                        values[tag] = value;
                }

                group += length;
            }
        }

        return new WpdMetadata
        {
            Title = values.GetValueOrDefault(TagDescriptiveName),
            Subject = values.GetValueOrDefault(TagSubject),
            Author = values.GetValueOrDefault(TagAuthor),
            Typist = values.GetValueOrDefault(TagTypist),
            Keywords = values.GetValueOrDefault(TagKeywords),
            Abstract = values.GetValueOrDefault(TagAbstract),
            Account = values.GetValueOrDefault(TagAccount),
            Created = created,
        };
    }

    /// <summary>Writes the summary into the core properties of a DOCX, XLSX or PPTX output.</summary>
    public static void PreserveMetadata(WpdMetadata metadata, string outputPath)
    {
        using OpenXmlPackage? package = Path.GetExtension(outputPath).ToLowerInvariant() switch
        {
            ".docx" => WordprocessingDocument.Open(outputPath, true),
            ".xlsx" => SpreadsheetDocument.Open(outputPath, true),
            ".pptx" => PresentationDocument.Open(outputPath, true),
            _ => null,
        };
        // Any other extension leaves the file untouched.
        if (package is null)
            return;

        var properties = package.PackageProperties;
        // Each property is overwritten only when the summary has a value. Typist and Account are
        // not written. Disposing the package at the end of the using saves these edits.
        properties.Title = metadata.Title ?? properties.Title;
        properties.Subject = metadata.Subject ?? properties.Subject;
        properties.Creator = metadata.Author ?? properties.Creator;
        properties.Keywords = metadata.Keywords ?? properties.Keywords;
        properties.Description = metadata.Abstract ?? properties.Description;
        properties.Created = metadata.Created ?? properties.Created;
    }

    public static async Task ExtractToCsvAsync(
        IEnumerable<string> paths, string csvPath,
        IProgress<(int current, int total)>? progress = null, CancellationToken cancellationToken = default)
    {
        // Materialising the paths once gives the total for progress reports.
        var list = paths.ToList();
        var csv = new StringBuilder("File,Title,Subject,Author,Typist,Keywords,Abstract,Account,Created\r\n");
        // Files are read and parsed on a worker thread; the StringBuilder is filled only there and
        // read after the await.
        await Task.Run(() =>
        {
            for (var i = 0; i < list.Count; i++)
            {
                // Cancellation is checked before each file, and a cancelled run throws before any
                // CSV is written.
                cancellationToken.ThrowIfCancellationRequested();
                WpdMetadata metadata;
                try
                {
                    metadata = Extract(list[i]);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    metadata = new WpdMetadata();
                }

                csv.AppendJoin(',', new[]
                {
                    list[i], metadata.Title, metadata.Subject, metadata.Author, metadata.Typist, metadata.Keywords,
                    metadata.Abstract, metadata.Account, metadata.Created?.ToString("yyyy-MM-dd HH:mm:ss"),
                }.Select(Quote)).Append("\r\n");
                // Counts are 1-based: (3, 10) is reported after the third of ten files.
                progress?.Report((i + 1, list.Count));
            }
        }, cancellationToken).ConfigureAwait(false);

        var directory = Path.GetDirectoryName(csvPath);
        // A bare file name has no directory part, so no folder is created.
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        await File.WriteAllTextAsync(csvPath, csv.ToString(), new UTF8Encoding(true), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Quotes cells the same way as the table CSV writer, and null becomes an empty cell.
    /// </summary>
    private static string Quote(string? value) =>
        value is null ? "" : value.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    /// <summary>Zero-ended 16-bit WordPerfect characters: character in the low byte, set in the high.</summary>
    private static string ReadWpString(byte[] data, ref int pos, int end)
    {
        var text = new StringBuilder();
        for (; pos + 2 <= end; pos += 2)
        {
            int character = data[pos], set = data[pos + 1];
            if (character == 0 && set == 0)
            {
                // This leaves pos just past the terminator, ready for the next string; without a
                // terminator the loop stops at end.
                pos += 2;
                break;
            }

            // Only set 0 maps to a character, taken from its low byte: bytes 41 00 give A, and 41
            // 01 give ?.
            text.Append(set == 0 ? (char)character : '?');
        }

        return text.ToString();
    }
}
