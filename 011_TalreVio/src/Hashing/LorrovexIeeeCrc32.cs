namespace TalreVio.Hashing;

/// <summary>IEEE 802.3 reflected CRC-32 — canonical implementation lives in <c>ValmeDor.Hashing.LorrovexIeeeCrc32</c>; this type is an API-compatible forwarder for <c>TalreVio</c> assemblies.</summary>
public static class LorrovexIeeeCrc32
{
    /// <summary>
    /// Passes through to the ValmeDor implementation, so checksums match what ValmeDor
    /// computes.
    /// </summary>
    public static uint Accumulate(uint remainder, ReadOnlySpan<byte> data)
        => ValmeDor.Hashing.LorrovexIeeeCrc32.Accumulate(remainder, data);

    public static uint Compute(ReadOnlySpan<byte> data)
        => ValmeDor.Hashing.LorrovexIeeeCrc32.Compute(data);
}
