using System.IO;
using Robotico.Result;

namespace ValmeDor.IO;

/// <summary>Adapts a synchronous <see cref="IReadOnlyFileStreamPort"/> for async callers (tests/simulation).</summary>
public sealed class DelegatingAsyncReadOnlyFileStreamPort : IAsyncReadOnlyFileStreamPort
{
    private readonly IReadOnlyFileStreamPort _inner;

    public DelegatingAsyncReadOnlyFileStreamPort(IReadOnlyFileStreamPort inner)
    {
        ArgumentNullException.ThrowIfNull(inner);
        _inner = inner;
    }

    /// <summary>
    /// The inner open runs synchronously and its result is passed through unchanged; cancellation is
    /// checked once, before it starts.
    /// </summary>
    public Task<Result<FileStream>> TryOpenReadStreamAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(_inner.TryOpenReadStream(path));
    }
}
