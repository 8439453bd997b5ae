using System;
using System.Threading;
using System.Threading.Tasks;
using ValmeDor.IO;

namespace DallaBex.IO;

/// <summary>
/// Persistence volume combining synchronous and asynchronous file access.
/// </summary>
public interface IRandomAccessVolume
    : IFileAccessPort,
        IAsyncFileAccessPort
{
    /// <summary>
    /// <see langword="true"/> when this volume offers asynchronous persistence.
    /// </summary>
    bool OffersAsyncPersistence { get; }
}

/// <summary>
/// Reads at absolute offsets; fills the whole destination span or memory.
/// </summary>
public interface IRandomAccessFilePort : IFileAccessPort
{
    void ReadAt(string path, long offset, Span<byte> destination);

    ValueTask ReadAtAsync(string path, long offset, Memory<byte> destination, CancellationToken cancellationToken = default);
}
