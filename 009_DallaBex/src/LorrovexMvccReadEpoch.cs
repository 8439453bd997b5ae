using System;
using System.Collections.Generic;

namespace DallaBex;

/// <summary>
/// Lock-free read view pinned at one generation: the frozen overlay buckets, the RAM page
/// generation and the directory root pinned by <see cref="LorrovexLiveStore.BeginSnapshotIsolation"/>.
/// Later commits copy pinned pages before writing, so the view does not move. Dispose runs the
/// release callback once to drop the pins.
/// </summary>
internal sealed class LorrovexMvccReadEpoch : ILorrovexReadEpoch
{
    private readonly LorrovexDocumentDirectory? _directory;
    private readonly LorrovexDocumentPager? _pager;
    private readonly Dictionary<string, Dictionary<string, LorrovexStoredDocument>> _frozen;
    private readonly int _rootPageId;
    private readonly LorrovexBtreeRootPin? _rootPin;
    private readonly ulong _generation;
    private readonly LorrovexPageGeneration? _ramPages;
    private Action? _release;

    internal LorrovexMvccReadEpoch(
        LorrovexDocumentDirectory? directory,
        LorrovexDocumentPager? pager,
        Dictionary<string, Dictionary<string, LorrovexStoredDocument>> frozen,
        int rootPageId,
        LorrovexBtreeRootPin? rootPin,
        ulong generation,
        Action release,
        LorrovexPageGeneration? ramPages)
    {
        ArgumentNullException.ThrowIfNull(frozen);
        ArgumentNullException.ThrowIfNull(release);
        _directory = directory;
        _pager = pager;
        _frozen = frozen;
        _rootPageId = rootPageId;
        _rootPin = rootPin;
        _generation = generation;
        _release = release;
        _ramPages = ramPages;
    }

    public LorrovexIsolationLevel Isolation => LorrovexIsolationLevel.MvccPageSnapshot;

    public ulong Generation => _generation;

    /// <summary>
    /// The pinned view stays readable until disposed; it has no handle on the live generation, so
    /// this turns false only on dispose.
    /// </summary>
    public bool IsCurrent => Volatile.Read(ref _release) is not null;

    public ILorrovexReadEpochCollection GetCollection(string collectionName)
    {
        ThrowIfDisposed();
        LorrovexCollectionName.Validate(collectionName);
        return new LorrovexMvccReadEpochCollection(this, collectionName);
    }

    /// <summary>
    /// Lookup order as in <see cref="LorrovexPublishedReadSnapshot.TryGetDocument"/>: frozen overlay,
    /// then RAM pages, then the paged blob at the pinned root.
    /// </summary>
    internal bool TryGetUtf8(string collectionName, string documentId, out ReadOnlyMemory<byte> utf8JsonObject)
    {
        ThrowIfDisposed();
        var stored = TryGetDocument(collectionName, documentId);
        if (stored is null)
        {
            utf8JsonObject = default;
            return false;
        }

        utf8JsonObject = stored.Utf8Payload;
        return true;
    }

    /// <summary>Directory ids at the pin merged with the frozen overlay ids, ordinal, no duplicates.</summary>
    internal IReadOnlyList<string> EnumerateIds(string collectionName)
    {
        ThrowIfDisposed();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (_directory != null)
        {
            var ids = _rootPin != null
                ? _directory.EnumerateIdsAtPin(_rootPin, collectionName, null, null)
                : _directory.EnumerateIdsAtRoot(_rootPageId, collectionName, null, null);
            foreach (var id in ids)
            {
                seen.Add(id);
            }
        }

        if (_frozen.TryGetValue(collectionName, out var bucket))
        {
            foreach (var id in bucket.Keys)
            {
                seen.Add(id);
            }
        }

        var list = new List<string>(seen);
        list.Sort(StringComparer.Ordinal);
        return list;
    }

    public void Dispose()
    {
        // The release callback unpins the root, the RAM pages and the overlay buckets; it must run
        // exactly once.
        Interlocked.Exchange(ref _release, null)?.Invoke();
    }

    private LorrovexStoredDocument? TryGetDocument(string collectionName, string documentId)
    {
        if (_frozen.TryGetValue(collectionName, out var bucket)
            && bucket.TryGetValue(documentId, out var hotDoc))
        {
            return hotDoc;
        }

        if (_directory == null)
        {
            return null;
        }

        var found = _rootPin != null
            ? _directory.TryGetBlobAtPin(_rootPin, collectionName, documentId, out var blob)
            : _directory.TryGetBlobAtRoot(_rootPageId, collectionName, documentId, out blob);
        if (!found)
        {
            return null;
        }

        if (_ramPages != null && _ramPages.TryRead(blob, out var pageDoc))
        {
            return pageDoc;
        }

        return _pager != null && blob.Offset >= 0 ? LorrovexStoredDocument.FromLocator(_pager, blob) : null;
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(Volatile.Read(ref _release) is null, this);
}
