/*
 * Builds the CRC of two joined inputs from their separate CRCs. It advances crc1 over len2 zero
 * bytes with 32×32 GF(2) matrices, one uint per column, and then XORs in crc2.
 */
namespace DallaBex;

/// <summary>
/// Zlib crc32_combine algorithm for IEEE 802.3 CRC-32 (zlib / Ionic.Crc.CRC32 compatible).
/// CRC(prefix.Concat(suffix)) = Combine(CRC(prefix), CRC(suffix), suffix.LongLength).
/// </summary>
internal static class LorrovexIeeeCrc32Combine
{
    private const int Gf2Dim = 32;
    private const uint IeeePoly = 0xEDB88320u;

    internal static uint Combine(uint crc1, uint crc2, long len2)
    {
        // An empty or negative-length suffix leaves the CRC unchanged.
        if (len2 <= 0)
        {
            return crc1;
        }

        Span<uint> even = stackalloc uint[Gf2Dim];
        Span<uint> odd = stackalloc uint[Gf2Dim];

        // This is the operator for one zero bit: column 0 is the polynomial, and column n moves
        // bit n to bit n-1. Two squarings give the 2-bit and 4-bit operators, and the first
        // squaring in the loop gives the 1-byte operator.
        odd[0] = IeeePoly;
        uint row = 1;
        for (var n = 1; n < Gf2Dim; n++)
        {
            odd[n] = row;
            row <<= 1;
        }

        Square(even, odd);
        Square(odd, even);
        var crc = crc1;
        var len = len2;
        do
        {
            Square(even, odd);
            // Each squaring doubles the byte count, and the operator is applied where len's
            // matching bit is set; for example, len2 5 applies the 1-byte and 4-byte operators.
            if ((len & 1) != 0)
            {
                crc = Times(even, crc);
            }

            len >>= 1;
            if (len == 0)
            {
                break;
            }

            Square(odd, even);
            if ((len & 1) != 0)
            {
                crc = Times(odd, crc);
            }

            len >>= 1;
        }
        while (len != 0);

        return crc ^ crc2;
    }

    private static uint Times(ReadOnlySpan<uint> mat, uint vec)
    {
        uint sum = 0;
        var i = 0;
        while (vec != 0)
        {
            if ((vec & 1) != 0)
            {
                sum ^= mat[i];
            }

            vec >>= 1;
            i++;
        }

        return sum;
    }

    private static void Square(Span<uint> square, ReadOnlySpan<uint> mat)
    {
        for (var n = 0; n < Gf2Dim; n++)
        {
            square[n] = Times(mat, mat[n]);
        }
    }
}
