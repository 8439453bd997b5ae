/*
 * Keeps the decrypted pages of one encrypted primary file in memory, keyed by page index, and
 * loads each page on first use by reading its sealed bytes at the offset the header gives and
 * opening them with the key and a per-page associated data. Every entry point first binds a header
 * through EnsureHeader or EnsureHeaderAsync: an absent file starts empty, a paged file binds its
 * on-disk header, and an older whole-file layout is decrypted into pages and flagged as legacy.
 * Writes change resident pages and record their indexes as dirty. Flush and FlushAsync then seal
 * only the dirty pages and write them in place, or reseal the whole cleartext and write it
 * atomically when no write port is given or the layout is legacy. The lock is taken around page
 * lookups and installs and around the dirty-set snapshot and removal, so pages can be loaded in
 * parallel.
 */
using System.Collections.Generic;
using DallaBex.IO;
using ValmeDor.Hashing;

namespace DallaBex.Security;

/// <summary>
/// Lazily materialized cleartext for one encrypted primary session (MENC v2 page map).
/// </summary>
internal sealed class LorrovexEncryptedPrimaryPageCache
{
    /// <summary>
    /// Held only for short dictionary and set operations, never across file reads or decryption.
    /// </summary>
    private readonly Lock _mut = new();
    /// <summary>
    /// Cleartext per page index; a buffer's length is that page's cleartext byte count, so the last
    /// page may be shorter than the page size and a page with no cleartext is an empty array.
    /// </summary>
    private readonly Dictionary<int, byte[]> _pages = new();

    /// <summary>
    /// Indexes changed since the last successful flush; the flush seals and writes exactly these
    /// pages.
    /// </summary>
    private readonly HashSet<int> _dirty = [];

    /// <summary>
    /// Null until a header is bound; its page size, page count and sealed offsets decide where each
    /// page lives in the file.
    /// </summary>
    private LorrovexAtRestPagedPrimary.Header? _header;
    /// <summary>
    /// Logical cleartext length; it bounds reads and prefetches and sets how many pages exist.
    /// </summary>
    private long _length;

    /// <summary>
    /// True while the file on disk still has the v1 whole-file layout; the next flush must then
    /// rewrite the whole file.
    /// </summary>
    private bool _legacyLayout;

    internal long CleartextLength => _length;

    /// <summary>
    /// Returns false until a header has been bound, for example before the first read or write has
    /// probed the file.
    /// </summary>
    internal bool TryGetV2Header(out LorrovexAtRestPagedPrimary.Header header)
    {
        if (_header is { } h)
        {
            header = h;
            return true;
        }

        header = default;
        return false;
    }

    /// <summary>
    /// Leaves the cache unbound, so the next operation probes the file again through EnsureHeader.
    /// </summary>
    internal void Clear()
    {
        _pages.Clear();
        _dirty.Clear();
        _header = null;
        _length = 0;
        _legacyLayout = false;
    }

    /// <summary>
    /// Only forgets the dirty marks; resident pages stay, so later reads still return the bytes
    /// that were never written.
    /// </summary>
    internal void MarkClean() => _dirty.Clear();

    /// <summary>
    /// Splits the cleartext into 65536-byte pages and marks every page dirty. The header's byte
    /// length is taken by serializing the header once and measuring the result.
    /// </summary>
    internal void ResetFromCleartext(ReadOnlySpan<byte> cleartext, LorrovexAtRestEncryptionContext context)
    {
        Clear();
        _length = cleartext.Length;
        var pageSize = 65536;
        _header = new LorrovexAtRestPagedPrimary.Header(
            context.KeyId,
            pageSize,
            cleartext.Length,
            LorrovexAtRestPagedPrimary.WriteHeader(context.KeyId, pageSize, cleartext.Length).Length);
        // Ceiling division, for example 70000 bytes gives (70000 + 65535) / 65536 = 2 pages, and
        // empty cleartext gives none.
        var pageCount = cleartext.Length == 0 ? 0 : (cleartext.Length + pageSize - 1) / pageSize;
        for (var p = 0; p < pageCount; p++)
        {
            var start = p * pageSize;
            var len = Math.Min(pageSize, cleartext.Length - start);
            _pages[p] = cleartext.Slice(start, len).ToArray();
            _dirty.Add(p);
        }
    }

