/*
 * Exposes a path on the owning port as an async random-access session. Writes go straight to the
 * owner's unflushed write, so they become durable only through FlushDataDurableAsync. DisposeAsync
 * does nothing, because the session holds no resources of its own.
 */
using DallaBex.IO;

namespace DallaBex.Security;

/// <summary>
/// Async random-access session for paged encrypted streaming replace.
/// </summary>
internal sealed class EncryptedAsyncRandomAccessWriteSession : IAsyncRandomAccessWriteSession
{
    private readonly AtRestEncryptingFileAccessPort _owner;
    private readonly string _path;

    internal EncryptedAsyncRandomAccessWriteSession(AtRestEncryptingFileAccessPort owner, string path)
    {
        _owner = owner;
        _path = path;
    }

    public ValueTask WriteAsync(long offset, ReadOnlyMemory<byte> data,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once before the synchronous write. After that the write cannot
        // be cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        _owner.WriteAtUnflushed(_path, offset, data.Span);
        return ValueTask.CompletedTask;
    }

    public void SetLength(long length) => _owner.SetFileLength(_path, length);

    public ValueTask FlushDataDurableAsync(CancellationToken cancellationToken = default) =>
        new(_owner.FlushDataDurableAsync(_path, cancellationToken));

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
