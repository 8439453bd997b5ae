/*
 * Caches decoded versioned rows by row index across 32 lock stripes, each holding clean rows,
 * dirty rows and tombstone overlays that keep only header ids and a deferred slab reference. Only
 * clean rows count against capacity; they are tracked in a FIFO queue under a separate order gate,
 * with a per-index count of queue entries so stale entries from removed or reloaded rows can be
 * skipped. Lookups prefer dirty over tombstone over clean, and marking a row dirty displaces any
 * clean copy. When stale queue entries outnumber capacity, the queue is compacted before eviction
 * runs.
 */
namespace TalreVio;

/// <summary>
/// Tier-1 bounded clean-row cache with dirty overlay retention. Dirty rows and tombstone overlays are not evicted
/// and remain resident until removed; clean rows participate in FIFO eviction only.
/// </summary>
internal sealed class LorrovexBoundedDecodedRowCache
{
    internal const int DefaultCapacity = 1024;

    private const int StripeCount = 32;

    private readonly Stripe[] _stripes;
    private readonly int _capacity;
    /// <summary>
    /// Clean rows across all stripes; changed with Interlocked because SetDirty and Remove adjust
    /// it under a stripe gate only, not the order gate.
    /// </summary>
    private int _cleanCount;
    /// <summary>
    /// Indices in order of clean insertion; may hold stale or repeated indices, so its length can
    /// exceed _cleanCount.
    /// </summary>
    private readonly System.Collections.Generic.Queue<int> _cleanOrder = new();
    /// <summary>
    /// Queue entries per index, so eviction acts only on an index's newest entry.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, int> _queuedCounts = new();
    private readonly System.Threading.Lock _orderGate = new();

    internal LorrovexBoundedDecodedRowCache(int capacity = DefaultCapacity)
    {
        System.ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        _capacity = capacity;
        _stripes = new Stripe[StripeCount];
        for (var i = 0; i < StripeCount; i++)
            _stripes[i] = new Stripe();
    }

    internal int Capacity => _capacity;

    internal int CleanCount => System.Threading.Volatile.Read(ref _cleanCount);

    /// <summary>
    /// Counts tombstones as dirty too; stripes are locked one at a time, so the total is not atomic
    /// under concurrent writes.
    /// </summary>
    internal int DirtyCount
    {
        get
        {
            var total = 0;
            for (var s = 0; s < StripeCount; s++)
            {
                var stripe = _stripes[s];
                lock (stripe.Gate)
                    total += stripe.Dirty.Count + stripe.Tombstones.Count;
            }

            return total;
        }
    }

    internal int LiveDirtyCount
    {
        get
        {
            var total = 0;
            for (var s = 0; s < StripeCount; s++)
            {
                var stripe = _stripes[s];
                lock (stripe.Gate)
                    total += stripe.Dirty.Count;
            }

            return total;
        }
    }

    internal int TombstoneOverlayCount
    {
        get
        {
            var total = 0;
            for (var s = 0; s < StripeCount; s++)
            {
                var stripe = _stripes[s];
                lock (stripe.Gate)
                    total += stripe.Tombstones.Count;
            }

            return total;
        }
    }

    internal void Clear()
    {
        for (var s = 0; s < StripeCount; s++)
        {
            var stripe = _stripes[s];
            lock (stripe.Gate)
            {
                stripe.Clean.Clear();
                stripe.Dirty.Clear();
                stripe.Tombstones.Clear();
            }
        }

        lock (_orderGate)
        {
            _cleanOrder.Clear();
            _queuedCounts.Clear();
            System.Threading.Volatile.Write(ref _cleanCount, 0);
        }
    }

    /// <summary>
    /// Returns how many clean rows were dropped; dirty rows and tombstones stay, so the whole queue
    /// can be emptied.
    /// </summary>
    internal int EvictAllClean()
    {
        var evicted = 0;
        for (var s = 0; s < StripeCount; s++)
        {
            var stripe = _stripes[s];
            lock (stripe.Gate)
            {
                evicted += stripe.Clean.Count;
                stripe.Clean.Clear();
            }
        }

        lock (_orderGate)
        {
            _cleanOrder.Clear();
            _queuedCounts.Clear();
            System.Threading.Volatile.Write(ref _cleanCount, 0);
        }

        return evicted;
    }

    internal bool TryGet(int rowIndex, out LorrovexVersionedRow row)
    {
        var stripe = StripeFor(rowIndex);
        lock (stripe.Gate)
        {
            if (stripe.Dirty.TryGetValue(rowIndex, out row))
                return true;
            if (stripe.Tombstones.TryGetValue(rowIndex, out var tombstone))
            {
                // A tombstone is rebuilt as a row with no cells that carries the stored ids and
                // slab reference.
                row = new LorrovexVersionedRow(
                    tombstone.LogicalTypeName,
                    System.Collections.Immutable.ImmutableArray<ValmeDor.LorrovexCellValue>.Empty,
                    tombstone.Xmin,
                    tombstone.Xmax,
                    tombstone.Slab,
                    int.MinValue);
                return true;
            }

            return stripe.Clean.TryGetValue(rowIndex, out row);
        }
    }

