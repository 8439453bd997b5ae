/*
 * Tracks whether page-image copies would fit in a fixed-size frame, but keeps no frames. Each copy
 * request or residency record counts as a hit when its length fits one frame and as a miss
 * otherwise, and the counters are updated under a single lock. Each copy is a fresh array.
 * MaxPinnedBytes reports frame count times frame length, while the stats always report zero pins
 * and zero evictions. Once Dispose has run, copy and record calls throw ObjectDisposedException.
 */
namespace TalreVio.Buffers;

public sealed record LorrovexBoundedClockBufferPoolOptions(int FrameCount, int FrameByteLength);

public sealed class LorrovexBoundedClockBufferPool : ILorrovexBufferPool, IDisposable {
    private readonly int _frameCount;
    private readonly int _frameByteLength;
    private readonly Lock _lock = new();
    private long _hits;
    private long _misses;
    private bool _disposed;

    public LorrovexBoundedClockBufferPool(LorrovexBoundedClockBufferPoolOptions options) {
        ArgumentNullException.ThrowIfNull(options);
        if (options.FrameCount <= 0 || options.FrameByteLength <= 0) {
            throw new ArgumentOutOfRangeException(nameof(options),
                "FrameCount and FrameByteLength must be positive.");
        }

        _frameCount = options.FrameCount;
        _frameByteLength = options.FrameByteLength;
    }

    /// <summary>
    /// The cast to long stops the product from overflowing int. For example, 65,536 frames of
    /// 65,536 bytes gives 4,294,967,296.
    /// </summary>
    public long MaxPinnedBytes => (long)_frameCount * _frameByteLength;

    public byte[] CopyBytes(ReadOnlySpan<byte> source) {
        return MaterializeCopy(source);
    }

    public void RecordResidentCopy(int byteLength) {
        using Lock.Scope scope = _lock.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A length equal to the frame size still counts as a hit.
        if (byteLength > _frameByteLength) {
            _misses++;
            return;
        }

        _hits++;
    }

    public LorrovexBufferPoolStats GetStats() {
        using Lock.Scope scope = _lock.EnterScope();
        return new LorrovexBufferPoolStats(
            PinnedBytesApprox: 0,
            ActivePins: 0,
            HitCount: _hits,
            MissCount: _misses,
            EvictionCount: 0);
    }

    /// <summary>Allocates an uninitialized copy outside the pool lock (avoids zero-fill memset).</summary>
    public byte[] MaterializeCopy(ReadOnlySpan<byte> source) {
        using (Lock.Scope scope = _lock.EnterScope()) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // An oversized source is counted as a miss and copied with ToArray while the lock is
            // still held.
            if (source.Length > _frameByteLength) {
                _misses++;
                return source.ToArray();
            }

            _hits++;
        }

        // The allocation and copy run after the lock is released, so large copies do not block
        // other callers. Skipping the zero fill is safe here because CopyTo overwrites every byte
        // of the array.
        byte[] copy = GC.AllocateUninitializedArray<byte>(source.Length);
        source.CopyTo(copy);
        return copy;
    }

    public void Dispose() => _disposed = true;
}
