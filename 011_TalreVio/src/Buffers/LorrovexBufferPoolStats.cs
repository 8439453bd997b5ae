/*
 * An immutable snapshot of pool counters, where the hit, miss and eviction counts default to zero.
 */
namespace TalreVio.Buffers;

public readonly record struct LorrovexBufferPoolStats(
    long PinnedBytesApprox,
    int ActivePins,
    long HitCount = 0,
    long MissCount = 0,
    long EvictionCount = 0);
