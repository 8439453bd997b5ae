/*
 * Async session that writes bytes at explicit offsets, resizes its target, flushes data durably,
 * and ends with DisposeAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DallaBex.IO;

public interface IAsyncRandomAccessWriteSession : IAsyncDisposable
{
    ValueTask WriteAsync(long offset, ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default);

    void SetLength(long length);

    ValueTask FlushDataDurableAsync(CancellationToken cancellationToken = default);
}
