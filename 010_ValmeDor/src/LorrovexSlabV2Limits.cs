/*
 * Upper bounds for decoded slab v2 headers: 16 MiB (16,777,216 bytes) for UTF-8, binary,
 * big-integer, WKB and NDArray bodies, 256 bytes for quantity units, and rank 4.
 */
namespace ValmeDor;

/// <summary>Clamp thresholds for untrusted headers (decoder defense).</summary>
public static class LorrovexSlabV2Limits
{
    public const int MaxUtf8ByteLength = 16 * 1024 * 1024;
    public const int MaxBinaryByteLength = 16 * 1024 * 1024;
    public const int MaxBigIntegerByteLength = 16 * 1024 * 1024;
    public const int MaxGeometryWkbByteLength = 16 * 1024 * 1024;
    public const int MaxQuantityUnitUtf8ByteLength = 256;
    public const int MaxNdArrayBodyByteLength = 16 * 1024 * 1024;
    public const int MaxNdArrayRank = 4;
}
