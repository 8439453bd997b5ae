/*
 * Streams a replacement primary through a paging encryptor into an inner atomic replace. Commit
 * runs its steps in order: it seals the tail page and patches the header, commits the inner
 * replace, and only then drops the owner's cached cleartext. A second Commit does nothing.
 */
using DallaBex.IO;

namespace DallaBex.Security;

/// <summary>
/// Bounded-memory MENC v2 streaming replace: pages are sealed as they are written.
/// </summary>
internal sealed class EncryptingPagedAtomicStreamReplace : IAtomicStreamReplace
{
    private readonly AtRestEncryptingFileAccessPort _owner;
    private readonly IAtomicStreamReplace _innerReplace;
    private readonly EncryptingPagedWriteStream _stream;
    private bool _committed;

    internal EncryptingPagedAtomicStreamReplace(AtRestEncryptingFileAccessPort owner,
        IAtomicStreamReplace innerReplace)
    {
        _owner = owner;
        _innerReplace = innerReplace;
        _stream = new EncryptingPagedWriteStream(innerReplace.Stream, owner.Context);
    }

    public Stream Stream => _stream;

    public bool PreservesExistingFileUntilCommit => _innerReplace.PreservesExistingFileUntilCommit;

    public void Commit()
    {
        if (_committed)
            return;

        // Finish has to run before the inner commit, or the committed file would lack its last
        // page and its final length.
        _stream.Finish();
        _innerReplace.Commit();
        _owner.InvalidatePrimaryClear();
        _committed = true;
    }

    public void Dispose()
    {
        _stream.Dispose();
        // Disposing the stream does not dispose the inner stream, so the inner replace is disposed
        // separately.
        _innerReplace.Dispose();
    }
}
