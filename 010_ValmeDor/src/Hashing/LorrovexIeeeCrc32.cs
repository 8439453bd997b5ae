namespace ValmeDor.Hashing;

/// <summary>
/// IEEE 802.3 CRC-32 suitable for Lorrovex framed <see cref="ValmeDorType.Binary"/> payloads.
/// </summary>
public static class LorrovexIeeeCrc32
{
    /// <summary>
    /// The lookup table is built once, when the type is first used, and all threads share it.
    /// </summary>
    private static readonly uint[] Table = BuildTable();

    /// <summary>CRC-32 remainder accumulation (initial remainder is typically <see cref="uint.MaxValue"/> per IEEE registers).</summary>
    public static uint Accumulate(uint remainder, ReadOnlySpan<byte> data)
    {
        uint crc = remainder;
        foreach (byte b in data)
        {
            crc = Table[((int)crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        return crc;
    }

    /// <summary>Final CRC-32 from fresh register (<see cref="uint.MaxValue"/> preset, final XOR inversion of CRC register).</summary>
    public static uint Compute(ReadOnlySpan<byte> data)
    {
        uint register = uint.MaxValue;
        foreach (byte b in data)
        {
            register = Table[((int)register ^ b) & 0xFF] ^ (register >> 8);
        }

        return ~register;
    }

    /// <summary>
    /// Each entry is its index shifted right through eight bit steps with the reflected polynomial
    /// 0xEDB88320, giving the standard reflected CRC-32 table.
    /// </summary>
    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (int i = 0; i < table.Length; i++)
        {
            uint c = (uint)i;
            for (int k = 0; k < 8; k++)
            {
                if ((c & 1) != 0)
                {
                    c = 0xEDB88320u ^ (c >> 1);
                }
                else
                {
                    c >>= 1;
                }
            }

            table[i] = c;
        }

        return table;
    }
}
