/*
 * Presents one volume whose synchronous members forward to a synchronous file port and whose
 * Task-returning members forward to an asynchronous file port, with no logic or shared state
 * between them. Both ports are fixed at construction, and the volume always reports that it offers
 * asynchronous persistence. LorrovexRandomAccessVolumes picks this type when a port implements
 * both interfaces, passing the same object for both fields. Calls can come in any order, because
 * each member forwards exactly one call.
 */
namespace DallaBex.IO;

/// <summary>
/// Combines a genuine synchronous adapter with a genuine asynchronous adapter over the same
/// underlying whole-file access port.
/// </summary>
internal sealed class DualFileAccessVolume : IRandomAccessVolume
{
    /// <summary>
    /// Target of every synchronous member: existence checks, whole reads, atomic whole-file writes,
    /// appends, deletes and length queries.
    /// </summary>
    private readonly IFileAccessPort _sync;
    /// <summary>
    /// Target of every Task-returning member; each cancellation token is passed through unchanged.
    /// </summary>
    private readonly IAsyncFileAccessPort _async;

    internal DualFileAccessVolume(IFileAccessPort sync, IAsyncFileAccessPort @async)
    {
        // Both checks run here so a missing port fails when the volume is built rather than on the
        // first forwarded call.
        ArgumentNullException.ThrowIfNull(sync);
        ArgumentNullException.ThrowIfNull(@async);
        _sync = sync;
        _async = @async;
    }

    /// <inheritdoc />
    public bool OffersAsyncPersistence => true;

    /// <inheritdoc />
    public bool FileExists(string path) => _sync.FileExists(path);

    /// <inheritdoc />
    public byte[] ReadAllBytes(string path) => _sync.ReadAllBytes(path);

    /// <inheritdoc />
    public void WriteAllBytesAtomic(string path, ReadOnlyMemory<byte> content) =>
        _sync.WriteAllBytesAtomic(path, content);

    /// <inheritdoc />
    public void AppendAllBytes(string path, ReadOnlyMemory<byte> data) =>
        _sync.AppendAllBytes(path, data);

    /// <inheritdoc />
    public void DeleteFileIfExists(string path) => _sync.DeleteFileIfExists(path);

    /// <inheritdoc />
    public long GetFileLengthBytes(string path) => _sync.GetFileLengthBytes(path);

    /// <inheritdoc />
    public Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken = default) =>
        _async.FileExistsAsync(path, cancellationToken);

    /// <inheritdoc />
    public Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken = default) =>
        _async.ReadAllBytesAsync(path, cancellationToken);

    /// <inheritdoc />
    public Task WriteAllBytesAtomicAsync(
        string path,
        ReadOnlyMemory<byte> content,
        CancellationToken cancellationToken = default
    ) => _async.WriteAllBytesAtomicAsync(path, content, cancellationToken);

    /// <inheritdoc />
    public Task AppendAllBytesAsync(
        string path,
        ReadOnlyMemory<byte> data,
        CancellationToken cancellationToken = default
    ) => _async.AppendAllBytesAsync(path, data, cancellationToken);

    /// <inheritdoc />
    public Task DeleteFileIfExistsAsync(string path, CancellationToken cancellationToken = default) =>
        _async.DeleteFileIfExistsAsync(path, cancellationToken);

    /// <inheritdoc />
    public Task<long> GetFileLengthBytesAsync(string path, CancellationToken cancellationToken = default) =>
        _async.GetFileLengthBytesAsync(path, cancellationToken);
}
