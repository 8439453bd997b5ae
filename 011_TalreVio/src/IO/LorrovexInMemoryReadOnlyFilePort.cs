/*
 * Serves read streams from a caller-supplied path-to-bytes dictionary through the wire-layer
 * in-memory port, then rewrites its error codes and not-found message into MDB_* engine form.
 */
namespace TalreVio.IO;

using ValmeDor.IO;

/// <summary>Serves read-only streams from byte arrays for deterministic tests and simulation.</summary>
public sealed class LorrovexInMemoryReadOnlyFilePort : ILorrovexReadOnlyFilePort
{
    private readonly InMemoryReadOnlyFileStreamPort _inner;

    public LorrovexInMemoryReadOnlyFilePort(Dictionary<string, byte[]> storage)
    {
        ArgumentNullException.ThrowIfNull(storage);
        _inner = new InMemoryReadOnlyFileStreamPort(storage);
    }

    public Result<FileStream> TryOpenReadStream(string path) =>
        ValmeDorIoErrorMap.Remap(_inner.TryOpenReadStream(path));
}
