namespace DallaBex;

/// <summary>
/// Authoritative read path for <see cref="LorrovexInMemoryDatabase"/>: merges live storage,
/// expiration filtering, and index-backed enumeration. Calls <see cref="LorrovexLiveStore.EnterRead"/> /
/// <see cref="LorrovexLiveStore.ExitRead"/> around each live-store read; a published snapshot is read
/// without taking the lock.
/// </summary>
internal sealed class LorrovexReadKernel
{
    private readonly LorrovexLiveStore _live;
    private readonly TimeProvider _clock;
    private readonly Action _throwIfDisposed;
    private readonly Action<string, string> _tryDeleteExpired;

    /// <summary>
    /// All four dependencies are required. A null argument throws before any field is assigned.
    /// </summary>
    internal LorrovexReadKernel(
        LorrovexLiveStore live,
        TimeProvider clock,
        Action throwIfDisposed,
        Action<string, string> tryDeleteExpired)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(throwIfDisposed);
        ArgumentNullException.ThrowIfNull(tryDeleteExpired);
        _live = live;
        _clock = clock;
        _throwIfDisposed = throwIfDisposed;
        _tryDeleteExpired = tryDeleteExpired;
    }

    /// <summary>
    /// State is re-read from the live store on every access, so each locked section sees whatever
    /// state is current when it runs.
    /// </summary>
    private LorrovexInMemoryDatabaseState State => _live.State;

    private LorrovexPublishedReadSnapshot? Published => _live.Published;

    internal bool TryGetUtf8UnderLock(
        string collectionName,
        string documentId,
        out ReadOnlyMemory<byte> utf8JsonObject)
    {
        // Every public entry point checks disposal before touching the snapshot or the lock.
        _throwIfDisposed();
        // The snapshot is immutable once published, so a single read of
        // `Published` is sufficient (and matches every other read path in this
        // kernel).
        var snap = Published;
        if (snap is not null)
        {
            // Snapshot mode: skip the per-call EnterRead/ExitRead. The snapshot
            // has no live-store lock to honour.
            var stored = snap.TryGetDocument(collectionName, documentId);
            if (stored is null)
            {
                utf8JsonObject = default;
                return false;
            }
            byte[] bytes = stored.Utf8Payload;
            if (LorrovexTtlConstants.IsExpired(bytes, _clock.GetUtcNow()))
            {
                // The snapshot path also queues the expired document for deletion, so both paths
                // evict on read.
                _tryDeleteExpired(collectionName, documentId);
                utf8JsonObject = default;
                return false;
            }
            utf8JsonObject = bytes;
            return true;
        }
        LorrovexStoredDocument? found;
        bool expiredForCleanup;
        _live.EnterRead();
        try
        {
            // This helper hides an expired resident payload by returning null. The check below
            // tells that case apart from a missing document.
            found = TryGetStoredAssumingReadLockHeld(collectionName, documentId);
            // Detect "stored but expired" as well as "not stored at all" so an expired
            // document hidden by the lazy TTL filter is still evicted on read. The `out`
            // semantics are unchanged: expired → return false.
            expiredForCleanup = found is null
                && DocumentIsExpiredAssumingReadLock(collectionName, documentId);
        }
        finally
        {
            _live.ExitRead();
        }
        // The delete callback runs only after ExitRead, so eviction never happens while this
        // thread still holds the read lock. Expired reads always return false either way.
        if (expiredForCleanup)
        {
            _tryDeleteExpired(collectionName, documentId);
            utf8JsonObject = default;
            return false;
        }
        if (found is null)
        {
            utf8JsonObject = default;
            return false;
        }
        byte[] payload = found.Utf8Payload;
        // A payload that is not resident passes the lock-held helper, so TTL is checked again here
        // on the full payload.
        if (LorrovexTtlConstants.IsExpired(payload, _clock.GetUtcNow()))
        {
            _tryDeleteExpired(collectionName, documentId);
            utf8JsonObject = default;
            return false;
        }
        utf8JsonObject = payload;
        return true;
    }

    internal IReadOnlyList<LorrovexCollectionUtf8Entry> TryGetManyUtf8UnderLock(
        string collectionName,
        IReadOnlyList<string> documentIds)
    {
        _throwIfDisposed();
        ArgumentNullException.ThrowIfNull(documentIds);
        if (documentIds.Count == 0)
        {
            return Array.Empty<LorrovexCollectionUtf8Entry>();
        }

        var results = new List<LorrovexCollectionUtf8Entry>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in documentIds)
        {
            ArgumentNullException.ThrowIfNull(id);
            // Empty ids and repeated ids are skipped, so each id appears at most once, in
            // first-seen order. A null id throws even if earlier ids were already read.
            if (id.Length == 0 || !seen.Add(id))
            {
                continue;
            }

            if (!TryGetUtf8UnderLock(collectionName, id, out var bytes))
            {
                continue;
            }

            // ToArray gives each entry its own copy of the bytes rather than a view of the stored
            // payload.
            results.Add(new LorrovexCollectionUtf8Entry(id, bytes.ToArray()));
        }

        return results;
    }


    /// <summary>
    /// The caller must hold the read lock. This returns true only for a stored document whose
    /// payload is already expired.
    /// </summary>
    private bool DocumentIsExpiredAssumingReadLock(string collectionName, string documentId)
    {
        var stored = State.TryGetDocument(collectionName, documentId);
        return stored is not null && LorrovexTtlConstants.IsExpired(stored.Utf8Payload, _clock.GetUtcNow());
    }

    internal bool TryIsIdempotentBoolSetAlreadyApplied(
        string collectionName,
        string documentId,
        string fieldName,
        bool value,
        bool stampDocumentMetadataUtc)
    {
        // The bool comparison is delegated as a predicate over the top-level field of the stored
        // UTF-8 JSON.
        return TryIsIdempotentScalarAlreadyApplied(
            collectionName,
            documentId,
            utf8 => LorrovexUtf8JsonFieldAccess.TopLevelBoolEquals(utf8, fieldName, value),
            stampDocumentMetadataUtc);
    }

    internal bool TryIsIdempotentScalarAlreadyApplied(
        string collectionName,
        string documentId,
        Func<ReadOnlySpan<byte>, bool> matches,
        bool stampDocumentMetadataUtc)
    {
        // A stamped write changes metadata on every call, so it is never reported as already
        // applied and no lock is taken.
        if (stampDocumentMetadataUtc)
        {
            return false;
        }

        _throwIfDisposed();
        var snap = Published;
        if (snap is not null)
        {
            // Snapshot path: skip per-peek EnterRead/ExitRead. Snapshot is
            // immutable; no other writer can mutate it concurrently.
            var stored = snap.TryGetDocument(collectionName, documentId);
            if (stored is null
                || LorrovexTtlConstants.IsExpired(stored.Utf8Payload, _clock.GetUtcNow()))
            {
                return false;
            }
            return matches(stored.Utf8Payload);
        }
        _live.EnterRead();
        try
        {
            if (!TryGetUtf8AssumingReadLockHeld(collectionName, documentId, out var utf8))
            {
                return false;
            }

            return matches(utf8.Span);
        }
        finally
        {
            _live.ExitRead();
        }
    }

    internal bool TryGetUtf8AssumingReadLockHeld(
        string collectionName,
        string documentId,
        out ReadOnlyMemory<byte> utf8JsonObject)
    {
        var found = TryGetStoredAssumingReadLockHeld(collectionName, documentId);
        // The caller must hold the read lock. Both absent and expired documents yield false with a
        // default buffer.
        if (found is null || LorrovexTtlConstants.IsExpired(found.Utf8Payload, _clock.GetUtcNow()))
        {
            utf8JsonObject = default;
            return false;
        }

        utf8JsonObject = found.Utf8Payload;
        return true;
    }

    /// <summary>
    /// The caller must hold the read lock. int.MaxValue with open bounds means every id in the
    /// collection.
    /// </summary>
    internal IReadOnlyList<string> EnumerateIdsAssumingReadLockHeld(string collectionName) =>
        State.EnumerateDocumentIdsMerged(collectionName, null, null, int.MaxValue);

    /// <summary>Caller holds read lock; uses only the public <see cref="LorrovexInMemoryDatabaseState"/> API.</summary>
    internal LorrovexStoredDocument? TryGetStoredAssumingReadLockHeld(string collectionName, string documentId)
    {
        var stored = State.TryGetDocument(collectionName, documentId);
        // Lazy TTL evict: a resident-but-already-expired document must read as absent via point
        // and bulk paths.
        if (stored is not null
            && stored.TryGetResidentUtf8(out var residentUtf8)
            && LorrovexTtlConstants.IsExpired(residentUtf8, _clock.GetUtcNow()))
        {
            return null;
        }

        return stored;
    }

    internal LorrovexStoredDocument? TryGetStoredUnderLock(string collectionName, string documentId)
    {
        _throwIfDisposed();
        // Snapshot is immutable; a single read suffices. See TryGetUtf8UnderLock.
        var snap = Published;
        if (snap is not null)
        {
            // Snapshot path: lock-free.
            var byId = snap.TryGetDocument(collectionName, documentId);
            if (byId is not null
                && LorrovexTtlConstants.IsExpired(byId.Utf8Payload, _clock.GetUtcNow()))
            {
                return null;
            }
            return byId;
        }
        _live.EnterRead();
        try
        {
            // Lazy TTL hide parity with bulk paths.
            var byId = State.TryGetDocument(collectionName, documentId);
            if (byId is not null
                && LorrovexTtlConstants.IsExpired(byId.Utf8Payload, _clock.GetUtcNow()))
            {
                byId = null;
            }

            // After the TTL check, byId is either the live entry or null.
            return byId ?? null;
        }
        finally
        {
            _live.ExitRead();
        }
    }

    internal IReadOnlyList<string> EnumerateIdsUnderLock(string collectionName) =>
        CopySortedDocumentIdsUnderReadLock(collectionName);

    /// <summary>
    /// Streaming variant for paginated callers. The snapshot path yields the ids returned by
    /// <see cref="LorrovexPublishedReadSnapshot.EnumerateIds"/>; the live path copies the ids
    /// under the read lock and releases it before yielding.
    /// </summary>
    internal IEnumerable<string> EnumerateIdsStreaming(string collectionName)
    {
        _throwIfDisposed();
        var snap = Published;
        if (snap is not null)
        {
            // Snapshot path: no live-store lock needed.
            foreach (var id in snap.EnumerateIds(collectionName, null, null, int.MaxValue))
            {
                yield return id;
            }
            yield break;
        }
        // Live-store path buffers the ids under the read lock, so the lock
        // release happens before yield.
        _live.EnterRead();
        // The ids are copied into a list so the read lock is released before the first yield. A
        // consumer pausing between MoveNext calls therefore never holds the lock. As an iterator,
        // nothing here runs until enumeration starts, including the dispose check.
        System.Collections.Generic.List<string> buffered;
        try
        {
            buffered = State.EnumerateDocumentIdsMerged(collectionName, null, null, int.MaxValue);
        }
        finally
        {
            _live.ExitRead();
        }
        foreach (var id in buffered)
        {
            yield return id;
        }
    }

    /// <summary>Caller holds the collection lock (or read lock) for coherent iteration.</summary>
    internal System.Collections.Generic.List<string> CopySortedDocumentIdsUnderReadLock(string collectionName)
    {
        _throwIfDisposed();
        var snap = Published;
        if (snap is not null)
        {
            // The snapshot is immutable, so its id list needs no lock.
            return snap.EnumerateIds(collectionName, null, null, int.MaxValue);
        }
        _live.EnterRead();
        try
        {
            return State.EnumerateDocumentIdsMerged(collectionName, null, null, int.MaxValue);
        }
        finally
        {
            _live.ExitRead();
        }
    }

    /// <summary>
    /// Matching document ids in ordinal ID order, built with a short <see cref="LorrovexLiveStore.EnterRead"/> hold
    /// only (released before callers materialize snapshot byte rows). Index shape resolution already avoids
    /// scanning the full collection.
    /// </summary>
    internal System.Collections.Generic.List<string> CopySortedSecondaryIndexMatchIdsUnderReadLock(
        string collectionName,
        string topLevelJsonPropertyName,
        LorrovexIndexedFieldQuery query)
    {
        LorrovexCollectionName.Validate(collectionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(topLevelJsonPropertyName);
        ArgumentNullException.ThrowIfNull(query);
        _throwIfDisposed();
        _live.EnterRead();
        try
        {
            var state = State;
            var matchIds = state.SecondaryIndexes.Find(collectionName, topLevelJsonPropertyName, query, state.Directory);
            // An empty match set returns a fresh list, so callers may mutate the result.
            if (matchIds.Count == 0)
            {
                return new List<string>();
            }

            // Copied out of the index result so sorting never mutates index-owned data.
            var sorted = matchIds.ToList();
            // Ordinal sorting gives a deterministic id order whatever order the index set yields.
            sorted.Sort(StringComparer.Ordinal);
            return sorted;
        }
        finally
        {
            _live.ExitRead();
        }
    }

    /// <summary>
    /// Caller holds the collection lock (or read lock) for coherent iteration.
    /// Bounds are <c>[min, max)</c> ordinal; use <see langword="null"/> for an open bound.
    /// Snapshot path delegates to <see cref="LorrovexPublishedReadSnapshot.EnumerateIds"/>
    /// — no live-store walk.
    /// </summary>
    internal IReadOnlyList<string> EnumerateIdsInKeyRangeUnderReadLock(
        string collectionName,
        string? minInclusive,
        string? maxExclusive)
    {
        _throwIfDisposed();
        var snap = Published;
        if (snap is not null)
        {
            return snap.EnumerateIds(collectionName, minInclusive, maxExclusive, int.MaxValue);
        }
        _live.EnterRead();
        try
        {
            var state = State;
            // A collection with a directory is enumerated through the merged view. Otherwise the
            // sorted-key structure answers the range directly.
            return state.Directory != null
                ? state.EnumerateDocumentIdsMerged(collectionName, minInclusive, maxExclusive, int.MaxValue)
                : state.SortedKeys.EnumerateKeyRange(collectionName, minInclusive, maxExclusive);
        }
        finally
        {
            _live.ExitRead();
        }
    }

    /// <summary>
    /// Number of live ids in <c>[min, max)</c> ordinal without materialising the result list.
    /// </summary>
    internal int CountIdsInKeyRangeUnderReadLock(
        string collectionName,
        string? minInclusive,
        string? maxExclusive)
    {
        _throwIfDisposed();
        var snap = Published;
        if (snap is not null)
        {
            return snap.CountIds(collectionName, minInclusive, maxExclusive);
        }
        _live.EnterRead();
        try
        {
            var state = State;
            // This counting branch mirrors the enumeration branch so counts and listings agree on
            // the same state.
            return state.Directory != null
                ? state.CountDocumentsMerged(collectionName, minInclusive, maxExclusive)
                : state.SortedKeys.CountKeyRange(collectionName, minInclusive, maxExclusive);
        }
        finally
        {
            _live.ExitRead();
        }
    }

    /// <summary>
    /// Caller holds the collection lock (or read lock) for coherent iteration.
    /// Live sorted-key path walks the per-collection ordered keys in descending
    /// order; directory-backed collections use the merged descending enumeration.
    /// Snapshot path delegates to
    /// <see cref="LorrovexPublishedReadSnapshot.EnumerateIdsDescending"/>.
    /// </summary>
    internal IReadOnlyList<string> EnumerateIdsInKeyRangeDescendingUnderReadLock(
        string collectionName,
        string? minInclusive,
        string? maxExclusive,
        int skip,
        int limit)
    {
        _throwIfDisposed();
        var snap = Published;
        if (snap is not null)
        {
            // Skip and limit are passed straight through. Both live branches take the same
            // descending parameters.
            return snap.EnumerateIdsDescending(collectionName, minInclusive, maxExclusive, skip, limit);
        }
        _live.EnterRead();
        try
        {
            var state = State;
            return state.Directory != null
                ? state.EnumerateDocumentIdsMergedDescending(collectionName, minInclusive, maxExclusive, skip, limit)
                : state.SortedKeys.EnumerateKeyRangeDescending(collectionName, minInclusive, maxExclusive, skip, limit);
        }
        finally
        {
            _live.ExitRead();
        }
    }

    /// <summary>
    /// Caller holds the collection lock (or read lock) for coherent iteration.
    /// Snapshot path delegates to <see cref="LorrovexPublishedReadSnapshot.EnumerateIds"/>
    /// using prefix-bounded ordinal range and a <see cref="StringComparison.Ordinal"/> filter
    /// (matches the live-store semantics on sorted id lists).
    /// </summary>
    internal IReadOnlyList<string> EnumerateIdsWithPrefixUnderReadLock(string collectionName, string prefix)
    {
        _throwIfDisposed();
        var snap = Published;
        if (snap is not null)
        {
            // An empty prefix matches everything, so the full id list is returned without
            // filtering.
            if (prefix.Length == 0)
            {
                return snap.EnumerateIds(collectionName, null, null, int.MaxValue);
            }
            var rangeMax = prefix + char.MaxValue;
            var ids = snap.EnumerateIds(collectionName, prefix, rangeMax, int.MaxValue);
            ids.RemoveAll(k => !k.StartsWith(prefix, StringComparison.Ordinal));
            return ids;
        }
        _live.EnterRead();
        try
        {
            var state = State;
            if (prefix.Length == 0)
            {
                return state.EnumerateDocumentIdsMerged(collectionName, null, null, int.MaxValue);
            }

            // This builds the same exclusive upper bound as the snapshot branch. The StartsWith
            // loop below is the filter that decides membership, not the range.
            var rangeMax = prefix + char.MaxValue;
            var idsFromRange = state.Directory != null
                ? state.EnumerateDocumentIdsMerged(collectionName, prefix, rangeMax, int.MaxValue)
                : state.SortedKeys.EnumerateKeyRange(collectionName, prefix, rangeMax).ToList();

            var output = new List<string>();
            foreach (var id in idsFromRange)
            {
                if (id.StartsWith(prefix, StringComparison.Ordinal))
                {
                    output.Add(id);
                }
            }

            return output;
        }
        finally
        {
            _live.ExitRead();
        }
    }

    /// <summary>
    /// Caller holds the collection lock (or read lock) for coherent iteration.
    /// Snapshot path delegates to <see cref="LorrovexPublishedReadSnapshot.EnumerateIds"/>
    /// and pulls body + length from each entry's <see cref="LorrovexStoredDocument"/>;
    /// the snapshot is immutable, so no <see cref="LorrovexLiveStore.EnterRead"/>
    /// scope is needed here.
    /// </summary>
    internal List<(string Id, int Utf8ByteLength, byte[]? Utf8Payload)> CopySortedPrimaryKeySnapshotRowsUnderReadLock(
        string collectionName,
        bool includeUtf8Bodies)
    {
        LorrovexCollectionName.Validate(collectionName);
        _throwIfDisposed();
        // Each pair holds an id and its resolved entry, built either from the snapshot or under
        // the read lock.
        List<(string Id, LorrovexStoredDocument? Stored)> ids;
        var snap = Published;
        if (snap is not null)
        {
            var rawIds = snap.EnumerateIds(collectionName, null, null, int.MaxValue);
            ids = new List<(string, LorrovexStoredDocument?)>(rawIds.Count);
            foreach (var rawId in rawIds)
            {
                // Ids with no stored entry in the snapshot are dropped rather than emitted with
                // zero length.
                var stored = snap.TryGetDocument(collectionName, rawId);
                if (stored is not null)
                {
                    ids.Add((rawId, stored));
                }
            }
        }
        else
        {
            // Snapshot the list under the read lock, then close before peeking each payload.
            _live.EnterRead();
            List<string> rawIds;
            try
            {
                var state = State;
                rawIds = state.EnumerateDocumentIdsMerged(collectionName, null, null, int.MaxValue);
                ids = new List<(string, LorrovexStoredDocument?)>(rawIds.Count);
                foreach (var rawId in rawIds)
                {
                    // Payload references are captured while the lock is held. Materialisation then
                    // reads them after the lock is released.
                    var stored = state.TryGetDocument(collectionName, rawId);
                    if (stored is not null)
                    {
                        ids.Add((rawId, stored));
                    }
                }
            }
            finally
            {
                _live.ExitRead();
            }
        }

        return MaterializeSnapshotRows(ids, includeUtf8Bodies);
    }

    /// <summary>
    /// Caller holds the collection lock (or read lock) for coherent iteration.
    /// The index match resolution stays under a short <see cref="LorrovexLiveStore.EnterRead"/>;
    /// per-id metadata peek runs outside the lock.
    /// </summary>
    internal List<(string Id, int Utf8ByteLength, byte[]? Utf8Payload)> CopySortedSecondaryIndexMatchSnapshotRowsUnderReadLock(
        string collectionName,
        string topLevelJsonPropertyName,
        LorrovexIndexedFieldQuery query,
        bool includeUtf8Bodies)
    {
        LorrovexCollectionName.Validate(collectionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(topLevelJsonPropertyName);
        ArgumentNullException.ThrowIfNull(query);
        _throwIfDisposed();
        _live.EnterRead();
        List<(string Id, LorrovexStoredDocument? Stored)> ids;
        try
        {
            var state = State;
            var matchIds = state.SecondaryIndexes.Find(collectionName, topLevelJsonPropertyName, query, state.Directory);
            if (matchIds.Count == 0)
            {
                // Returning inside try still runs the finally block, so the read lock is released.
                return new List<(string, int, byte[]?)>();
            }

            var sorted = matchIds.ToList();
            sorted.Sort(StringComparer.Ordinal);
            ids = new List<(string, LorrovexStoredDocument?)>(sorted.Count);
            foreach (var rawId in sorted)
            {
                // The stored entry may be null. Such rows are kept and materialise with a length
                // of 0 and no body.
                ids.Add((rawId, state.TryGetDocument(collectionName, rawId)));
            }
        }
        finally
        {
            _live.ExitRead();
        }

        return MaterializeSnapshotRows(ids, includeUtf8Bodies);
    }

    /// <summary>
    /// Shared tail of the snapshot-rows pair: takes already-resolved (id,
    /// stored) cells and produces the (Id, ByteLength, Body?) rows. Caller
    /// owns whatever lock that produces the cells; this method does not
    /// touch live state.
    /// </summary>
    private static List<(string Id, int Utf8ByteLength, byte[]? Utf8Payload)> MaterializeSnapshotRows(
        List<(string Id, LorrovexStoredDocument? Stored)> cells,
        bool includeUtf8Bodies)
    {
        if (!includeUtf8Bodies)
        {
            var meta = new List<(string Id, int Utf8ByteLength, byte[]? Utf8Payload)>(cells.Count);
            // With 32 or more rows the byte-length peeks run in parallel. Each iteration writes
            // only its own slot i of a preallocated array, so rows keep the ordinal order of cells
            // without any locking.
            if (cells.Count >= 32)
            {
                var parallelMeta = new (string Id, int Utf8ByteLength, byte[]? Utf8Payload)[cells.Count];
                Parallel.For(0, cells.Count,
                             new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
                             i =>
                             {
                                 var (rowId, stored) = cells[i];
                                 // A null stored entry gives a byte length of 0 and a null body.
                                 parallelMeta[i] = (rowId, stored?.PeekUtf8ByteLength() ?? 0, null);
                             });
                meta.AddRange(parallelMeta);
            }
            else
            {
                foreach (var (rowId, stored) in cells)
                {
                    meta.Add((rowId, stored?.PeekUtf8ByteLength() ?? 0, null));
                }
            }

            return meta;
        }

        var inline = new (string Id, int Utf8ByteLength, byte[]? Utf8Payload)[cells.Count];
        // This uses the same 32-row threshold as the metadata branch. Each index is written by
        // exactly one iteration, so output order matches input order.
        if (cells.Count >= 32)
        {
            Parallel.For(0, cells.Count,
                         new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
                         i =>
                         {
                             var (rowId, stored) = cells[i];
                             var original = stored?.Utf8Payload;
                             inline[i] = (
                                 rowId,
                                 original?.Length ?? stored?.PeekUtf8ByteLength() ?? 0,
                                 original);
                         });
        }
        else
        {
            for (var i = 0; i < cells.Count; i++)
            {
                var (rowId, stored) = cells[i];
                var original = stored?.Utf8Payload;
                inline[i] = (
                    rowId,
                    original?.Length ?? stored?.PeekUtf8ByteLength() ?? 0,
                    original);
            }
        }

        // This copies the filled array into a new list of the same order.
        return [.. inline];
    }

    internal bool TryGetHotInt64(string collectionName, string documentId, string fieldName, out long value)
    {
        _throwIfDisposed();
        _live.EnterRead();
        try
        {
            // Hot-column reads go to live state only, even when a snapshot is published.
            return State.HotColumns.TryGet(collectionName, documentId, fieldName, out value);
        }
        finally
        {
            _live.ExitRead();
        }
    }

    /// <summary>
    /// True when a document exists with a peeked (possibly stale) UTF-8 buffer. No deserialization.
    /// </summary>
    internal bool ContainsStoredDocument(string collectionName, string documentId)
    {
        _throwIfDisposed();
        _live.EnterRead();
        try
        {
            // Existence only: no TTL filter is applied, so an expired document still counts as
            // present.
            return State.TryGetDocument(collectionName, documentId) is not null;
        }
        finally
        {
            _live.ExitRead();
        }
    }

    /// <summary>
    /// Returns UTF-8 payload if the document is in <see cref="LorrovexInMemoryDatabaseState"/> maps,
    /// including <see cref="LorrovexInMemoryDatabaseState.PeekedMetadataOnly"/> stubs (no TTL filter).
    /// </summary>
    internal bool TryPeekStoredUtf8(string collectionName, string documentId, out ReadOnlyMemory<byte> utf8JsonObject)
    {
        _throwIfDisposed();
        _live.EnterRead();
        try
        {
            var stored = State.TryGetDocument(collectionName, documentId);
            if (stored is null)
            {
                // A live-state entry wins over the published snapshot. The snapshot is consulted
                // only when live storage has no entry, and that check happens while the read lock
                // is still held.
                var snap = Published;
                if (snap is not null)
                {
                    stored = snap.TryGetDocument(collectionName, documentId);
                }
            }

            if (stored is null)
            {
                utf8JsonObject = default;
                return false;
            }

            utf8JsonObject = stored.Utf8Payload;
            return true;
        }
        finally
        {
            _live.ExitRead();
        }
    }
}
