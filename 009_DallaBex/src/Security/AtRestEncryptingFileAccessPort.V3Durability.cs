/*
 * Commits an append in place to the primary's V3 layout and routes async flushes.
 * LorrovexPrimaryV3InPlaceCommit.Execute drives the commit through callbacks bound to the primary
 * page cache, so its writes, truncation, checksum and length all work on cleartext. The
 * synchronous commit flushes before it releases the lock, while the async one releases the lock
 * and then awaits FlushAsync. Both drop the primary snapshot because the pages under it changed.
 */
using DallaBex.IO;

namespace DallaBex.Security;

internal sealed partial class AtRestEncryptingFileAccessPort
{
    /// <summary>
    /// These overloads forward with no CRC hint and an arena append length of zero; the first one
    /// discards the returned CRC state.
    /// </summary>
    public void CommitV3AppendInPlace(
        string path,
        long truncateOffset,
        System.ReadOnlySpan<byte> tail,
        ulong sequence,
        uint schemaVersion) =>
        CommitV3AppendInPlace(path, truncateOffset, tail, sequence, schemaVersion, null);

    public LorrovexInPlaceCrcState CommitV3AppendInPlace(
        string path,
        long truncateOffset,
        System.ReadOnlySpan<byte> tail,
        ulong sequence,
        uint schemaVersion,
        LorrovexInPlaceCrcState? crcHint) =>
        CommitV3AppendInPlace(path, truncateOffset, tail, sequence, schemaVersion, crcHint, 0);

    public LorrovexInPlaceCrcState CommitV3AppendInPlace(
        string path,
        long truncateOffset,
        System.ReadOnlySpan<byte> tail,
        ulong sequence,
        uint schemaVersion,
        LorrovexInPlaceCrcState? crcHint,
        int arenaAppendLength)
    {
        // Execute, the flush and the snapshot drop share one lock hold, so readers that take the
        // lock see the pages only after the commit has been flushed.
        lock (_clearCacheLock)
        {
            // The callbacks close over path and the primary page cache, and getLength reports that
            // cache's current cleartext length.
            var seed = LorrovexPrimaryV3InPlaceCommit.Execute(
                path,
                truncateOffset,
                tail,
                sequence,
                schemaVersion,
                writeAt: (offset, data) => _pages.WriteAt(_inner, _innerRandom, path, _context, offset, data),
                setLength: len => _pages.SetLength(_inner, _innerRandom, path, _context, len),
                computeBodyCrc: () => _pages.ComputeClearCrc(_inner, _innerRandom, path, _context),
                getLength: () => _pages.CleartextLength,
                hint: crcHint,
                arenaAppendLength: arenaAppendLength);
            _pages.Flush(_inner, _innerRandom, _innerWrite, path, _context);
            _cachedPrimaryClear = null;
            return seed;
        }
    }

    public async System.Threading.Tasks.ValueTask<LorrovexInPlaceCrcState> CommitV3AppendInPlaceAsync(
        string path,
        long truncateOffset,
        System.ReadOnlyMemory<byte> tail,
        ulong sequence,
        uint schemaVersion,
        LorrovexInPlaceCrcState? crcHint,
        int arenaAppendLength,
        System.Threading.CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        LorrovexInPlaceCrcState seed;
        lock (_clearCacheLock)
        {
            seed = LorrovexPrimaryV3InPlaceCommit.Execute(
                path,
                truncateOffset,
                tail.Span,
                sequence,
                schemaVersion,
                writeAt: (offset, data) => _pages.WriteAt(_inner, _innerRandom, path, _context, offset, data),
                setLength: len => _pages.SetLength(_inner, _innerRandom, path, _context, len),
                computeBodyCrc: () => _pages.ComputeClearCrc(_inner, _innerRandom, path, _context),
                getLength: () => _pages.CleartextLength,
                hint: crcHint,
                arenaAppendLength: arenaAppendLength);
            // The snapshot is dropped before the lock is released, so no reader reuses the
            // pre-commit cleartext while the flush is in flight.
            _cachedPrimaryClear = null;
        }

        // The flush is awaited without holding the lock, so other callers may take the lock and
        // read committed pages before they are durable.
        await _pages.FlushAsync(
            _inner,
            _innerRandom,
            _innerWrite,
            _innerAsync,
            path,
            _context,
            cancellationToken).ConfigureAwait(false);
        return seed;
    }

    internal Task FlushDataDurableAsync(string path, System.Threading.CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The primary and the sidecars flush their own page caches asynchronously.
        if (IsPrimary(path))
        {
            return _pages.FlushAsync(_inner, _innerRandom, _innerWrite, _innerAsync, path, _context, cancellationToken);
        }

        if (IsIndexSidecar(path) || IsBtreeSidecar(path))
        {
            return SidecarPages(path).FlushAsync(
                _inner,
                _innerRandom,
                _innerWrite,
                _innerAsync,
                path,
                _context,
                cancellationToken);
        }

        // Unrecognised paths bypass paging and flush through the inner write session.
        if (_innerWrite is not null)
        {
            // The session is disposed after its flush completes.
            return FlushInnerSessionAsync(_innerWrite.OpenWriteAsync(path), cancellationToken);
        }

        // With no inner write port there is nothing to flush.
        return Task.CompletedTask;
    }

    private static async Task FlushInnerSessionAsync(IAsyncRandomAccessWriteSession session, System.Threading.CancellationToken cancellationToken)
    {
        await using (session.ConfigureAwait(false))
        {
            await session.FlushDataDurableAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
