/*
 * Holds the shared state of the at-rest encryption port and implements its async whole-file
 * operations. There are three cleartext snapshots and three page caches, one of each for the
 * primary, the index-catalog sidecar and the B-tree sidecar, and _clearCacheLock guards them. The
 * async methods mirror the synchronous ones: they await inner async I/O outside the lock and fall
 * back to the synchronous method when the inner port offers no async capability.
 */
using System.Threading.Tasks;
using DallaBex.IO;

namespace DallaBex.Security;

// Wraps an IFileAccessPort so the primary file, the journal and the index-catalog and B-tree sidecars
// reach disk encrypted. Read/write/append mediated here; other paths delegate to the injected inner backend.
internal sealed partial class AtRestEncryptingFileAccessPort : IFileAccessPort, IAsyncFileAccessPort, IRandomAccessVolume, IRandomAccessFilePort, IRandomAccessWritePort, IAtomicStreamWritePort, IV3PrimaryAppendInPlaceFileAccess, IJournalGroupCommitFileAccess
{
    /// <summary>
    /// This is the required backend that every operation finally reaches. The nullable fields are
    /// this same object cast to optional interfaces, and each is null when the backend lacks that
    /// interface.
    /// </summary>
    private readonly IFileAccessPort _inner;
    private readonly IAsyncFileAccessPort? _innerAsync;
    private readonly IRandomAccessFilePort? _innerRandom;
    /// <summary>
    /// Full path of the primary; the journal and both sidecar paths are derived from it on every
    /// check.
    /// </summary>
    private readonly string _primaryPath;
    private readonly LorrovexAtRestEncryptionContext _context;
    /// <summary>
    /// Guards the snapshot fields and the page caches; methods ending in Unlocked assume it is
    /// held.
    /// </summary>
    private readonly Lock _clearCacheLock = new();
    /// <summary>
    /// Whole-file cleartext snapshots, where null means not yet built or invalidated. Page writes
    /// and length changes set them to null, while atomic writes set them to a copy of the written
    /// content.
    /// </summary>
    private byte[]? _cachedPrimaryClear;
    private byte[]? _cachedIndexClear;
    private byte[]? _cachedBtreeClear;
    /// <summary>
    /// One page cache each for the primary and the two sidecars. Each binds a header once a paged
    /// file is recognised, and later calls use that header for lengths and page I/O.
    /// </summary>
    private readonly LorrovexEncryptedPrimaryPageCache _pages = new();
    private readonly LorrovexEncryptedPrimaryPageCache _indexPages = new();
    private readonly LorrovexEncryptedPrimaryPageCache _btreePages = new();
    private readonly IRandomAccessWritePort? _innerWrite;
    private readonly IJournalGroupCommitFileAccess? _innerJournal;

    public Task<bool> FileExistsAsync(string path, System.Threading.CancellationToken cancellationToken = default)
    {
        // Uses the inner async port when present; otherwise wraps the synchronous check in a
        // completed task.
        if (_innerAsync is not null)
        {
            return _innerAsync.FileExistsAsync(path, cancellationToken);
        }

        return Task.FromResult(FileExists(path));
    }

