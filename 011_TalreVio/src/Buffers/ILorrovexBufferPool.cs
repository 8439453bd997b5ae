namespace TalreVio.Buffers;

/// <summary>Provides stable byte access for persisted page materialization (v1: defensive copies on each pin).</summary>
public interface ILorrovexBufferPool {
    /// <summary>Upper bound on approximate bytes materialized/pinned concurrently (v1 null pool reports 0).</summary>
    long MaxPinnedBytes { get; }

    /// <summary>
    /// The null pool returns all-zero statistics.
    /// </summary>
    LorrovexBufferPoolStats GetStats();

    /// <summary>Defensive copy of <paramref name="source" />.</summary>
    byte[] CopyBytes(ReadOnlySpan<byte> source);

    /// <summary>Records residency of an already-copied resident page image. No bytes are copied or pinned.</summary>
    public void RecordResidentCopy(int byteLength) { }
}
