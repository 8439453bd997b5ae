namespace TalreVio.Buffers;

/// <summary>
/// 16L &lt;&lt; 20 = 16,777,216 bytes. The L suffix keeps the shift in long arithmetic.
/// </summary>
public static class LorrovexBufferPoolDefaults
{
    /// <summary>LIVE OPEN primary mapping: 16 MiB pinned-read budget (raw slab-v1 rows only; dirty overlays are designed exempt).</summary>
    public const long LiveOpenMaxPinnedBytes = 16L << 20;
}
