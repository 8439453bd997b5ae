namespace TalreVio;

public static class LorrovexSlabV2Limits
{
    /// <summary>
    /// 16 &lt;&lt; 20 = 16,777,216 bytes (16 MiB). The same cap applies to UTF-8, binary,
    /// BigInteger, WKB and NdArray bodies.
    /// </summary>
    public const int MaxUtf8ByteLength = 16 << 20;

    public const int MaxBinaryByteLength = 16 << 20;

    public const int MaxBigIntegerByteLength = 16 << 20;

    public const int MaxGeometryWkbByteLength = 16 << 20;

    public const int MaxQuantityUnitUtf8ByteLength = 256;

    /// <summary>Per-value cap on the total byte length of a packed <c>[NdArray]</c> body (alignment prefix, shape ints, elements).</summary>
    public const int MaxNdArrayBodyByteLength = 16 << 20;

    public const int MaxNdArrayRank = 4;
}