    /// <summary>
    /// Binds the header and length but leaves any resident pages as they are.
    /// </summary>
    internal void BindHeader(LorrovexAtRestPagedPrimary.Header header)
    {
        _header = header;
        _length = header.CleartextLength;
    }

    /// <summary>
    /// Copies a cleartext range page by page, loading each page on demand. Each chunk is limited by
    /// what is left of the destination and of the current page. For example, offset 65530 with 10
    /// bytes copies 6 bytes from the end of page 0, then 4 bytes from the start of page 1.
    /// </summary>
    internal void ReadRange(IFileAccessPort inner, IRandomAccessFilePort? innerRandom, string path, LorrovexAtRestEncryptionContext context, long offset, Span<byte> destination)
    {
        EnsureHeader(inner, innerRandom, path, context);
        // The bounds are checked against the logical length after the header is bound, so a range
        // past the end throws instead of reading a partial page.
        if (offset < 0 || offset + destination.Length > _length)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Encrypted random-access read is outside the paged cleartext.");
        }

        var header = _header!.Value;
        var pageSize = header.PageSize;
        var copied = 0;
        while (copied < destination.Length)
        {
            var logical = offset + copied;
            var pageIndex = (int)(logical / pageSize);
            var inPage = (int)(logical % pageSize);
            var page = GetPage(inner, innerRandom, path, context, pageIndex);
            var chunk = Math.Min(destination.Length - copied, page.Length - inPage);
            page.AsSpan(inPage, chunk).CopyTo(destination[copied..]);
            copied += chunk;
        }
    }

    /// <summary>
    /// Writes bytes at a cleartext offset, growing the length first when the write ends past it.
    /// Every page the write touches is marked dirty.
    /// </summary>
    internal void WriteAt(IFileAccessPort inner, IRandomAccessFilePort? innerRandom, string path, LorrovexAtRestEncryptionContext context, long offset, ReadOnlySpan<byte> data)
    {
        EnsureHeader(inner, innerRandom, path, context);
        var end = offset + data.Length;
        // Only growth goes through SetLength; a write inside the current length never shrinks it.
        if (end > _length)
        {
            SetLength(inner, innerRandom, path, context, end);
        }

        var header = _header!.Value;
        var pageSize = header.PageSize;
        var written = 0;
        while (written < data.Length)
        {
            var logical = offset + written;
            var pageIndex = (int)(logical / pageSize);
            var inPage = (int)(logical % pageSize);
            // Load the on-disk page before mutating: touching _pages first would
            // make GetPage return the resident zero-length stub instead of MENC.
            var page = PageExistsOnDisk(inner, path, pageIndex)
                ? GetPage(inner, innerRandom, path, context, pageIndex)
                : EnsureWritablePage(pageIndex, context);
            // A buffer shorter than the in-page offset, such as an empty page, is first widened to
            // the page's full cleartext size.
            if (page.Length <= inPage)
            {
                page = EnsureWritablePage(pageIndex, context);
            }

            var chunk = Math.Min(data.Length - written, page.Length - inPage);
            data.Slice(written, chunk).CopyTo(page.AsSpan(inPage));
            // The page is marked dirty even when its buffer was already resident, so the next
            // flush reseals it.
            _dirty.Add(pageIndex);
            written += chunk;
        }
    }

    /// <summary>
    /// Changes the logical length only; pages beyond the new end are dropped from memory and from
    /// the dirty set, and the pages whose size changes are made resident, then truncated or
    /// zero-extended.
    /// </summary>
    internal void SetLength(IFileAccessPort inner, IRandomAccessFilePort? innerRandom, string path, LorrovexAtRestEncryptionContext context, long length)
    {
        // With no header yet, the file is probed first (an absent file starts empty) so the page
        // size and header byte length are defined.
        EnsureHeader(inner, innerRandom, path, context);

        var pageSize = _header!.Value.PageSize;
        // Ceiling division gives the new page count, for example length 70000 with 64 KiB pages
        // gives 2, and length 0 gives 0.
        var pageCount = length == 0 ? 0 : (int)((length + pageSize - 1) / pageSize);
        // The pages from the last one both lengths share up to the new end change size. They are
        // loaded while the header still gives their sealed sizes on disk, and pages past the old
        // end start empty rather than from stale sealed pages still in the file.
        var firstResized = Math.Max(0, Math.Min(_header.Value.PageCount, pageCount) - 1);
        for (var p = firstResized; p < pageCount; p++)
        {
            _ = p < _header.Value.PageCount
                ? GetPage(inner, innerRandom, path, context, p)
                : InstallPage(p, Array.Empty<byte>());
        }

        _length = length;
        // The header is rebuilt with the new length but the old header byte length, so sealed page
        // offsets keep the same base.
        _header = new LorrovexAtRestPagedPrimary.Header(
            context.KeyId,
            pageSize,
            length,
            _header.Value.HeaderBytes);

        // Keys are gathered first because removing entries from the dictionary while enumerating
        // it would throw.
        var remove = new List<int>();
        foreach (var key in _pages.Keys)
        {
            if (key >= pageCount)
            {
                remove.Add(key);
            }
        }

        foreach (var r in remove)
        {
            _pages.Remove(r);
            _dirty.Remove(r);
        }

        for (var p = firstResized; p < pageCount; p++)
        {
            // Size of the page; for example length 70000 with 64 KiB pages gives 65536 bytes in
            // page 0 and 4464 bytes in page 1.
            var expected = (int)Math.Min(pageSize, length - p * (long)pageSize);
            // Pages that already have the expected size are left as they are and not marked dirty.
            if (_pages.TryGetValue(p, out var last) && last.Length != expected)
            {
                var resized = new byte[expected];
                last.AsSpan(0, Math.Min(last.Length, expected)).CopyTo(resized);
                _pages[p] = resized;
                _dirty.Add(p);
            }
        }
    }

    /// <summary>
    /// Writes only when pages are dirty. With a random-access write port and a paged file on disk,
    /// rewrites the header and dirty sealed pages in place; otherwise reseals the whole cleartext
    /// and writes atomically.
    /// </summary>
    internal void Flush(
        IFileAccessPort inner,
        IRandomAccessFilePort? innerRandom,
        IRandomAccessWritePort? innerWrite,
        string path,
        LorrovexAtRestEncryptionContext context)
    {
        // The header bytes are rebuilt from the current length, so an in-place write also records
        // any length change.
        EnsureHeader(inner, innerRandom, path, context);
        var header = _header!.Value;
        var headerBytes = LorrovexAtRestPagedPrimary.WriteHeader(context.KeyId, header.PageSize, _length);
        var dirty = SnapshotDirtyPages();
        // When no page is dirty, nothing is written to the file.
        if (dirty.Length == 0)
        {
            return;
        }

        // Writing in place needs a write port and a paged file on disk; the legacy layout has no
        // page slots to overwrite.
        if (innerWrite is not null && !_legacyLayout)
        {
            // Seal dirty pages first (may GetPage from disk), then write random-access.
            var sealedPages = SealDirtyPages(inner, innerRandom, path, context, dirty);
            using var session = innerWrite.OpenWrite(path);
            // The header is written at offset 0 before the pages, and each page's position comes
            // from the header's sealed offset for that index.
            session.Write(0, headerBytes);
            for (var i = 0; i < dirty.Length; i++)
            {
                session.Write(_header!.Value.SealedPageOffset(dirty[i]), sealedPages[i]);
            }

            // The file's end is the end of the last sealed page, or just the header when the
            // length is zero; setting it cuts off sealed pages left past the end after shrinking.
            var expectedLength = _length == 0
                ? headerBytes.Length
                : _header!.Value.SealedPageOffset(_header.Value.PageCount - 1)
                  + _header.Value.SealedPlaintextPageBytes(_header.Value.PageCount - 1);
            session.SetLength(expectedLength);
            // The dirty marks are cleared only after the durable flush returns, so an exception
            // during writing leaves the pages dirty for a later attempt.
            session.FlushDataDurable();
            // Only the pages in the snapshot are cleared, so a page dirtied during the flush stays
            // dirty.
            MarkDirtyPagesClean(dirty);
            return;
        }

        // The fallback reseals the whole cleartext with the paged layout, which is why the legacy
        // flag is cleared after the atomic write.
        var cleartext = Materialize(inner, innerRandom, path, context);
        var final = LorrovexAtRestPagedPrimary.Seal(cleartext, context, header.PageSize);
        inner.WriteAllBytesAtomic(path, final);
        _dirty.Clear();
        _legacyLayout = false;
    }

    /// <summary>
    /// Native async flush — dirty encrypted pages only (no full materialize / seal).
    /// When <paramref name="innerWrite"/> is available and the file on disk is paged, writes via
    /// one async RA session; otherwise falls back to atomic full-file write.
    /// </summary>
    internal async Task FlushAsync(
        IFileAccessPort inner,
        IRandomAccessFilePort? innerRandom,
        IRandomAccessWritePort? innerWrite,
        IAsyncFileAccessPort? innerAsync,
        string path,
        LorrovexAtRestEncryptionContext context,
        CancellationToken cancellationToken)
    {
        // EnsureHeaderAsync reads the prefix through the random-access port, so without one the
        // synchronous probe is used.
        if (innerRandom is not null)
        {
            await EnsureHeaderAsync(inner, innerRandom, path, context, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            EnsureHeader(inner, innerRandom, path, context);
        }

        var header = _header!.Value;
        var headerBytes = LorrovexAtRestPagedPrimary.WriteHeader(context.KeyId, header.PageSize, _length);
        var dirty = SnapshotDirtyPages();
        if (dirty.Length == 0)
        {
            return;
        }

        if (innerWrite is not null && !_legacyLayout)
        {
            byte[][] sealedPages;
            // Pages are read and sealed in parallel only when there are at least 4 and
            // GetPageAsync has a random-access port to read from; each task writes only its own
            // slot in the array.
            if (dirty.Length >= 4 && innerRandom is not null)
            {
                sealedPages = new byte[dirty.Length][];
                await Parallel.ForAsync(
                    0,
                    dirty.Length,
                    new ParallelOptions
                    {
                        MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount),
                        CancellationToken = cancellationToken,
                    },
                    async (i, ct) =>
                    {
                        var clear = await GetPageAsync(inner, innerRandom, path, context, dirty[i], ct).ConfigureAwait(false);
                        sealedPages[i] = LorrovexAtRestPagedPrimary.SealPage(clear, context, dirty[i]);
                    }).ConfigureAwait(false);
            }
            else
            {
                sealedPages = SealDirtyPages(inner, innerRandom, path, context, dirty);
            }

            // The async session is disposed when the block ends, after the data flush, and the
            // dirty marks are cleared only after that.
            var session = innerWrite.OpenWriteAsync(path);
            await using (session.ConfigureAwait(false))
            {
                await session.WriteAsync(0, headerBytes, cancellationToken).ConfigureAwait(false);
                for (var i = 0; i < dirty.Length; i++)
                {
                    await session.WriteAsync(_header!.Value.SealedPageOffset(dirty[i]), sealedPages[i], cancellationToken)
                        .ConfigureAwait(false);
                }

                var expectedLength = _length == 0
                    ? headerBytes.Length
                    : _header!.Value.SealedPageOffset(_header.Value.PageCount - 1)
                      + _header.Value.SealedPlaintextPageBytes(_header.Value.PageCount - 1);
                session.SetLength(expectedLength);
                await session.FlushDataDurableAsync(cancellationToken).ConfigureAwait(false);
            }

            MarkDirtyPagesClean(dirty);
            return;
        }

        // Builds the full cleartext asynchronously when a random-access port exists and
        // synchronously otherwise, then writes it atomically with the async port if one is given.
        var cleartext = innerRandom is not null
            ? await MaterializeAsync(inner, innerRandom, path, context, cancellationToken).ConfigureAwait(false)
            : Materialize(inner, innerRandom, path, context);
        var final = LorrovexAtRestPagedPrimary.Seal(cleartext, context, header.PageSize);
        if (innerAsync is not null)
        {
            await innerAsync.WriteAllBytesAtomicAsync(path, final, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            inner.WriteAllBytesAtomic(path, final);
        }

        _dirty.Clear();
        _legacyLayout = false;
    }

    /// <summary>
    /// Binds a header once per session: an absent file starts empty, and a paged header whose key
    /// id matches is bound. Any other file is decrypted as the whole-file layout.
    /// </summary>
    private void EnsureHeader(IFileAccessPort inner, IRandomAccessFilePort? innerRandom, string path, LorrovexAtRestEncryptionContext context)
    {
        if (_header is not null)
        {
            return;
        }

        if (!inner.FileExists(path))
        {
            ResetFromCleartext(ReadOnlySpan<byte>.Empty, context);
            return;
        }

        // The header is looked for in the first 256 bytes, or in the whole file when it is
        // shorter.
        var prefix = ReadPrefix(inner, innerRandom, path, 256);
        if (LorrovexAtRestPagedPrimary.TryReadHeader(prefix, out var h))
        {
            // Key ids are compared ordinally; a file sealed under another id is rejected before
            // any page is read.
            if (!string.Equals(h.KeyId, context.KeyId, StringComparison.Ordinal))
            {
                throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.EncryptionKeyInvalid, $"Encrypted primary key id '{h.KeyId}' does not match open options '{context.KeyId}'.");
            }

            BindHeader(h);
            return;
        }

        // v1 legacy: full seal on file.
        var bytes = inner.ReadAllBytes(path);
        var clear = LorrovexAtRestEncryptionCodec.OpenPrimary(bytes, context);
        ResetFromCleartext(clear, context);
        // ResetFromCleartext marks every page dirty; clearing here avoids a rewrite on the next
        // flush unless something changes, which keeps the v1 layout on disk until then; the
        // first flush after a change rewrites the whole file.
        _dirty.Clear();
        _legacyLayout = true;
    }

    /// <summary>
    /// Whether this logical page is already materialized in memory or exists as a
    /// MENC page on disk. Resident pages win over disk so uncommitted RMW is visible.
    /// </summary>
    private bool PageExistsOnDisk(IFileAccessPort inner, string path, int pageIndex)
    {
        // A resident page counts as present, so a write reads it rather than replacing it with a
        // new buffer.
        if (_pages.ContainsKey(pageIndex))
        {
            return true;
        }

        if (_header is not { } header || !inner.FileExists(path))
        {
            return false;
        }

        // A page slot is only "on disk" when the primary is actually that large —
        // otherwise GetPage would read beyond EOF.
        var offset = header.SealedPageOffset(pageIndex);
        var sealedLen = header.SealedPlaintextPageBytes(pageIndex);
        // The sealed size must exceed the seal overhead, that is, the page holds at least one
        // cleartext byte, and the whole sealed page must lie within the current file length.
        return sealedLen > LorrovexAesGcmSeal.SealOverheadByteLength && offset + sealedLen <= inner.GetFileLengthBytes(path);
    }

    /// <summary>
    /// Copies the dirty set under the lock so a flush works on a fixed array while writes may keep
    /// adding indexes.
    /// </summary>
    private int[] SnapshotDirtyPages()
    {
        using (_mut.EnterScope())
        {
            if (_dirty.Count == 0)
            {
                return Array.Empty<int>();
            }

            var dirty = new int[_dirty.Count];
            _dirty.CopyTo(dirty);
            return dirty;
        }
    }

    /// <summary>
    /// Seals each dirty page, loading from disk any page that is not resident. The work runs in
    /// parallel from 4 pages up, and the result at slot i belongs to page dirty[i].
    /// </summary>
    private byte[][] SealDirtyPages(
        IFileAccessPort inner,
        IRandomAccessFilePort? innerRandom,
        string path,
        LorrovexAtRestEncryptionContext context,
        int[] dirty)
    {
        var sealedPages = new byte[dirty.Length][];
        if (dirty.Length >= 4)
        {
            Parallel.For(0, dirty.Length, new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount),
            }, i =>
            {
                var pageIndex = dirty[i];
                var clear = GetPage(inner, innerRandom, path, context, pageIndex);
                // The page index is passed to SealPage, so each sealed page is tied to its own
                // slot.
                sealedPages[i] = LorrovexAtRestPagedPrimary.SealPage(clear, context, pageIndex);
            });
        }
        else
        {
            for (var i = 0; i < dirty.Length; i++)
            {
                var pageIndex = dirty[i];
                var clear = GetPage(inner, innerRandom, path, context, pageIndex);
                sealedPages[i] = LorrovexAtRestPagedPrimary.SealPage(clear, context, pageIndex);
            }
        }

        return sealedPages;
    }

    private void MarkDirtyPagesClean(int[] dirty)
    {
        using (_mut.EnterScope())
        {
            foreach (var pageIndex in dirty)
            {
                _dirty.Remove(pageIndex);
            }
        }
    }

    private byte[] GetPage(
        IFileAccessPort inner,
        IRandomAccessFilePort? innerRandom,
        string path,
        LorrovexAtRestEncryptionContext context,
        int pageIndex)
    {
        // Take the mutex Scope only for the dictionary mutations,
        // not across the preceding inner-port read + GCM open. Concurrent readers
        // of the same page can each decipher it once instead of serializing behind
        // one lock — losers re-check under the lock and discard their copy.
        using (_mut.EnterScope())
        {
            if (_pages.TryGetValue(pageIndex, out var existing))
            {
                return existing;
            }
        }

        // Callers bind the header before asking for pages; reaching this point without one is an
        // internal error.
        if (_header is not { } header)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InternalInvariant, "MENC page header missing.");
        }

        var sealedLen = header.SealedPlaintextPageBytes(pageIndex);
        // A sealed size no larger than the seal overhead means the page has no cleartext, so an
        // empty page is installed without reading the file.
        if (sealedLen <= LorrovexAesGcmSeal.SealOverheadByteLength)
        {
            return InstallPage(pageIndex, Array.Empty<byte>());
        }

        var sealedPage = new byte[sealedLen];
        var offset = header.SealedPageOffset(pageIndex);
        // Without a random-access port the whole file is read for each page, and only this page's
        // sealed bytes are kept.
        if (innerRandom is not null)
        {
            innerRandom.ReadAt(path, offset, sealedPage);
        }
        else
        {
            var whole = inner.ReadAllBytes(path);
            whole.AsSpan((int)offset, sealedLen).CopyTo(sealedPage);
        }

        // The associated data is built from the key id and the page index, so a page opens only
        // under the key and slot it was sealed for.
        var clear = LorrovexAesGcmSeal.Open(
            context.KeyBytes,
            sealedPage,
            LorrovexAtRestPagedPrimary.BuildPageAad(context.KeyId, pageIndex));
        return InstallPage(pageIndex, clear);
    }

    /// <summary>
    /// Install-if-absent: whoever read+decrypted first wins; a losing thread
    /// discards its copy and returns the already-resident buffer. Keeps writes
    /// (WriteAt/EnsureWritablePage mutate _pages) consistent with readers.
    /// </summary>
    private byte[] InstallPage(int pageIndex, byte[] clear)
    {
        using (_mut.EnterScope())
        {
            if (_pages.TryGetValue(pageIndex, out var winner))
            {
                return winner;
            }

            // The first buffer installed for an index is returned to every later caller.
            _pages[pageIndex] = clear;
            return clear;
        }
    }

    /// <summary>
    /// Async form of the header probe. The bound check runs under the lock, and a paged header is
    /// bound only if no other caller bound one during the await. Any other prefix falls back to the
    /// synchronous probe, which rereads the file and decodes the whole-file layout.
    /// </summary>
    private async Task EnsureHeaderAsync(
        IFileAccessPort inner,
        IRandomAccessFilePort innerRandom,
        string path,
        LorrovexAtRestEncryptionContext context,
        CancellationToken cancellationToken)
    {
        using (_mut.EnterScope())
        {
            if (_header is not null)
            {
                return;
            }
        }

        if (!inner.FileExists(path))
        {
            ResetFromCleartext(ReadOnlySpan<byte>.Empty, context);
            return;
        }

        var length = inner.GetFileLengthBytes(path);
        var take = (int)Math.Min(256L, length);
        // An existing zero-length file starts as empty cleartext.
        if (take <= 0)
        {
            ResetFromCleartext(ReadOnlySpan<byte>.Empty, context);
            return;
        }

        var prefix = new byte[take];
        await innerRandom.ReadAtAsync(path, 0, prefix, cancellationToken).ConfigureAwait(false);
        if (LorrovexAtRestPagedPrimary.TryReadHeader(prefix, out var h))
        {
            if (!string.Equals(h.KeyId, context.KeyId, StringComparison.Ordinal))
            {
                throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.EncryptionKeyInvalid, $"Encrypted primary key id '{h.KeyId}' does not match open options '{context.KeyId}'.");
            }

            using (_mut.EnterScope())
            {
                if (_header is null)
                {
                    BindHeader(h);
                }
            }

            return;
        }

        EnsureHeader(inner, innerRandom, path, context);
    }

    /// <summary>
    /// Async form of GetPage: it binds the header if needed, reads the sealed page with
    /// ReadAtAsync, opens it, and installs it, keeping whichever copy was installed first.
    /// </summary>
    private async Task<byte[]> GetPageAsync(
        IFileAccessPort inner,
        IRandomAccessFilePort? innerRandom,
        string path,
        LorrovexAtRestEncryptionContext context,
        int pageIndex,
        CancellationToken cancellationToken)
    {
        // Mutex held only for the dictionary read — never across the awaited I/O
        // or GCM open below, so concurrent prefetch/random-access lanes over the
        // same handle don't serialize behind one another on this lock.
        using (_mut.EnterScope())
        {
            if (_pages.TryGetValue(pageIndex, out var existing))
            {
                return existing;
            }
        }

        await EnsureHeaderAsync(inner, innerRandom, path, context, cancellationToken).ConfigureAwait(false);
        if (_header is not { } header)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InternalInvariant, "MENC page header missing.");
        }

        var sealedLen = header.SealedPlaintextPageBytes(pageIndex);
        if (sealedLen <= LorrovexAesGcmSeal.SealOverheadByteLength)
        {
            return InstallPage(pageIndex, Array.Empty<byte>());
        }

        var sealedPage = new byte[sealedLen];
        var offset = header.SealedPageOffset(pageIndex);
        await innerRandom.ReadAtAsync(path, offset, sealedPage, cancellationToken).ConfigureAwait(false);
        var clear = LorrovexAesGcmSeal.Open(
            context.KeyBytes,
            sealedPage,
            LorrovexAtRestPagedPrimary.BuildPageAad(context.KeyId, pageIndex));
        return InstallPage(pageIndex, clear);
    }

    /// <summary>
    /// Returns a page buffer of the page's full cleartext size, creating or widening it as needed.
    /// It does not mark the page dirty; WriteAt does that.
    /// </summary>
    private byte[] EnsureWritablePage(int pageIndex, LorrovexAtRestEncryptionContext context)
    {
        var pageSize = _header!.Value.PageSize;
        var plainLen = _header.Value.PlaintextLength(pageIndex);
        if (plainLen == 0)
        {
            // When the header gives no size, the size comes from the logical length, for example
            // length 70000 with 64 KiB pages gives min(65536, 70000 - 65536) = 4464 for page 1.
            plainLen = (int)Math.Min(pageSize, _length - (long)pageIndex * pageSize);
        }

        if (_pages.TryGetValue(pageIndex, out var existing))
        {
            if (existing.Length == plainLen)
            {
                return existing;
            }

            // A resident buffer of the wrong size is copied into a new buffer that replaces it;
            // bytes past the old end stay zero.
            var grown = new byte[plainLen];
            existing.AsSpan(0, Math.Min(existing.Length, plainLen)).CopyTo(grown);
            _pages[pageIndex] = grown;
            return grown;
        }

        var created = new byte[plainLen];
        _pages[pageIndex] = created;
        return created;
    }

    /// <summary>
    /// Reads at most max bytes from the start of the file; a zero-length file gives an empty array.
    /// </summary>
    private static byte[] ReadPrefix(IFileAccessPort inner, IRandomAccessFilePort? innerRandom, string path, int max)
    {
        var len = inner.GetFileLengthBytes(path);
        var take = (int)Math.Min(max, len);
        if (take <= 0)
        {
            return Array.Empty<byte>();
        }

        var buffer = new byte[take];
        if (innerRandom is not null)
        {
            innerRandom.ReadAt(path, 0, buffer);
        }
        else
        {
            var whole = inner.ReadAllBytes(path);
            whole.AsSpan(0, take).CopyTo(buffer);
        }

        return buffer;
    }

    /// <summary>
    /// Full cleartext for v1, schema sniff paths, or fallback (O(file)) — not per-page random access.
    /// </summary>
    internal byte[] Materialize(
        IFileAccessPort inner,
        IRandomAccessFilePort? innerRandom,
        string path,
        LorrovexAtRestEncryptionContext context)
    {
        EnsureHeader(inner, innerRandom, path, context);
        if (_length == 0)
        {
            return Array.Empty<byte>();
        }

        // Each page is copied to offset index × page size, so parallel copies fill disjoint
        // regions of one buffer. The parallel path is used from 8 pages up.
        var all = new byte[_length];
        var pageCount = _header!.Value.PageCount;
        var pageSize = _header.Value.PageSize;
        var parallel = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount) };
        if (pageCount >= 8)
        {
            Parallel.For(0, pageCount, parallel, i =>
            {
                var page = GetPage(inner, innerRandom, path, context, i);
                page.CopyTo(all, i * pageSize);
            });
        }
        else
        {
            for (var i = 0; i < pageCount; i++)
            {
                var page = GetPage(inner, innerRandom, path, context, i);
                page.CopyTo(all, i * pageSize);
            }
        }

        return all;
    }

    /// <summary>
    /// Async form of Materialize. Pages load through GetPageAsync, in parallel from 8 pages up, and
    /// each is copied into its own region of the buffer.
    /// </summary>
    internal async Task<byte[]> MaterializeAsync(
        IFileAccessPort inner,
        IRandomAccessFilePort? innerRandom,
        string path,
        LorrovexAtRestEncryptionContext context,
        CancellationToken cancellationToken)
    {
        await EnsureHeaderAsync(inner, innerRandom, path, context, cancellationToken).ConfigureAwait(false);
        if (_length == 0)
        {
            return Array.Empty<byte>();
        }

        var all = new byte[_length];
        var pages = _header!.Value.PageCount;
        var pageSize = _header.Value.PageSize;
        if (pages >= 8)
        {
            await Parallel.ForAsync(0, pages, new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount),
                CancellationToken = cancellationToken,
            }, async (i, ct) =>
            {
                var page = await GetPageAsync(inner, innerRandom, path, context, i, ct).ConfigureAwait(false);
                page.CopyTo(all, i * pageSize);
            }).ConfigureAwait(false);
        }
        else
        {
            for (var i = 0; i < pages; i++)
            {
                var page = await GetPageAsync(inner, innerRandom, path, context, i, cancellationToken).ConfigureAwait(false);
                page.CopyTo(all, i * pageSize);
            }
        }

        return all;
    }

    /// <summary>
    /// Loads into the cache every page that covers the range, without returning data. For example,
    /// offset 65530 with length 10 covers pages 0 to 1; 4 or more pages load in parallel.
    /// </summary>
    internal async Task PrefetchRangeAsync(
        IFileAccessPort inner,
        IRandomAccessFilePort? innerRandom,
        string path,
        LorrovexAtRestEncryptionContext context,
        long offset,
        int length,
        CancellationToken cancellationToken)
    {
        await EnsureHeaderAsync(inner, innerRandom, path, context, cancellationToken).ConfigureAwait(false);
        if (offset < 0 || offset + length > _length)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Encrypted random-access read is outside the paged cleartext.");
        }

        var pageSize = _header!.Value.PageSize;
        var first = (int)(offset / pageSize);
        var last = (int)((offset + length - 1) / pageSize);
        var pageCount = last - first + 1;
        if (pageCount >= 4)
        {
            await Parallel.ForAsync(first, last + 1, new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount),
                CancellationToken = cancellationToken,
            }, async (page, ct) => { await GetPageAsync(inner, innerRandom, path, context, page, ct).ConfigureAwait(false); }).ConfigureAwait(false);
        }
        else
        {
            for (var page = first; page <= last; page++)
            {
                await GetPageAsync(inner, innerRandom, path, context, page, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The CRC-32 is computed over the full cleartext built from resident and disk pages, so
    /// unsaved changes are included.
    /// </summary>
    internal uint ComputeClearCrc(
        IFileAccessPort inner,
        IRandomAccessFilePort? innerRandom,
        string path,
        LorrovexAtRestEncryptionContext context)
    {
        var cleartext = Materialize(inner, innerRandom, path, context);
        return LorrovexIeeeCrc32.Compute(cleartext);
    }
}
