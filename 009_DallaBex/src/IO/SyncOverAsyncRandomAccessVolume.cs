/*
 * Adapts between the synchronous and asynchronous file and write-session contracts, one class in
 * each direction. One class blocks on an async file port so sync callers can use it. The other
 * wraps a sync write session and gives async callers ValueTasks that are already complete. Neither
 * class keeps any state beyond the object it wraps.
 */
using DallaBex.Internal;

namespace DallaBex.IO;

// Sync-over-async bridge: exposes an IAsyncFileAccessPort through the synchronous file-access surface by
// blocking on each call; the async members forward unchanged.
internal sealed class SyncOverAsyncRandomAccessVolume : IRandomAccessVolume, IFileAccessPort, IAsyncFileAccessPort
{
    readonly IAsyncFileAccessPort _inner;

    internal SyncOverAsyncRandomAccessVolume(IAsyncFileAccessPort inner)
    {
        ArgumentNullException.ThrowIfNull(inner);
        _inner = inner;
    }

    /// <summary>
    /// This is always true because the backing port is asynchronous, even when it is reached
    /// through the blocking members.
    /// </summary>
    public bool OffersAsyncPersistence => true;

    /// <summary>
    /// GetAwaiter().GetResult() blocks the calling thread and rethrows the original exception, not
    /// an AggregateException. The sync members pass no cancellation token, so these calls cannot be
    /// cancelled.
    /// </summary>
    public bool FileExists(string path) => _inner.FileExistsAsync(path).GetAwaiter().GetResult();
    public byte[] ReadAllBytes(string path) => _inner.ReadAllBytesAsync(path).GetAwaiter().GetResult();
    public void WriteAllBytesAtomic(string path, ReadOnlyMemory<byte> content) => _inner.WriteAllBytesAtomicAsync(path, content).GetAwaiter().GetResult();
    public void AppendAllBytes(string path, ReadOnlyMemory<byte> data) => _inner.AppendAllBytesAsync(path, data).GetAwaiter().GetResult();
    public void DeleteFileIfExists(string path) => _inner.DeleteFileIfExistsAsync(path).GetAwaiter().GetResult();
    public long GetFileLengthBytes(string path) => _inner.GetFileLengthBytesAsync(path).GetAwaiter().GetResult();

    public Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken = default) => _inner.FileExistsAsync(path, cancellationToken);
    public Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken = default) => _inner.ReadAllBytesAsync(path, cancellationToken);
    public Task WriteAllBytesAtomicAsync(string path, ReadOnlyMemory<byte> content, CancellationToken cancellationToken = default) => _inner.WriteAllBytesAtomicAsync(path, content, cancellationToken);
    public Task AppendAllBytesAsync(string path, ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default) => _inner.AppendAllBytesAsync(path, data, cancellationToken);
    public Task DeleteFileIfExistsAsync(string path, CancellationToken cancellationToken = default) => _inner.DeleteFileIfExistsAsync(path, cancellationToken);
    public Task<long> GetFileLengthBytesAsync(string path, CancellationToken cancellationToken = default) => _inner.GetFileLengthBytesAsync(path, cancellationToken);
}

// Bridges a synchronous IRandomAccessWriteSession as an IAsyncRandomAccessWriteSession.
// Each call completes synchronously.
internal sealed class SyncOverAsyncRandomAccessWriteSession(IRandomAccessWriteSession inner) : IAsyncRandomAccessWriteSession
{
    public ValueTask WriteAsync(long offset, ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        // The token is checked only before the write begins. Once inner.Write is running, it
        // finishes regardless of cancellation.
        cancellationToken.ThrowIfCancellationRequested();
        inner.Write(offset, data.Span);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// SetLength has no async form and goes straight to the inner session.
    /// </summary>
    public void SetLength(long length) => inner.SetLength(length);

    public ValueTask FlushDataDurableAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        inner.FlushDataDurable();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Disposing the adapter disposes the wrapped session, so the adapter owns it once constructed.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        inner.Dispose();
        return ValueTask.CompletedTask;
    }
}
