using DallaBex.IO;

namespace DallaBex.Security;

/// <summary>
/// Buffers a new logical primary in memory and seals it with MENC at commit time.
/// </summary>
internal sealed class EncryptingAtomicStreamReplace : IAtomicStreamReplace
{
    private readonly AtRestEncryptingFileAccessPort _owner;
    private readonly string _path;
    private readonly MemoryStream _stream = new();
    private bool _committed;

    internal EncryptingAtomicStreamReplace(AtRestEncryptingFileAccessPort owner, string path)
    {
        _owner = owner;
        _path = path;
    }

    public Stream Stream => _stream;

    /// <summary>
    /// Nothing touches the file until Commit, because all bytes stay in memory until then.
    /// </summary>
    public bool PreservesExistingFileUntilCommit => true;

    /// <summary>
    /// Repeated commits are no-ops; the whole buffered image is sealed and written atomically once.
    /// </summary>
    public void Commit()
    {
        if (_committed)
            return;

        _owner.WriteAllBytesAtomic(_path, _stream.ToArray());
        _committed = true;
    }

    public void Dispose() => _stream.Dispose();
}
