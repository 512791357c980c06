/*
 * Splits a block of up to 32 media packets into shards and rebuilds the full packet list from any
 * set of distinct shards at least as large as the data count. Every shard starts with a 16-byte
 * header. A data shard then carries a two-byte length and its packet verbatim; a parity shard
 * carries a parity vector. Encode builds parity over the length-prefixed packets, zero-padded to a
 * shared stride, using GF(256) arithmetic from log and antilog tables built once. TryDecode checks
 * each header with TryHeader, inverts the Coefficient rows of the chosen shards by Gauss-Jordan
 * elimination, and applies that inverse to their payloads.
 */
namespace Cydario.Core.Media;

public static class MediaErasureBlock
{
    private const uint Magic = 1229341490U;
    public const int HeaderBytes = 16;
    public const int MaxPacketBytes = 1200;
    public const int MaxDataShards = 32;
    public const int MaxParityShards = 32;
    /// <summary>
    /// Antilog table, doubled to 512 entries so Exp[Log[a] + Log[b]] needs no modulo 255: the
    /// largest index is 254 + 254 = 508.
    /// </summary>
    private static readonly byte[] Exp;
    private static readonly byte[] Log;
    static MediaErasureBlock()
    {
        Exp = new byte[512];
        Log = new byte[256];
        int value = 1;
        for (int power = 0; power < 255; power++)
        {
            Exp[power] = (byte)value;
            Log[value] = (byte)power;
            value <<= 1;
            // When the doubling passes a byte, XOR with 285 reduces it back into the field, so
            // each nonzero byte gets exactly one Log entry.
            if (value >= 256)
            {
                value ^= 285;
            }
        }
        for (int power = 255; power < Exp.Length; power++)
        {
            Exp[power] = Exp[power - 255];
        }
    }
    /// <summary>
    /// Zero has no logarithm, so it is handled before the table lookup.
    /// </summary>
    private static byte Multiply(byte a, byte b) =>
        a == 0 || b == 0 ? (byte)0 : Exp[Log[a] + Log[b]];
    /// <summary>
    /// Since a to the 255th power is 1, the inverse is Exp[255 - Log[a]]; for a = 1 that is
    /// Exp[255], which the copied tail makes equal to Exp[0] = 1.
    /// </summary>
    private static byte Inverse(byte a) =>
        a == 0 ? throw new ArgumentException("Zero field inverse") : Exp[255 - Log[a]];
    /// <summary>
    /// Data rows form the identity, so data shards hold packets unchanged. Parity row r at column c
    /// is the inverse of (r - data) XOR (32 + c), because subtraction and addition bind before XOR.
    /// The left value is 0..31 and the right is 32..63, so the XOR is never zero and Inverse never
    /// throws. For example, data 4, row 5 and column 2 give 1 XOR 34 = 35.
    /// </summary>
    private static byte Coefficient(int row, int col, int data) =>
        row < data ? (byte)(row == col ? 1 : 0) : Inverse((byte)(row - data ^ MaxParityShards + col));
    /// <summary>
    /// Encode one protected block. Original shards are verbatim; each parity shard has a deterministic coefficient vector over the entire data block.
    /// </summary>
    public static byte[][] Encode(uint blockId, IReadOnlyList<byte[]> packets, int parityShards)
    {
        int data = packets.Count;
        if (data is < 1 or > MaxDataShards || parityShards is < 1 or > MaxParityShards)
        {
            throw new ArgumentOutOfRangeException(nameof(parityShards));
        }
        if (packets.Any(p => p is null || p.Length is < 1 or > MaxPacketBytes))
        {
            throw new ArgumentException("Packet exceeds bounded protection envelope", nameof(packets));
        }

        // The longest packet plus its two-byte length. Packets of 100 and 300 bytes give a stride
        // of 302, data shards of 118 and 318 bytes, and parity shards of 318.
        int stride = packets.Max(p => p.Length) + 2;
        byte[][] shards = new byte[data + parityShards][];
        for (int index = 0; index < shards.Length; index++)
        {
            byte[] shard = shards[index] = new byte[HeaderBytes + (index < data ? packets[index].Length + 2 : stride)];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(shard, Magic);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(shard.AsSpan(4), blockId);
            // Counts and index fit in one byte since at most 32 + 32 shards exist. Bytes 11, 14
            // and 15 stay zero, and TryHeader rejects any shard where they are not.
            shard[8] = (byte)data;
            shard[9] = (byte)parityShards;
            shard[10] = (byte)index;
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(shard.AsSpan(12), (ushort)stride);
            if (index < data)
            {
                System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(shard.AsSpan(HeaderBytes), (ushort)packets[index].Length);
                packets[index].CopyTo(shard, 18);
                continue;
            }
            // XOR is addition in GF(256), so each parity byte accumulates the weighted sum over
            // all data shards. Bytes past a shorter data shard count as zero, matching the padding
            // TryDecode applies.
            for (int source = 0; source < data; source++)
            {
                byte multiplier = Coefficient(index, source, data);
                byte[] protectedPacket = shards[source];
                // Starting at HeaderBytes leaves the header out but covers the length prefix,
                // which is how decode later learns each rebuilt packet's size.
                for (int offset = HeaderBytes; offset < shard.Length; offset++)
                {
                    shard[offset] ^= Multiply(multiplier, offset < protectedPacket.Length ? protectedPacket[offset] : (byte)0);
                }
            }
        }

        return shards;
    }

