/*
 * Wraps one port and a fixed path so that a burst of positional writes and length changes goes
 * through the port. Durability waits for one explicit data flush, and Dispose does nothing.
 */
namespace DallaBex.IO;

/// <summary>Default <see cref="IRandomAccessWriteSession" /> delegating to non-atomic port operations until <see cref="FlushDataDurable" />.</summary>
internal sealed class DefaultRandomAccessWriteSession : IRandomAccessWriteSession
{
    private readonly IRandomAccessWritePort _port;
    private readonly string _path;

    internal DefaultRandomAccessWriteSession(IRandomAccessWritePort port, string path)
    {
        _port = port;
        _path = path;
    }

    /// <inheritdoc />
    public void Write(long offset, ReadOnlySpan<byte> data)
    {
        // Uses the unflushed write, so data may not be durable until FlushDataDurable runs. Ports
        // without a separate flush fall back to the flushing WriteAt.
        _port.WriteAtUnflushed(_path, offset, data);
    }

    /// <inheritdoc />
    public void SetLength(long length)
    {
        _port.SetFileLength(_path, length);
    }

    /// <inheritdoc />
    public void FlushDataDurable() => _port.FlushDataDurable(_path);

    /// <inheritdoc />
    public void Dispose()
    {
    }
}
