/*
 * Implements the whole-file operations and routes each path by kind: primary, journal,
 * index-catalog sidecar, B-tree sidecar, or anything else. Primary and sidecar writes are sealed
 * in the paged format, and they leave the matching page cache reset and marked clean, together
 * with a fresh cleartext snapshot. Journal content is sealed per file or per line, and other paths
 * pass straight to the inner port. Reads run the other way: cached snapshots first, then paged
 * materialization, then codec opening of the raw bytes.
 */
using Robotico.Result;
using DallaBex.IO;

namespace DallaBex.Security;

internal sealed partial class AtRestEncryptingFileAccessPort
{
    public bool FileExists(string path) => _inner.FileExists(path);

    /// <summary>
    /// A missing or empty journal returns false. Otherwise the whole file is read and the codec
    /// inspects its first cleartext frame.
    /// </summary>
    internal bool JournalCleartextLooksPaged(string journalPath)
    {
        if (!_inner.FileExists(journalPath) || _inner.GetFileLengthBytes(journalPath) == 0)
        {
            return false;
        }

        return LorrovexAtRestEncryptionCodec.FirstCleartextFrameLooksPaged(_inner.ReadAllBytes(journalPath), _context);
    }

    public byte[] ReadAllBytes(string path)
    {
        if (IsPrimary(path))
        {
            return EnsurePrimaryClear();
        }

        // For sidecars, the cached snapshot and a paged materialization are tried under the lock.
        // If the file is not paged, the lock is released and the raw bytes are read below.
        if (IsIndexSidecar(path) || IsBtreeSidecar(path))
        {
            lock (_clearCacheLock)
            {
                var cached = IsIndexSidecar(path) ? _cachedIndexClear : _cachedBtreeClear;
                if (cached is not null)
                {
                    return cached;
                }

                if (TryUsePagedSidecarUnlocked(path))
                {
                    var opened = SidecarPages(path).Materialize(_inner, _innerRandom, path, _context);
                    AssignSidecarClearUnlocked(path, opened);
                    return opened;
                }
            }
        }

        var raw = _inner.ReadAllBytes(path);
        if (IsJournal(path))
        {
            return LorrovexAtRestEncryptionCodec.OpenJournalFile(raw, _context);
        }

        // A non-paged sidecar is decrypted only when the codec recognises it as encrypted;
        // otherwise its raw bytes are returned.
        if ((IsIndexSidecar(path) || IsBtreeSidecar(path)) && LorrovexAtRestEncryptionCodec.IsEncryptedPrimary(raw))
        {
            return LorrovexAtRestEncryptionCodec.OpenPrimary(raw, _context);
        }

        return raw;
    }

    public IAtomicStreamReplace BeginReplace(string path)
    {
        // The primary gets the paged streaming replace only when the inner port supports atomic
        // stream writes. Every other case, including sidecars and the journal, uses
        // EncryptingAtomicStreamReplace.
        if (IsPrimary(path) && _inner is IAtomicStreamWritePort atomicPort)
        {
            return new EncryptingPagedAtomicStreamReplace(
                this,
                atomicPort.BeginReplace(path));
        }

        return new EncryptingAtomicStreamReplace(this, path);
    }

    public void WriteAllBytesAtomic(string path, System.ReadOnlyMemory<byte> content)
    {
        if (IsPrimary(path))
        {
            // Sealing, the inner write and the refresh of snapshot and page cache all happen in
            // one lock hold, so a reader that takes the lock never sees the new file paired with
            // an old cache. ToArray copies the content, so later changes to the caller's buffer
            // cannot alter the snapshot.
            lock (_clearCacheLock)
            {
                _inner.WriteAllBytesAtomic(path, LorrovexAtRestPagedPrimary.Seal(content.Span, _context, 65536));
                _cachedPrimaryClear = content.ToArray();
                _pages.ResetFromCleartext(content.Span, _context);
                _pages.MarkClean();
            }

            return;
        }

        if (IsJournal(path))
        {
            _inner.WriteAllBytesAtomic(path, LorrovexAtRestEncryptionCodec.SealJournalFileFromCleartext(content.Span, _context));
            return;
        }

        if (IsIndexSidecar(path) || IsBtreeSidecar(path))
        {
            lock (_clearCacheLock)
            {
                var cache = SidecarPages(path);
                _inner.WriteAllBytesAtomic(path, LorrovexAtRestPagedPrimary.Seal(content.Span, _context, 65536));
                cache.ResetFromCleartext(content.Span, _context);
                cache.MarkClean();
                AssignSidecarClearUnlocked(path, content.ToArray());
            }

            return;
        }

        _inner.WriteAllBytesAtomic(path, content);
    }

    public void AppendAllBytes(string path, System.ReadOnlyMemory<byte> data)
    {
        if (IsJournal(path))
        {
            AppendEncryptedJournalLine(_inner.AppendAllBytes, path, data.Span);
            return;
        }

        _inner.AppendAllBytes(path, data);
    }

    public void AppendJournalWithDurability(string journalPath, System.ReadOnlyMemory<byte> data, bool durableFlush)
    {
        // Passes every optional inner capability to the journal helper; the last argument reports
        // whether the path is this database's journal.
        AtRestEncryptingJournalIo.AppendWithDurability(
            _inner,
            _innerJournal,
            _innerWrite,
            _context,
            journalPath,
            data,
            durableFlush,
            IsJournal(journalPath));
    }

