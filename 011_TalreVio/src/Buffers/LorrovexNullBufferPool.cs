/*
 * A stateless pool whose copies are plain ToArray calls. It reports a zero pin limit and all-zero
 * stats, inherits the interface's empty RecordResidentCopy, and can be reached only through the
 * shared Instance.
 */
namespace TalreVio.Buffers;

public sealed class LorrovexNullBufferPool : ILorrovexBufferPool {
    /// <summary>Shared stateless instance.</summary>
    public static LorrovexNullBufferPool Instance { get; } = new();

    private LorrovexNullBufferPool() { }

    /// <inheritdoc />
    public long MaxPinnedBytes => 0;

    /// <inheritdoc />
    public LorrovexBufferPoolStats GetStats() => default;

    /// <inheritdoc />
    public byte[] CopyBytes(ReadOnlySpan<byte> source) => source.ToArray();
}
