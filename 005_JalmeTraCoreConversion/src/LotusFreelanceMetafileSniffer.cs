using System.Text;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Lotus Freelance Graphics saves its charts as binary CGM metafiles whose BEGIN METAFILE
/// element (class 0, element 1: first word 0x0020 plus the name length) names Freelance or Lotus.
/// </summary>
internal static class LotusFreelanceMetafileSniffer
{
    public static bool IsLotusFreelanceMetafile(string path)
    {
        if (!Path.GetExtension(path).Equals(".cgm", StringComparison.OrdinalIgnoreCase))
            return false;

        var head = LegacyContentSignatures.ReadHead(path, 512);
        if (head.Length < 4 || head[0] != 0x00 || (head[1] & 0xE0) != 0x20)
            return false;

        var text = Encoding.Latin1.GetString(head);
        return text.Contains("Freelance", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("Lotus", StringComparison.OrdinalIgnoreCase);
    }
}