    public Task AppendJournalWithDurabilityAsync(
        string journalPath,
        System.ReadOnlyMemory<byte> data,
        bool durableFlush,
        System.Threading.CancellationToken cancellationToken = default)
    {
        return AtRestEncryptingJournalIo.AppendWithDurabilityAsync(
            _inner,
            _innerAsync,
            _innerJournal,
            _innerWrite,
            _context,
            journalPath,
            data,
            durableFlush,
            IsJournal(journalPath),
            cancellationToken);
    }

    /// <summary>
    /// With no group-commit inner port, this flush is a no-op, as are OnJournalRemoved and the
    /// async flush.
    /// </summary>
    public void FlushJournalDurable(string journalPath) => _innerJournal?.FlushJournalDurable(journalPath);

    public Task FlushJournalDurableAsync(string journalPath, System.Threading.CancellationToken cancellationToken = default)
    {
        if (_innerJournal is null)
        {
            return Task.CompletedTask;
        }

        return _innerJournal.FlushJournalDurableAsync(journalPath, cancellationToken);
    }

    public void OnJournalRemoved(string journalPath) => _innerJournal?.OnJournalRemoved(journalPath);

    public void DeleteFileIfExists(string path)
    {
        // Caches are dropped before the delete so that a later read cannot return the removed
        // file's cleartext.
        if (IsPrimary(path))
        {
            InvalidatePrimaryClear();
        }
        else if (IsIndexSidecar(path) || IsBtreeSidecar(path))
        {
            InvalidateSidecarClear(path);
        }

        _inner.DeleteFileIfExists(path);
    }

    public long GetFileLengthBytes(string path)
    {
        // For the primary this reports the cleartext length, not the on-disk length. It comes from
        // the bound header when there is one, otherwise from a header parsed and bound from up to
        // 256 leading bytes, and otherwise from the fully decrypted snapshot.
        if (IsPrimary(path))
        {
            lock (_clearCacheLock)
            {
                if (_pages.TryGetV2Header(out var hdr))
                {
                    return hdr.CleartextLength;
                }

                if (_inner.FileExists(path))
                {
                    // Math.Max turns a negative reported length into zero. An empty file gives a
                    // zero-length prefix and falls through to EnsurePrimaryClearUnlocked.
                    var prefix = new byte[(int)Math.Min(256L, Math.Max(0L, _inner.GetFileLengthBytes(path)))];
                    if (prefix.Length != 0)
                    {
                        if (_innerRandom is not null)
                        {
                            _innerRandom.ReadAt(path, 0, prefix);
                        }
                        else
                        {
                            var all = _inner.ReadAllBytes(path);
                            // The copy is clipped to the smaller of the prefix and the bytes
                            // actually returned, so a whole-file read shorter than the earlier
                            // length does not throw.
                            all.AsSpan(0, Math.Min(prefix.Length, all.Length)).CopyTo(prefix);
                        }

                        if (LorrovexAtRestPagedPrimary.TryReadHeader(prefix, out var fileHeader))
                        {
                            if (!string.Equals(fileHeader.KeyId, _context.KeyId, StringComparison.Ordinal))
                            {
                                throw new LorrovexPersistenceException(
                                    LorrovexPersistenceErrorCode.EncryptionKeyInvalid,
                                    $"Encrypted primary key id '{fileHeader.KeyId}' does not match open options '{_context.KeyId}'.");
                            }

                            _pages.BindHeader(fileHeader);
                            return fileHeader.CleartextLength;
                        }
                    }
                }

                return EnsurePrimaryClearUnlocked().Length;
            }
        }

        if (IsIndexSidecar(path) || IsBtreeSidecar(path))
        {
            lock (_clearCacheLock)
            {
                // A paged sidecar reports its header's cleartext length. Otherwise the lock is
                // released and the length of the opened cleartext is used, which reads and caches
                // the whole file.
                if (TryUsePagedSidecarUnlocked(path) && SidecarPages(path).TryGetV2Header(out var hdr))
                {
                    return hdr.CleartextLength;
                }
            }

            return EnsureSidecarClear(path).Length;
        }

        return _inner.GetFileLengthBytes(path);
    }

    /// <summary>
    /// Path checks compare full paths ordinally, so a path differing only in letter case is treated
    /// as an ordinary file.
    /// </summary>
    private bool IsPrimary(string path) =>
        string.Equals(System.IO.Path.GetFullPath(path), _primaryPath, StringComparison.Ordinal);

    private bool IsJournal(string path) =>
        string.Equals(System.IO.Path.GetFullPath(path), LorrovexJournalPaths.GetJournalPath(_primaryPath), StringComparison.Ordinal);

    private bool IsIndexSidecar(string path) =>
        string.Equals(
            System.IO.Path.GetFullPath(path),
            LorrovexIndexCatalogSidecar.GetSidecarPath(_primaryPath),
            StringComparison.Ordinal);

    private bool IsBtreeSidecar(string path) =>
        string.Equals(
            System.IO.Path.GetFullPath(path),
            LorrovexDocumentDirectory.SidecarPath(_primaryPath),
            StringComparison.Ordinal);
}
