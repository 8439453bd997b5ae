namespace TalreVio.IO;

using ValmeDor.IO;

/// <summary>Adapts synchronous <see cref="ILorrovexReadOnlyFilePort"/> for async callers (tests/simulation).</summary>
public sealed class LorrovexDelegatingAsyncReadOnlyFilePort : ILorrovexAsyncReadOnlyFilePort
{
    /// <summary>
    /// The inner wire-layer port does the async wrapping, and this type only exposes it under the
    /// Lorrovex interface.
    /// </summary>
    private readonly DelegatingAsyncReadOnlyFileStreamPort _inner;

    public LorrovexDelegatingAsyncReadOnlyFilePort(ILorrovexReadOnlyFilePort inner)
    {
        ArgumentNullException.ThrowIfNull(inner);
        _inner = new DelegatingAsyncReadOnlyFileStreamPort(inner);
    }

    /// <summary>
    /// Errors from the inner port are passed through as they are, without the MDB_* code remapping
    /// the other ports apply.
    /// </summary>
    public Task<Result<FileStream>> TryOpenReadStreamAsync(string path, CancellationToken cancellationToken = default) =>
        _inner.TryOpenReadStreamAsync(path, cancellationToken);
}
