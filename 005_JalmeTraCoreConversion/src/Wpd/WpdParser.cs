
namespace JalmeTra.Core.Conversion.Wpd;

internal static class WpdParser
{

    /// <summary>
    /// Content-based sniff: true when the file actually carries native
    /// WordPerfect magic bytes. Catches mismatched extensions (a .doc that is
    /// really WPD). XPS content is claimed by the earlier XPS router branch;
    /// recognized companions and ASCII-only files are never treated as WPD.
    /// </summary>
    internal static bool SniffIsWpd(string path)
    {
        // Known companion files are excluded before any bytes are read, whatever their content.
        if (CompanionInputFiles.IsCompanionOnly(path)) return false;
        try
        {
            using var s = File.OpenRead(path);
            // A file shorter than the four-byte magic cannot match and is rejected early.
            if (s.Length < WpcMagic.Length) return false;
            Span<byte> head = stackalloc byte[WpcMagic.Length];
            // A short read is treated as no match, since a single Read call may return fewer bytes
            // than asked for.
            if (s.Read(head) < WpcMagic.Length) return false;
            return head.SequenceEqual(WpcMagic);
        }
        catch
        {
            return false;
        }
    }

    private static readonly byte[] WpcMagic = [0xFF, (byte)'W', (byte)'P', (byte)'C'];
}
