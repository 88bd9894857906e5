/*
 * Lists the prefix packet index of a file with the WpcMagic header and copies out packet data.
 * TryGetDocumentBounds checks the header and gives the index offset from bytes 14 to 15 and the
 * document offset from bytes 4 to 7. TryRead walks the 14-byte index entries into PrefixPacket
 * records, including child ids. TryGetPacketData slices one packet's data from the same file
 * bytes.
 */
using System.Buffers.Binary;

namespace JalmeTra.Core.Conversion;

internal static class WpdPrefixPacketReader
{
    internal const byte PacketGraphicsFilename = 0x40; // '@'
    internal const byte PacketBox = 65; // 'A'
    internal const byte PacketGraphicsCachedFileData = 0x6F; // 'o'
    private static readonly byte[] WpcMagic = [0xff, 0x57, 0x50, 0x43]; // ÿWPC
    private const byte FlagHasChildIds = 0x01;

    /// <summary>
    /// Id is the entry's 1-based position in the index; DataOffset and DataSize locate its data
    /// within the whole file.
    /// </summary>
    internal readonly record struct PrefixPacket(
        int Id,
        byte Flags,
        byte Type,
        uint DataOffset,
        uint DataSize,
        IReadOnlyList<int> ChildIds);

    /// <summary>
    /// Returns an empty list on a blank or missing path, a bad length or an IOException.
    /// </summary>
    internal static IReadOnlyList<PrefixPacket> TryRead(string wpdPath)
    {
        if (string.IsNullOrWhiteSpace(wpdPath) || !File.Exists(wpdPath))
        {
            return [];
        }

        try
        {
            using FileStream stream = new(wpdPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (stream.Length is < 16 or > int.MaxValue)
            {
                return [];
            }

            byte[] file = new byte[(int)stream.Length];
            int offset = 0;
            while (offset < file.Length)
            {
                int read = stream.Read(file, offset, file.Length - offset);
                if (read == 0)
                {
                    break;
                }

                offset += read;
            }

            if (offset < file.Length)
            {
                Array.Resize(ref file, offset);
            }

            return TryRead(file);
        }
        catch (IOException)
        {
            return [];
        }
    }

    internal static IReadOnlyList<PrefixPacket> TryRead(ReadOnlySpan<byte> file)
    {
        if (!TryGetDocumentBounds(file, out int indexOffset, out int documentOffset))
        {
            return [];
        }

        // TryGetDocumentBounds reports zero for an index offset outside the header-to-document
        // range, which this check rejects along with an index area too short for its 14-byte
        // header.
        if (indexOffset <= 0 || indexOffset + 14 > file.Length || indexOffset >= documentOffset)
        {
            return [];
        }

        ushort prefixCount = BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(indexOffset + 2, 2));
        if (prefixCount == 0 || prefixCount > 4000)
        {
            return [];
        }

        // Entries follow the 14-byte index header; with index offset 16 and three entries they sit
        // at 30, 44 and 58, so the file needs 72 bytes. The long multiply keeps the size check
        // from overflowing int.
        int firstEntry = indexOffset + 14;
        if (firstEntry + prefixCount * 14L > file.Length)
        {
            return [];
        }

        List<PrefixPacket> packets = new(prefixCount);
        for (int id = 1; id <= prefixCount; id++)
        {
            int entry = firstEntry + (id - 1) * 14;
            byte flags = file[entry];
            byte type = file[entry + 1];
            uint dataOffset = BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(entry + 10, 4));
            uint dataSize = BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(entry + 6, 4));
            // Both values are capped at int.MaxValue, so their uint sum cannot wrap. Entries with
            // out-of-range data are skipped without renumbering, so ids can have gaps.
            if (dataOffset > int.MaxValue || dataSize > int.MaxValue || dataOffset + dataSize > (uint)file.Length)
            {
                continue;
            }

            IReadOnlyList<int> childIds = [];
            // With flag 0x01, the data starts with a 16-bit child count from 1 to 255 followed by
            // that many 16-bit ids; a count outside that range or larger than the data yields no
            // children.
            if ((flags & FlagHasChildIds) != 0 && dataSize >= sizeof(ushort))
            {
                ushort childCount = BinaryPrimitives.ReadUInt16LittleEndian(file.Slice((int)dataOffset, 2));
                if (childCount > 0 && childCount < 256 && 2 + childCount * 2L <= dataSize)
                {
                    int[] ids = new int[childCount];
                    for (int i = 0; i < childCount; i++)
                    {
                        ids[i] = BinaryPrimitives.ReadUInt16LittleEndian(file.Slice((int)dataOffset + 2 + i * 2, 2));
                    }

                    childIds = ids;
                }
            }

            packets.Add(new PrefixPacket(id, flags, type, dataOffset, dataSize, childIds));
        }

        return packets;
    }

    /// <summary>
    /// Returns a copy of the data, or false for zero size or a range past the file end.
    /// </summary>
    internal static bool TryGetPacketData(ReadOnlySpan<byte> file, PrefixPacket packet, out byte[] data)
    {
        data = [];
        if (packet.DataSize == 0
            || packet.DataOffset + packet.DataSize > (uint)file.Length)
        {
            return false;
        }

        data = file.Slice((int)packet.DataOffset, (int)packet.DataSize).ToArray();
        return true;
    }

    /// <summary>
    /// Runs the same header checks as the page reader; a failed check returns false with both
    /// offsets zero.
    /// </summary>
    internal static bool TryGetDocumentBounds(ReadOnlySpan<byte> file, out int indexOffset, out int documentOffset)
    {
        indexOffset = 0;
        documentOffset = 0;

        if (file.Length < 16)
        {
            return false;
        }

        if (file[0] != WpcMagic[0] || file[1] != WpcMagic[1] || file[2] != WpcMagic[2] || file[3] != WpcMagic[3])
        {
            return false;
        }

        ushort product = BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(12, 2));
        if (product != 0)
        {
            return false;
        }

        byte productMajor = file[10];
        if (productMajor < 2)
        {
            return false;
        }

        uint docOffset = BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(4, 4));
        if (docOffset < 16 || docOffset >= file.Length)
        {
            return false;
        }

        ushort idxOffset = BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(14, 2));
        if (idxOffset < 16 || idxOffset >= docOffset)
        {
            indexOffset = 0;
        }
        else
        {
            indexOffset = idxOffset;
        }

        documentOffset = (int)docOffset;
        return true;
    }
}