    public async Task<byte[]> ReadAllBytesAsync(string path, System.Threading.CancellationToken cancellationToken = default)
    {
        if (IsPrimary(path))
        {
            lock (_clearCacheLock)
            {
                var cached = _cachedPrimaryClear;
                if (cached is not null)
                {
                    return cached;
                }
            }

            if (_innerRandom is not null)
            {
                // Decryption runs outside the lock; a concurrent reader may materialize too, and
                // a write may land meanwhile, so the result is not stored as the snapshot.
                var opened = await _pages.MaterializeAsync(_inner, _innerRandom, path, _context, cancellationToken).ConfigureAwait(false);
                lock (_clearCacheLock)
                {
                    // Prefer a snapshot that appeared while awaiting, as it reflects the latest
                    // stored state.
                    return _cachedPrimaryClear ?? opened;
                }
            }

            // The async page path is used only with a random-read inner port. Otherwise
            // EnsurePrimaryClear builds and caches the snapshot synchronously.
            return EnsurePrimaryClear();
        }

        // For a sidecar, the cached snapshot or the paged page cache is chosen under the lock.
        // Materialization is then awaited after the lock is released, and it needs a random-read
        // port.
        if (IsIndexSidecar(path) || IsBtreeSidecar(path))
        {
            LorrovexEncryptedPrimaryPageCache? pages = null;
            lock (_clearCacheLock)
            {
                var cached = IsIndexSidecar(path) ? _cachedIndexClear : _cachedBtreeClear;
                if (cached is not null)
                {
                    return cached;
                }

                if (_innerRandom is not null && TryUsePagedSidecarUnlocked(path))
                {
                    pages = SidecarPages(path);
                }
            }

            if (pages is not null)
            {
                // This materialized result is returned without being stored as the sidecar
                // snapshot.
                return await pages.MaterializeAsync(_inner, _innerRandom, path, _context, cancellationToken).ConfigureAwait(false);
            }
        }

        // The remaining cases, including non-paged sidecars, read raw bytes asynchronously. As in
        // ReadAllBytes, journals and encrypted sidecars are then opened with the codec.
        if (_innerAsync is not null)
        {
            var raw = await _innerAsync.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            if (IsJournal(path))
            {
                return LorrovexAtRestEncryptionCodec.OpenJournalFile(raw, _context);
            }

            if ((IsIndexSidecar(path) || IsBtreeSidecar(path)) && LorrovexAtRestEncryptionCodec.IsEncryptedPrimary(raw))
            {
                return LorrovexAtRestEncryptionCodec.OpenPrimary(raw, _context);
            }

            return raw;
        }

        return ReadAllBytes(path);
    }

    public async Task WriteAllBytesAtomicAsync(string path, System.ReadOnlyMemory<byte> content, System.Threading.CancellationToken cancellationToken = default)
    {
        // With an inner async port, sealing and the cache refresh run under the lock and only the
        // inner write is awaited. Without one, the synchronous WriteAllBytesAtomic does all of it.
        if (_innerAsync is not null)
        {
            if (IsPrimary(path))
            {
                byte[] sealed_;
                lock (_clearCacheLock)
                {
                    // The sealed bytes are kept in a local because a C# lock block cannot contain
                    // an await, so the inner write happens after the lock is released.
                    sealed_ = LorrovexAtRestPagedPrimary.Seal(content.Span, _context, 65536);
                    _cachedPrimaryClear = content.ToArray();
                    _pages.ResetFromCleartext(content.Span, _context);
                    _pages.MarkClean();
                }

                await _innerAsync.WriteAllBytesAtomicAsync(path, sealed_, cancellationToken).ConfigureAwait(false);
                return;
            }

            if (IsJournal(path))
            {
                // Journal files are sealed whole by the journal codec, not in the paged format.
                await _innerAsync.WriteAllBytesAtomicAsync(path, LorrovexAtRestEncryptionCodec.SealJournalFileFromCleartext(content.Span, _context), cancellationToken).ConfigureAwait(false);
                return;
            }

            if (IsIndexSidecar(path) || IsBtreeSidecar(path))
            {
                byte[] sealed_;
                lock (_clearCacheLock)
                {
                    var cache = SidecarPages(path);
                    sealed_ = LorrovexAtRestPagedPrimary.Seal(content.Span, _context, 65536);
                    cache.ResetFromCleartext(content.Span, _context);
                    cache.MarkClean();
                    AssignSidecarClearUnlocked(path, content.ToArray());
                }

                await _innerAsync.WriteAllBytesAtomicAsync(path, sealed_, cancellationToken).ConfigureAwait(false);
                return;
            }

            await _innerAsync.WriteAllBytesAtomicAsync(path, content, cancellationToken).ConfigureAwait(false);
            return;
        }

        WriteAllBytesAtomic(path, content);
    }

