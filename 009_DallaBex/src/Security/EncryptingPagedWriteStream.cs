/*
 * Seals a cleartext stream into the paged MENC v2 layout on a seekable destination. The
 * constructor writes a header with length 0. Writes fill a one-page buffer, and each full page is
 * sealed with its zero-based index and appended. Finish seals any partial tail page, rewrites the
 * header with the final cleartext length, and returns the destination to its end. After Finish,
 * further writes throw. An empty stream yields only a header.
 */
namespace DallaBex.Security;

/// <summary>
/// Buffers one logical page of cleartext and writes sealed MENC v2 frames as pages fill.
/// </summary>
internal sealed class EncryptingPagedWriteStream : Stream
{
    private readonly Stream _dest;
    private readonly LorrovexAtRestEncryptionContext _context;
    private readonly int _pageSize;
    private readonly byte[] _page;
    /// <summary>
    /// Recorded so that Finish can check the rewritten header has exactly the same size as the
    /// placeholder it overwrites.
    /// </summary>
    private readonly int _headerBytes;

    private int _pageOffset;
    private long _clearLength;
    private bool _finished;
    /// <summary>
    /// Tracks the largest single write to the destination. It starts at the header size and grows
    /// with each sealed page.
    /// </summary>
    private int _maxSealedWrite;

    internal EncryptingPagedWriteStream(Stream dest, LorrovexAtRestEncryptionContext context,
        int pageSize = 65536)
    {
        ArgumentNullException.ThrowIfNull(dest);
        ArgumentNullException.ThrowIfNull(context);
        if (pageSize <= 0)
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument,
                "MENC page size must be positive.");
        if (!dest.CanSeek)
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InternalInvariant,
                "Streaming MENC replace requires a seekable staging stream so the header can be patched.");

        _dest = dest;
        _context = context;
        _pageSize = pageSize;
        _page = new byte[pageSize];

        // The length field is 0 for now, and Finish replaces it with the real cleartext length.
        byte[] header = LorrovexAtRestPagedPrimary.WriteHeader(context.KeyId, pageSize, 0L);
        _headerBytes = header.Length;
        _dest.Write(header);
        _maxSealedWrite = header.Length;
    }

    internal int MaxSealedWriteBytes => _maxSealedWrite;

    internal long CleartextLength => _clearLength;

    public override bool CanRead => false;

    /// <summary>
    /// Seeking is refused here even though the destination seeks, because page indexes depend on
    /// strictly sequential writes.
    /// </summary>
    public override bool CanSeek => false;

    public override bool CanWrite => !_finished;

    public override long Length => _clearLength;

    public override long Position
    {
        get => _clearLength;
        set => throw new NotSupportedException();
    }

    public override void Flush()
    {
    }

    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        Write(buffer.AsSpan(offset, count));
    }

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(_finished, this);

        while (!buffer.IsEmpty)
        {
            int space = _pageSize - _pageOffset;
            int take = Math.Min(space, buffer.Length);
            buffer[..take].CopyTo(_page.AsSpan(_pageOffset));
            _pageOffset += take;
            _clearLength += take;
            buffer = buffer[take..];

            // A page is sealed as soon as it fills. A stream whose length is an exact multiple of
            // the page size therefore leaves Finish with no tail to write.
            if (_pageOffset == _pageSize)
                FlushFullPage();
        }
    }

    internal void Finish()
    {
        if (_finished)
            return;

        if (_pageOffset > 0)
        {
            // Example with 65536-byte pages and 150000 bytes written: 18928 bytes are buffered,
            // and (150000 - 18928) / 65536 = 2, so the tail is the third page.
            int pageIndex = (int)((_clearLength - _pageOffset) / _pageSize);
            WriteSealedPage(_page.AsSpan(0, _pageOffset), pageIndex);
            _pageOffset = 0;
        }

        byte[] header = LorrovexAtRestPagedPrimary.WriteHeader(_context.KeyId, _pageSize, _clearLength);
        // The header must not change size, because the pages already follow it on the destination.
        if (header.Length != _headerBytes)
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InternalInvariant,
                "MENC v2 header size changed while streaming.");
        _dest.Seek(0, SeekOrigin.Begin);
        _dest.Write(header);
        // Returning to the end keeps the destination positioned after the last sealed page.
        _dest.Seek(0, SeekOrigin.End);
        _finished = true;
    }

    private void FlushFullPage()
    {
        // Called right after the buffer fills. With 131072 bytes written, 131072 / 65536 - 1 = 1,
        // which is the second page.
        int pageIndex = (int)(_clearLength / _pageSize - 1);
        WriteSealedPage(_page.AsSpan(0, _pageSize), pageIndex);
        _pageOffset = 0;
    }

    private void WriteSealedPage(ReadOnlySpan<byte> clear, int pageIndex)
    {
        byte[] sealedBytes = LorrovexAtRestPagedPrimary.SealPage(clear, _context, pageIndex);
        _maxSealedWrite = Math.Max(_maxSealedWrite, sealedBytes.Length);
        _dest.Write(sealedBytes);
    }
}