    internal void SetClean(int rowIndex, LorrovexVersionedRow row)
    {
        var addedCleanSlot = false;
        var stripe = StripeFor(rowIndex);
        lock (stripe.Gate)
        {
            // A dirty or tombstoned entry is newer than anything loaded from storage, so the clean
            // copy is dropped.
            if (stripe.Dirty.ContainsKey(rowIndex) || stripe.Tombstones.ContainsKey(rowIndex))
                return;
            addedCleanSlot = !stripe.Clean.ContainsKey(rowIndex);
            stripe.Clean[rowIndex] = row;
        }

        // Replacing an existing clean entry keeps its queue position and count.
        if (!addedCleanSlot)
            return;
        lock (_orderGate)
        {
            _cleanOrder.Enqueue(rowIndex);
            _queuedCounts[rowIndex] = _queuedCounts.GetValueOrDefault(rowIndex) + 1;
            System.Threading.Interlocked.Increment(ref _cleanCount);
            // Example: capacity 1024 with 1030 clean rows and 2100 queued entries gives 1070 stale
            // entries, which exceeds 1024 and triggers compaction.
            if (_cleanOrder.Count - _cleanCount > _capacity)
                CompactCleanOrder();
            EvictCleanOverflow();
        }
    }

    internal void SetDirty(int rowIndex, LorrovexVersionedRow row)
    {
        var stripe = StripeFor(rowIndex);
        lock (stripe.Gate)
        {
            // Leaving the clean set lowers _cleanCount but leaves the queue entry, which eviction
            // or compaction later discards.
            if (stripe.Clean.Remove(rowIndex))
                System.Threading.Interlocked.Decrement(ref _cleanCount);
            // A deleted row (nonzero Xmax) with a deferred slab becomes a tombstone overlay;
            // otherwise any old tombstone is cleared and the full row is stored as dirty.
            if (TryStoreTombstone(stripe, rowIndex, row))
                return;
            stripe.Tombstones.Remove(rowIndex);
            stripe.Dirty[rowIndex] = row;
        }
    }

    internal void Remove(int rowIndex)
    {
        var stripe = StripeFor(rowIndex);
        lock (stripe.Gate)
        {
            if (stripe.Clean.Remove(rowIndex))
                System.Threading.Interlocked.Decrement(ref _cleanCount);
            stripe.Dirty.Remove(rowIndex);
            stripe.Tombstones.Remove(rowIndex);
        }
    }

    private sealed class Stripe
    {
        internal readonly System.Threading.Lock Gate = new();
        internal readonly System.Collections.Generic.Dictionary<int, LorrovexVersionedRow> Clean = new();
        internal readonly System.Collections.Generic.Dictionary<int, LorrovexVersionedRow> Dirty = new();
        internal readonly System.Collections.Generic.Dictionary<int, TombstoneOverlay> Tombstones = new();
    }

    /// <summary>
    /// The uint cast keeps negative indices in range: -1 becomes 4294967295, which maps to stripe
    /// 31.
    /// </summary>
    private Stripe StripeFor(int rowIndex) =>
        _stripes[(int)((uint)rowIndex % StripeCount)];

    private static bool TryStoreTombstone(Stripe s, int rowIndex, LorrovexVersionedRow row)
    {
        if (row.Xmax == 0 || row.DeferredSlab is null)
            return false;
        s.Dirty.Remove(rowIndex);
        s.Tombstones[rowIndex] = new TombstoneOverlay(row.LogicalTypeName, row.Xmin, row.Xmax, row.DeferredSlab.Value);
        return true;
    }

    private readonly record struct TombstoneOverlay(
        string LogicalTypeName,
        ulong Xmin,
        ulong Xmax,
        LorrovexDeferredSlabRowRef Slab);

    private void EvictCleanOverflow()
    {
        // Stops once the count is back within capacity or the queue runs dry.
        while (_cleanCount > _capacity && _cleanOrder.Count > 0)
        {
            var victim = _cleanOrder.Dequeue();
            var remaining = _queuedCounts.GetValueOrDefault(victim) - 1;
            if (remaining > 0)
            {
                // A later queue entry stands for the current clean load of this index.
                _queuedCounts[victim] = remaining;
                continue;
            }

            _queuedCounts.Remove(victim);
            var stripe = StripeFor(victim);
            lock (stripe.Gate)
            {
                // An index that went dirty after its clean load is kept; its queue entry is
                // already consumed.
                if (stripe.Dirty.ContainsKey(victim) || stripe.Tombstones.ContainsKey(victim))
                    continue;
                if (stripe.Clean.Remove(victim))
                    System.Threading.Interlocked.Decrement(ref _cleanCount);
            }
        }
    }

    private void CompactCleanOrder()
    {
        // Keeps only the newest queue entry of each index that is still clean, in FIFO order.
        var entries = _cleanOrder.ToArray();
        _cleanOrder.Clear();
        _queuedCounts.Clear();
        var seen = new System.Collections.Generic.HashSet<int>();
        var kept = new System.Collections.Generic.List<int>();
        // Walking backward, the first occurrence met is the newest, and seen drops older
        // duplicates.
        for (var i = entries.Length - 1; i >= 0; i--)
        {
            var index = entries[i];
            if (!seen.Add(index))
                continue;
            var stripe = StripeFor(index);
            lock (stripe.Gate)
            {
                if (!stripe.Clean.ContainsKey(index))
                    continue;
            }

            kept.Add(index);
        }

        // kept is newest-first, so enqueueing it in reverse restores FIFO order, each index with a
        // count of one.
        for (var i = kept.Count - 1; i >= 0; i--)
        {
            _cleanOrder.Enqueue(kept[i]);
            _queuedCounts[kept[i]] = 1;
        }
    }
}
