namespace JalmeTra.Core.Conversion;

internal static partial class SpreadsheetFormatSniffer
{
    /// <summary>
    /// True for a real workbook: OLE (.xls, Quattro Pro), zip (.xlsx, .ods), a Lotus or Quattro
    /// beginning-of-file record, a raw BIFF beginning-of-file record, or a dBase table.
    /// </summary>
    internal static bool IsRecognisedSpreadsheetContent(string path)
    {
        var h = LegacyContentSignatures.ReadHead(path, 16).AsSpan();
        if (h.StartsWith(OleCompoundHeader) || h.StartsWith("PK\u0003\u0004"u8))
            return true;
        // Lotus/Quattro BOF: record 0, length 2 (WKS/WK1/WQ1) or 26 (WK3/WK4/123).
        if (h.Length >= 6 && h[0] == 0 && h[1] == 0 && h[3] == 0 && (h[2] == 2 || h[2] == 0x1A))
            return true;
        if (h.Length >= 4 && h[0] == 0x09 && h[1] is 0x00 or 0x02 or 0x04 or 0x08 && h[3] == 0)
            return true; // BIFF2-BIFF8 BOF in a bare stream
        return IsRecognisedDbfContent(path);
    }

    /// <summary>
    /// A dBase/FoxPro header: a known version byte, a valid last-update month and day, a header
    /// length of at least 33 bytes within the file and a non-zero record length.
    /// </summary>
    internal static bool IsRecognisedDbfContent(string path)
    {
        var h = LegacyContentSignatures.ReadHead(path, 32);
        if (h.Length < 32)
            return false;
        if (h[0] is not (0x02 or 0x03 or 0x04 or 0x05 or 0x30 or 0x31 or 0x32 or 0x43 or 0x63 or 0x83 or 0x8B or 0x8E or 0xCB or 0xF5 or 0xFB))
            return false;
        if (h[2] is < 1 or > 12 || h[3] is < 1 or > 31)
            return false;
        var headerLength = BitConverter.ToUInt16(h, 8);
        var recordLength = BitConverter.ToUInt16(h, 10);
        return headerLength >= 33 && recordLength > 0 && headerLength <= new FileInfo(path).Length;
    }
}
