/*
 * Wraps a synchronous file access port so that it satisfies IRandomAccessVolume. Each synchronous
 * member passes straight through to the wrapped port. Each asynchronous member throws
 * InvalidOperationException instead, and OffersAsyncPersistence reports false so callers can keep
 * to the synchronous members.
 */
using ValmeDor.IO;

namespace DallaBex.IO;

internal sealed class AsyncOverSyncRandomAccessVolume : IRandomAccessVolume
{
    private readonly IFileAccessPort _inner;

    internal AsyncOverSyncRandomAccessVolume(IFileAccessPort inner)
    {
        ArgumentNullException.ThrowIfNull(inner);
        _inner = inner;
    }

    /// <summary>
    /// Callers should read this before choosing the async members, because on this type every one
    /// of them throws.
    /// </summary>
    public bool OffersAsyncPersistence => false;

    public bool FileExists(string path) => _inner.FileExists(path);

    public byte[] ReadAllBytes(string path) => _inner.ReadAllBytes(path);

    public void WriteAllBytesAtomic(string path, ReadOnlyMemory<byte> content) =>
        _inner.WriteAllBytesAtomic(path, content);

    public void AppendAllBytes(string path, ReadOnlyMemory<byte> data) => _inner.AppendAllBytes(path, data);

    public void DeleteFileIfExists(string path) => _inner.DeleteFileIfExists(path);

    public long GetFileLengthBytes(string path) => _inner.GetFileLengthBytes(path);

    /// <summary>
    /// The throw expression runs when the method is called, so the caller gets the exception at
    /// once rather than a faulted Task.
    /// </summary>
    public Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken = default) =>
        throw AsyncRequired();

    public Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken = default) =>
        throw AsyncRequired();

    public Task WriteAllBytesAtomicAsync(string path, ReadOnlyMemory<byte> content, CancellationToken cancellationToken = default) =>
        throw AsyncRequired();

    public Task AppendAllBytesAsync(string path, ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default) =>
        throw AsyncRequired();

    public Task DeleteFileIfExistsAsync(string path, CancellationToken cancellationToken = default) =>
        throw AsyncRequired();

    public Task<long> GetFileLengthBytesAsync(string path, CancellationToken cancellationToken = default) =>
        throw AsyncRequired();

    /// <summary>
    /// A new exception is built for each call; its message names the port interface a caller needs
    /// for async persistence.
    /// </summary>
    private static InvalidOperationException AsyncRequired() =>
        new(
            "Async persistence requires a file access port that implements IAsyncFileAccessPort (for example PhysicalFileAccess).");
}
