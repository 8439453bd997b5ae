namespace DallaBex.IO;

/// <summary>Synchronous positional access to a single file on the primary database volume.</summary>
public interface IRandomAccessWritePort
{
    /// <summary>
    /// Overwrites bytes at <paramref name="offset" /> in place and flushes so the write is durable
    /// before the call returns. Per-call durability keeps the primary file self-validating on the
    /// read path at all times: a standalone writer must never leave visible writes unflushed behind
    /// a fresh CRC. Use <see cref="WriteAtUnflushed"/> plus <see cref="FlushDataDurable"/> for
    /// combined-flush batches whose CRC lands after the body write.
    /// </summary>
    void WriteAt(string path, long offset, ReadOnlySpan<byte> data);

    /// <summary>Sets the logical length of the file (truncate or extend through zero fill).</summary>
    void SetFileLength(string path, long length);

    /// <summary>
    /// Writes bytes at <paramref name="offset" /> without flushing. Default delegates to
    /// <see cref="WriteAt"/> for ports without a separable flush primitive.
    /// </summary>
    void WriteAtUnflushed(string path, long offset, ReadOnlySpan<byte> data)
    {
        // Falling back to WriteAt means each write is flushed on its own; batching then costs one
        // flush per write instead of one per batch, but the order of writes is kept.
        WriteAt(path, offset, data);
    }

    /// <summary>
    /// Flushes buffered data writes to durable storage (data only; the non-atomic equivalent of
    /// <c>RandomAccess.FlushToDisk</c>). Default is a no-op for ports without a separable flush
    /// primitive.
    /// </summary>
    void FlushDataDurable(string path)
    {
    }

    /// <summary>Opens one positional write session for a related burst of writes.</summary>
    IRandomAccessWriteSession OpenWrite(string path) => new DefaultRandomAccessWriteSession(this, path);

    /// <summary>Opens one asynchronous positional write session for a related burst of writes.</summary>
    IAsyncRandomAccessWriteSession OpenWriteAsync(string path) =>
        new SyncOverAsyncRandomAccessWriteSession(OpenWrite(path));
}
