using System.Text;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Content signatures of legacy files that must not reach a converter under their extension:
/// encoded scripts, TeXmacs documents, word-processor binaries nothing here can import, print
/// streams that are not PCL, and OLE PowerPoint presentations without an extension.
/// </summary>
internal static class LegacyContentSignatures
{
    private static readonly (byte[] Signature, string Reason)[] NonConvertibleHeaders =
    [
        ([0x0D, (byte)'D', (byte)'O', (byte)'C'], "Excluded: Tandy DeskMate document is not supported"),
        ("Tf50"u8.ToArray(), "Excluded: Text Engine document is not supported"),
        ("TBWP"u8.ToArray(), "Excluded: Q&A Write document is not supported"),
        ([0x20, 0x54, 0x02, 0x00], "Excluded: Microsoft Works database is not a convertible document"),
        ("WordPro"u8.ToArray(), "Excluded: Lotus WordPro document is not supported"),
    ];

    /// <summary>Microsoft Script Encoder output: the "#@~^" start of an encoded block.</summary>
    public static bool IsScriptEncoded(string path) =>
        Encoding.Latin1.GetString(ReadHead(path, 4096)).Contains("#@~^", StringComparison.Ordinal);

    /// <summary>GNU TeXmacs documents open with "&lt;TeXmacs|".</summary>
    public static bool IsTexmacsDocument(string path) =>
        Encoding.Latin1.GetString(ReadHead(path, 256)).TrimStart('\uFEFF', '\u00EF', '\u00BB', '\u00BF', ' ', '\t', '\r', '\n')
            .StartsWith("<TeXmacs|", StringComparison.Ordinal);

    public static string? TryGetNonConvertibleLegacyReason(string path)
    {
        var head = ReadHead(path, 16);
        foreach (var (signature, reason) in NonConvertibleHeaders)
        {
            if (head.AsSpan().StartsWith(signature))
                return reason;
        }

        return null;
    }

    /// <summary>PostScript, PDF and HP-GL/2 or Epson ESC/P streams, which share escape bytes with PCL.</summary>
    public static bool IsKnownNonPclPrintStream(string path)
    {
        var head = ReadHead(path, 16);
        var span = head.AsSpan();
        // A PJL job header may announce PostScript before the data starts.
        var text = Encoding.Latin1.GetString(ReadHead(path, 1024));
        return span.StartsWith("%!"u8) || span.StartsWith(new byte[] { 0x04, (byte)'%', (byte)'!' }) || span.StartsWith("%PDF"u8) ||
               span.StartsWith(new byte[] { 0x1B, (byte)'@' }) ||
               text.Contains("@PJL ENTER LANGUAGE=POSTSCRIPT", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("@PJL ENTER LANGUAGE = POSTSCRIPT", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>An OLE compound file holding the "PowerPoint Document" stream.</summary>
    public static bool IsOlePowerPointPresentation(string path)
    {
        var head = ReadHead(path, 256 * 1024);
        return head.AsSpan().StartsWith(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }) &&
               head.AsSpan().IndexOf(Encoding.Unicode.GetBytes("PowerPoint Document")) >= 0;
    }

    internal static byte[] ReadHead(string path, int count)
    {
        try
        {
            if (!File.Exists(path))
                return [];
            using var stream = File.OpenRead(path);
            var buffer = new byte[Math.Min(count, stream.Length)];
            stream.ReadExactly(buffer);
            return buffer;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