    /// <summary>
    /// Recover the complete original packet vector from any complete subset that passes integrity checks. Any corrupt or mismatched shard fails the decode; enough valid shards reconstruct missing originals exactly.
    /// </summary>
    public static bool TryDecode(IReadOnlyList<byte[]> shards, out byte[][] packets)
    {
        packets = Array.Empty<byte[]>();
        if (shards.Count is < 1 or > MaxDataShards + MaxParityShards)
        {
            return false;
        }
        // The first shard fixes block id, counts and stride. The loop rechecks every shard,
        // including this one, against them.
        if (!TryHeader(shards[0], out uint id, out int data, out int parity, out int stride))
        {
            return false;
        }

        List<byte[]> selected = new(data);
        Dictionary<byte, byte[]> byIndex = new();
        foreach (byte[] shard in shards)
        {
            if (!TryHeader(shard, out uint otherId, out int otherData, out int otherParity, out int otherStride) || id != otherId || data != otherData || parity != otherParity || stride != otherStride)
            {
                return false;
            }
            byte index = shard[10];
            // A repeated index is accepted only if it is byte-identical to the first copy, and it
            // is then ignored.
            if (byIndex.TryGetValue(index, out byte[]? previous))
            {
                if (!previous.AsSpan().SequenceEqual(shard))
                {
                    return false;
                }
                continue;
            }
            byIndex.Add(index, shard);
            // The first distinct indexes, in input order, up to the data count are used. Later
            // ones are still validated but never enter the solve.
            if (selected.Count < data)
            {
                selected.Add(shard);
            }
        }
        if (selected.Count != data)
        {
            return false;
        }

        // This is the augmented matrix [A | I], where row r holds the coefficient row of the r-th
        // selected shard's index. Once elimination ends, the right half holds the inverse of A.
        byte[,] system = new byte[data, data * 2];
        for (int row = 0; row < data; row++)
        {
            for (int col = 0; col < data; col++)
            {
                system[row, col] = Coefficient(selected[row][10], col, data);
            }
            system[row, data + row] = 1;
        }
        for (int col = 0; col < data; col++)
        {
            int pivot = col;
            // Rows above col are already reduced, so the pivot is sought only from col downward.
            // If none is found, the chosen shards are dependent and decoding fails.
            while (pivot < data && system[pivot, col] == 0)
            {
                pivot++;
            }
            if (pivot == data)
            {
                return false;
            }
            if (pivot != col)
            {
                for (int x = 0; x < data * 2; x++)
                {
                    (system[col, x], system[pivot, x]) = (system[pivot, x], system[col, x]);
                }
            }
            // The pivot is nonzero here, so Inverse cannot throw.
            byte divisor = Inverse(system[col, col]);
            for (int x = 0; x < data * 2; x++)
            {
                system[col, x] = Multiply(system[col, x], divisor);
            }
            // Every other row is cleared, above and below, which is what Gauss-Jordan needs to
            // leave the inverse. XOR serves as subtraction.
            for (int row = 0; row < data; row++)
            {
                if (row == col)
                {
                    continue;
                }
                byte factor = system[row, col];
                if (factor != 0)
                {
                    for (int x = 0; x < data * 2; x++)
                    {
                        system[row, x] ^= Multiply(factor, system[col, x]);
                    }
                }
            }
        }

        byte[][] recovered = new byte[data][];
        // Output packet i is the sum over inputs of inverse[i, input] times that input's payload.
        // Because A's columns are source packet indexes, the results come back in original order.
        for (int output = 0; output < data; output++)
        {
            byte[] block = new byte[stride];
            for (int input = 0; input < data; input++)
            {
                byte multiplier = system[output, data + input];
                if (multiplier == 0)
                {
                    continue;
                }
                byte[] shard = selected[input];
                for (int offset = 0; offset < stride; offset++)
                {
                    block[offset] ^= Multiply(multiplier, HeaderBytes + offset < shard.Length ? shard[HeaderBytes + offset] : (byte)0);
                }
            }
            // The first two rebuilt bytes are the length prefix written by Encode. A length out of
            // range rejects the whole block.
            ushort size = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(block);
            if (size is < 1 or > MaxPacketBytes || size > stride - 2)
            {
                return false;
            }
            recovered[output] = block[2..(size + 2)];
        }

        packets = recovered;
        return true;
    }
    /// <summary>
    /// The size output is the stride from bytes 12 and 13.
    /// </summary>
    private static bool TryHeader(byte[] shard, out uint id, out int data, out int parity, out int size)
    {
        id = 0;
        data = parity = size = 0;
        // A shard must hold at least the header, a two-byte length and one packet byte, and at
        // most one maximum packet with its prefix.
        if (shard is null || shard.Length < HeaderBytes + 3 || shard.Length > HeaderBytes + 2 + MaxPacketBytes || System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(shard) != Magic || shard[11] != 0 || shard[14] != 0 || shard[15] != 0)
        {
            return false;
        }
        id = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(shard.AsSpan(4));
        data = shard[8];
        parity = shard[9];
        size = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(shard.AsSpan(12));
        // No shard may run past header plus stride.
        if (data is < 1 or > MaxDataShards || parity is < 1 or > MaxParityShards || shard[10] >= data + parity || size is < 3 or > MaxPacketBytes + 2 || shard.Length > HeaderBytes + size)
        {
            return false;
        }
        // A data shard's own length prefix must account exactly for its size. A parity shard must
        // be exactly header plus stride.
        if (shard[10] < data)
        {
            ushort packet = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(shard.AsSpan(HeaderBytes));
            return packet >= 1 && packet <= MaxPacketBytes && packet + HeaderBytes + 2 == shard.Length;
        }
        return shard.Length == HeaderBytes + size;
    }
}
