/*
 * Reads and writes at cleartext offsets. For the primary and the sidecars, offsets address the
 * decrypted content: paged files go through their page cache, and non-paged files are served from
 * the whole cleartext snapshot. Every write or length change first drops the snapshot so it cannot
 * disagree with the pages. Other paths go to the inner random-access ports. WriteAt is
 * WriteAtUnflushed followed by FlushDataDurable, which pushes pending page changes through the
 * inner ports.
 */
using System.Threading.Tasks;
using Robotico.Result;
using DallaBex.IO;

namespace DallaBex.Security;

internal sealed partial class AtRestEncryptingFileAccessPort
{
    public void ReadAt(string path, long offset, Span<byte> destination)
    {
        if (IsPrimary(path))
        {
            lock (_clearCacheLock)
            {
                if (TryUsePagedPrimaryUnlocked())
                {
                    _pages.ReadRange(_inner, _innerRandom, path, _context, offset, destination);
                    return;
                }

                // For a non-paged primary, offsets index the full decrypted snapshot, and a range
                // outside it throws InvalidArgument.
                CopyRange(EnsurePrimaryClearUnlocked(), offset, destination);
            }

            return;
        }

        if (IsIndexSidecar(path) || IsBtreeSidecar(path))
        {
            lock (_clearCacheLock)
            {
                if (TryUsePagedSidecarUnlocked(path))
                {
                    SidecarPages(path).ReadRange(_inner, _innerRandom, path, _context, offset, destination);
                    return;
                }
            }

            // Runs after the first lock is released, so EnsureSidecarClear takes the lock again
            // itself.
            CopyRange(EnsureSidecarClear(path), offset, destination);
            return;
        }

        if (_innerRandom is not null)
        {
            _innerRandom.ReadAt(path, offset, destination);
            return;
        }

        // Without a random-read inner port, the whole file is read just to copy one range.
        CopyRange(_inner.ReadAllBytes(path), offset, destination);
    }

    public async System.Threading.Tasks.ValueTask ReadAtAsync(
        string path,
        long offset,
        System.Memory<byte> destination,
        System.Threading.CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (IsPrimary(path) && _innerRandom is not null)
        {
            // The prefetch awaits inner I/O without holding the lock; the range is then copied
            // under the lock.
            await _pages.PrefetchRangeAsync(
                _inner,
                _innerRandom,
                path,
                _context,
                offset,
                destination.Length,
                cancellationToken).ConfigureAwait(false);

            lock (_clearCacheLock)
            {
                _pages.ReadRange(_inner, _innerRandom, path, _context, offset, destination.Span);
            }

            return;
        }

        if (IsIndexSidecar(path) || IsBtreeSidecar(path))
        {
            bool paged;
            lock (_clearCacheLock)
            {
                paged = TryUsePagedSidecarUnlocked(path);
            }

            // A non-paged sidecar falls back to the synchronous ReadAt.
            if (!paged)
            {
                ReadAt(path, offset, destination.Span);
                return;
            }

            // A paged sidecar with no random-read port skips this block and reaches the final
            // branch, which also ends in ReadAt because _innerRandom is null.
            if (_innerRandom is not null)
            {
                var cache = SidecarPages(path);
                await cache.PrefetchRangeAsync(
                    _inner,
                    _innerRandom,
                    path,
                    _context,
                    offset,
                    destination.Length,
                    cancellationToken).ConfigureAwait(false);

                lock (_clearCacheLock)
                {
                    cache.ReadRange(_inner, _innerRandom, path, _context, offset, destination.Span);
                }

                return;
            }
        }

        if (_innerRandom is null)
        {
            ReadAt(path, offset, destination.Span);
            return;
        }

        await _innerRandom.ReadAtAsync(path, offset, destination, cancellationToken).ConfigureAwait(false);
    }

    public void WriteAt(string path, long offset, System.ReadOnlySpan<byte> data)
    {
        WriteAtUnflushed(path, offset, data);
        FlushDataDurable(path);
    }

    public void WriteAtUnflushed(string path, long offset, System.ReadOnlySpan<byte> data)
    {
        if (IsPrimary(path))
        {
            lock (_clearCacheLock)
            {
                // The snapshot is dropped before the page write, so a later ReadAllBytes rebuilds
                // its result from pages that include this write.
                _cachedPrimaryClear = null;
                _pages.WriteAt(_inner, _innerRandom, path, _context, offset, data);
            }

            return;
        }

        if (IsIndexSidecar(path) || IsBtreeSidecar(path))
        {
            lock (_clearCacheLock)
            {
                AssignSidecarClearUnlocked(path, null);
                SidecarPages(path).WriteAt(_inner, _innerRandom, path, _context, offset, data);
            }

            return;
        }

        if (_innerWrite is not null)
        {
            _innerWrite.WriteAtUnflushed(path, offset, data);
            return;
        }

        // Other paths need an inner random-write port; without one the write throws
        // InvalidOperation.
        throw new LorrovexPersistenceException(
            LorrovexPersistenceErrorCode.InvalidOperation,
            "Encrypted random write requires an inner IRandomAccessWritePort.");
    }

    public void SetFileLength(string path, long length)
    {
        if (IsPrimary(path))
        {
            lock (_clearCacheLock)
            {
                _cachedPrimaryClear = null;
                // Length is applied through the page cache, so it is measured in cleartext bytes.
                _pages.SetLength(_inner, _innerRandom, path, _context, length);
            }

            return;
        }

        if (IsIndexSidecar(path) || IsBtreeSidecar(path))
        {
            lock (_clearCacheLock)
            {
                AssignSidecarClearUnlocked(path, null);
                SidecarPages(path).SetLength(_inner, _innerRandom, path, _context, length);
            }

            return;
        }

        // Without an inner write port, length changes and flushes on other paths are no-ops.
        _innerWrite?.SetFileLength(path, length);
    }

    public void FlushDataDurable(string path)
    {
        if (IsPrimary(path))
        {
            lock (_clearCacheLock)
            {
                _pages.Flush(_inner, _innerRandom, _innerWrite, path, _context);
            }

            return;
        }

        if (IsIndexSidecar(path) || IsBtreeSidecar(path))
        {
            lock (_clearCacheLock)
            {
                SidecarPages(path).Flush(_inner, _innerRandom, _innerWrite, path, _context);
            }

            return;
        }

        _innerWrite?.FlushDataDurable(path);
    }

    /// <summary>
    /// Both session types are given this port rather than the inner one, so their calls pass
    /// through the same path routing.
    /// </summary>
    public IRandomAccessWriteSession OpenWrite(string path) => new DefaultRandomAccessWriteSession(this, path);

    public IAsyncRandomAccessWriteSession OpenWriteAsync(string path) =>
        new EncryptedAsyncRandomAccessWriteSession(this, path);

}
