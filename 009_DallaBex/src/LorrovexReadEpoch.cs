/*
 * Provides a read view over the live store that holds the store's read lock for its whole
 * lifetime. The epoch enters the read lock in its constructor, records the generation, and exits
 * the lock once on Dispose. The collection views it hands out read the live store directly. On
 * each call they check a callback, so they throw once the epoch is disposed.
 */
using System;
using System.Collections.Generic;

namespace DallaBex;

/// <summary>
/// Collection view used inside a LorrovexReadEpoch; it reads the live store directly and relies on
/// the epoch holding the read lock.
/// </summary>
internal sealed class LorrovexReadEpochCollection : ILorrovexReadEpochCollection
{
    private readonly LorrovexReadKernel _reads;
    private readonly string _collectionName;

    /// <summary>
    /// The owning epoch sets this to a closure over its disposed flag. When it is left null, the
    /// view never reports disposal.
    /// </summary>
    internal Func<bool>? IsEpochDisposed { private get; init; }

    internal LorrovexReadEpochCollection(LorrovexReadKernel reads, string collectionName)
    {
        _reads = reads;
        _collectionName = collectionName;
    }

    private void ThrowIfEpochDisposed()
    {
        if (IsEpochDisposed?.Invoke() == true)
        {
            throw new ObjectDisposedException(nameof(LorrovexReadEpoch));
        }
    }

    public bool TryGetUtf8ById(string documentId, out ReadOnlyMemory<byte> utf8JsonObject)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        ThrowIfEpochDisposed();
        // The read skips taking the lock because the check above ensures the epoch, and so its
        // read lock, is still live.
        return _reads.TryGetUtf8AssumingReadLockHeld(_collectionName, documentId, out utf8JsonObject);
    }

    public System.Text.Json.JsonElement? TryGetById(string documentId)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        ThrowIfEpochDisposed();
        return LorrovexUtf8JsonDocuments.TryParseObject(
            _reads.TryGetUtf8AssumingReadLockHeld(_collectionName, documentId, out ReadOnlyMemory<byte> utf8),
            utf8);
    }

    public IReadOnlyList<string> EnumerateDocumentIds()
    {
        ThrowIfEpochDisposed();
        return _reads.EnumerateIdsAssumingReadLockHeld(_collectionName);
    }
}
/// <summary>
/// Read-only view of the committed state at the generation current when it was opened.
/// Holds the live store's read lock until disposed.
/// </summary>
internal sealed class LorrovexReadEpoch : ILorrovexReadEpoch
{
    private readonly LorrovexLiveStore _live;
    private readonly LorrovexReadKernel _reads;
    private readonly ulong _generationAtStart;
    private bool _disposed;

    internal LorrovexReadEpoch(LorrovexLiveStore live, LorrovexReadKernel reads)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(reads);

        _live = live;
        _reads = reads;
        // Entering the lock first means the generation is recorded while this epoch already holds
        // the read lock.
        _live.EnterRead();
        _generationAtStart = _live.Generation;
    }

    public LorrovexIsolationLevel Isolation => LorrovexIsolationLevel.ReadEpochSnapshot;

    public ulong Generation => _generationAtStart;

    /// <summary>
    /// This is false once the epoch is disposed or once the live generation differs from the
    /// recorded one. For example, an epoch opened at generation 7 reports true until the store
    /// reports 8.
    /// </summary>
    public bool IsCurrent => !_disposed && _live.Generation == _generationAtStart;

    public ILorrovexReadEpochCollection GetCollection(string collectionName)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        LorrovexCollectionName.Validate(collectionName);
        // The lambda reads the epoch's field on every call, so views obtained earlier start
        // throwing ObjectDisposedException after Dispose.
        return new LorrovexReadEpochCollection(_reads, collectionName) { IsEpochDisposed = () => _disposed };
    }

    public void Dispose()
    {
        // Repeated Dispose calls return early, so the read lock is exited only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _live.ExitRead();
    }
}
