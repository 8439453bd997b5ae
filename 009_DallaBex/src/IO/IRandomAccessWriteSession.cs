/*
 * Synchronous session that writes bytes at offsets, resizes, and durably flushes data until
 * disposed.
 */
using System;

namespace DallaBex.IO;

public interface IRandomAccessWriteSession : IDisposable
{
    void Write(long offset, ReadOnlySpan<byte> data);

    void SetLength(long length);

    void FlushDataDurable();
}