    public async Task AppendAllBytesAsync(string path, System.ReadOnlyMemory<byte> data, System.Threading.CancellationToken cancellationToken = default)
    {
        if (_innerAsync is not null)
        {
            if (IsJournal(path))
            {
                // Each journal append is sealed as one line before the inner async append receives
                // it.
                await AtRestEncryptingJournalIo
                    .AppendSealedLineAsync(
                        (p, m, ct) => _innerAsync.AppendAllBytesAsync(p, m, ct),
                        _context,
                        path,
                        data,
                        cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            await _innerAsync.AppendAllBytesAsync(path, data, cancellationToken).ConfigureAwait(false);
            return;
        }

        AppendAllBytes(path, data);
    }

    /// <summary>
    /// Invalidation runs synchronously before the delete task is returned, so the caches are
    /// already cleared even if the caller never awaits.
    /// </summary>
    public Task DeleteFileIfExistsAsync(string path, System.Threading.CancellationToken cancellationToken = default)
    {
        if (IsPrimary(path))
        {
            InvalidatePrimaryClear();
        }
        else if (IsIndexSidecar(path) || IsBtreeSidecar(path))
        {
            InvalidateSidecarClear(path);
        }

        if (_innerAsync is not null)
        {
            return _innerAsync.DeleteFileIfExistsAsync(path, cancellationToken);
        }

        _inner.DeleteFileIfExists(path);
        return Task.CompletedTask;
    }

    public async Task<long> GetFileLengthBytesAsync(string path, System.Threading.CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        byte[] prefix;
        if (IsPrimary(path))
        {
            lock (_clearCacheLock)
            {
                if (_pages.TryGetV2Header(out var hdr))
                {
                    return hdr.CleartextLength;
                }
            }

            // Header probing needs both async length and async random reads. Otherwise the
            // synchronous GetFileLengthBytes handles the request, including its non-paged
            // fallback.
            if (_innerAsync is not null && _innerRandom is not null)
            {
                var onDisk = await _innerAsync.GetFileLengthBytesAsync(path, cancellationToken).ConfigureAwait(false);
                // An empty file skips the probe. A 10-byte file reads a 10-byte prefix and a
                // 4096-byte file reads 256 bytes, and no 22-byte minimum is checked here, so
                // TryReadHeader alone decides.
                if (onDisk > 0)
                {
                    prefix = new byte[(int)Math.Min(256L, onDisk)];
                    await _innerRandom.ReadAtAsync(path, 0, prefix, cancellationToken).ConfigureAwait(false);
                    if (LorrovexAtRestPagedPrimary.TryReadHeader(prefix, out var fileHeader))
                    {
                        if (!string.Equals(fileHeader.KeyId, _context.KeyId, StringComparison.Ordinal))
                        {
                            throw new LorrovexPersistenceException(
                                LorrovexPersistenceErrorCode.EncryptionKeyInvalid,
                                $"Encrypted primary key id '{fileHeader.KeyId}' does not match open options '{_context.KeyId}'.");
                        }

                        // Only the bind takes the lock; the I/O above ran without it.
                        lock (_clearCacheLock)
                        {
                            _pages.BindHeader(fileHeader);
                        }

                        return fileHeader.CleartextLength;
                    }
                }
            }

            // A non-paged primary, or one without async ports, falls back to the synchronous
            // method, which repeats the probe and may decrypt the whole file.
            return GetFileLengthBytes(path);
        }

        // Sidecars follow the same steps, using their own page cache and key-mismatch message.
        if (IsIndexSidecar(path) || IsBtreeSidecar(path))
        {
            lock (_clearCacheLock)
            {
                var cache = SidecarPages(path);
                if (cache.TryGetV2Header(out var hdr))
                {
                    return hdr.CleartextLength;
                }
            }

            if (_innerAsync is not null && _innerRandom is not null)
            {
                var onDisk = await _innerAsync.GetFileLengthBytesAsync(path, cancellationToken).ConfigureAwait(false);
                if (onDisk > 0)
                {
                    prefix = new byte[(int)Math.Min(256L, onDisk)];
                    await _innerRandom.ReadAtAsync(path, 0, prefix, cancellationToken).ConfigureAwait(false);
                    if (LorrovexAtRestPagedPrimary.TryReadHeader(prefix, out var fileHeader))
                    {
                        if (!string.Equals(fileHeader.KeyId, _context.KeyId, StringComparison.Ordinal))
                        {
                            throw new LorrovexPersistenceException(
                                LorrovexPersistenceErrorCode.EncryptionKeyInvalid,
                                $"Encrypted sidecar key id '{fileHeader.KeyId}' does not match open options '{_context.KeyId}'.");
                        }

                        lock (_clearCacheLock)
                        {
                            SidecarPages(path).BindHeader(fileHeader);
                        }

                        return fileHeader.CleartextLength;
                    }
                }
            }

            return GetFileLengthBytes(path);
        }

        // Other paths report the on-disk length from the inner port.
        if (_innerAsync is not null)
        {
            return await _innerAsync.GetFileLengthBytesAsync(path, cancellationToken).ConfigureAwait(false);
        }

        return GetFileLengthBytes(path);
    }
}
