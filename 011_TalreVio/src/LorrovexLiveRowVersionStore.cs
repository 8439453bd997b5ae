/*
 * Keeps versioned rows in a list of slots, storing each one in one of two forms. A row that has
 * dense Int32 cells, no deferred slab and an empty cell array, and whose dense array is non-null,
 * is unpacked into the slot's own fields; any other row is kept as a heap reference. Add and the
 * indexer setter choose the form by the same test. Reads either return the heap row or build a new
 * row from the packed fields. The Try methods read stamps and cells from either form without
 * building a row, and the compaction and estimate methods scan every slot.
 */
using System.Collections.Immutable;
using ValmeDor;

namespace TalreVio;

internal sealed class LorrovexLiveRowVersionStore
{
    /// <summary>
    /// Each slot uses exactly one form: either Heap is set, or the Packed fields are.
    /// </summary>
    private readonly List<Slot> _items = [];

    internal int Count => _items.Count;

    /// <summary>
    /// Linear scan on every read; counts slots with no heap row and a non-null dense array,
    /// including ones whose array is empty.
    /// </summary>
    internal int PackedInt32Count
    {
        get
        {
            int c = 0;
            for (int i = 0; i < _items.Count; i++)
            {
                Slot s = _items[i];
                if (s.Heap is null && s.PackedDense is not null)
                {
                    c++;
                }
            }

            return c;
        }
    }

    internal int Capacity
    {
        get => _items.Capacity;
        set => _items.Capacity = value;
    }

    internal LorrovexVersionedRow this[int index]
    {
        get => MaterializeWithoutRetaining(index);
        set
        {
            // The packed form has no place for a cell array or a deferred slab, so rows carrying
            // either always fall through to the heap form.
            if (value.HasInt32DenseCells && !value.DeferredSlab.HasValue && value.Cells.IsDefaultOrEmpty)
            {
                int[]? multiDense = value.Int32DenseCells;
                if (multiDense is not null)
                {
                    _items[index] = new Slot
                    {
                        PackedType = value.LogicalTypeName,
                        PackedXmin = value.Xmin,
                        PackedXmax = value.Xmax,
                        PackedDense = multiDense,
                        PackedOverlay = value.InlineInt32ValOverlay
                    };

                    return;
                }
            }

            _items[index] = new Slot { Heap = value };
        }
    }

    internal void Add(LorrovexVersionedRow row)
    {
        if (row.HasInt32DenseCells && !row.DeferredSlab.HasValue && row.Cells.IsDefaultOrEmpty)
        {
            int[]? multiDense = row.Int32DenseCells;
            if (multiDense is not null)
            {
                _items.Add(new Slot
                {
                    PackedType = row.LogicalTypeName,
                    PackedXmin = row.Xmin,
                    PackedXmax = row.Xmax,
                    PackedDense = multiDense,
                    PackedOverlay = row.InlineInt32ValOverlay
                });
                return;
            }
        }

        _items.Add(new Slot { Heap = row });
    }

    internal void EnsureCapacity(int capacity) => _items.EnsureCapacity(capacity);

    internal void RemoveRange(int index, int count) => _items.RemoveRange(index, count);

    internal void Clear() => _items.Clear();

    /// <summary>
    /// Drops row slots whose delete XID is at or below a finalized-reader horizon.
    /// This is a bounded compaction step for bulk-heap tables: it does not mutate surviving rows.
    /// </summary>
    internal int CompactInvisibleThrough(ulong horizon, int maxRowsToRemove)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maxRowsToRemove);
        // A zero limit or an empty list returns before the scan, so the list's capacity is left
        // untouched.
        if (maxRowsToRemove == 0 || _items.Count == 0)
        {
            return 0;
        }

        // In-place stable compaction: kept slots slide down to the write position. For example,
        // with xmax values [0, 5, 9, 3], horizon 5 and a limit of 1, the slot with xmax 5 is
        // dropped, but the slot with xmax 3 is kept because the limit is already reached, leaving
        // three slots.
        int write = 0;
        int removed = 0;
        int n = _items.Count;
        for (int read = 0; read < n; read++)
        {
            Slot s = _items[read];
            // An xmax of zero marks a row that has not been deleted, so it is never removed,
            // whatever the horizon.
            ulong xmax = s.Heap?.Xmax ?? s.PackedXmax;
            if (xmax > 0UL && horizon >= xmax && removed < maxRowsToRemove)
            {
                removed++;
                continue;
            }

            if (write != read)
            {
                _items[write] = s;
            }

            write++;
        }

        // The tail is removed and capacity trimmed only when at least one slot was dropped.
        if (write < n)
        {
            _items.RemoveRange(write, n - write);
            _items.TrimExcess();
        }

        return removed;
    }

    internal bool TryGetPackedInt32(int index, out int[] dense, out ulong xmin, out ulong xmax)
    {
        Slot s = _items[index];
        if (s.Heap is null)
        {
            int[]? pd = s.PackedDense;
            // A packed slot with an empty dense array is reported as not packed, with an empty
            // array and zero stamps.
            if (pd is not null && pd.Length > 0)
            {
                dense = pd;
                xmin = s.PackedXmin;
                xmax = s.PackedXmax;
                return true;
            }
        }

        dense = [];
        xmin = 0UL;
        xmax = 0UL;
        return false;
    }

    internal bool TryGetInt32Cell(int index, int cellIndex, out int value, out ulong xmin, out ulong xmax)
    {
        Slot s = _items[index];
        // For a heap row the stamps are filled in even when the method returns false.
        if (s.Heap is { } heap)
        {
            xmin = heap.Xmin;
            xmax = heap.Xmax;
            if (heap.HasInt32DenseCells)
            {
                int[]? dense = heap.Int32DenseCells;
                if (dense is not null && (uint)cellIndex < (uint)dense.Length)
                {
                    value = dense[cellIndex];
                    return true;
                }
            }

            // Falls back to the general cell array, accepting only a non-null cell whose wire type
            // is Int32.
            if (!heap.Cells.IsDefaultOrEmpty && (uint)cellIndex < (uint)heap.Cells.Length)
            {
                var c = heap.Cells[cellIndex];
                if (c.WireType == ValmeDorType.Int32 && !c.IsNull)
                {
                    value = c.GetInt32();
                    return true;
                }
            }

            value = 0;
            return false;
        }

        // Packed slot: an index past the array end yields false with zero stamps.
        int[]? packed = s.PackedDense;
        if (packed is not null && packed.Length > 0 && (uint)cellIndex < (uint)packed.Length)
        {
            xmin = s.PackedXmin;
            xmax = s.PackedXmax;
            value = packed[cellIndex];
            return true;
        }

        value = 0;
        xmin = 0UL;
        xmax = 0UL;
        return false;
    }

    internal bool TryGetMvccStamp(int index, out string typeName, out ulong xmin, out ulong xmax)
    {
        Slot s = _items[index];
        if (s.Heap is { } heap)
        {
            typeName = heap.LogicalTypeName;
            xmin = heap.Xmin;
            xmax = heap.Xmax;

            return true;
        }

        // A slot with neither a heap row nor a packed type name returns false with an empty name.
        if (s.PackedType is not null)
        {
            typeName = s.PackedType;
            xmin = s.PackedXmin;
            xmax = s.PackedXmax;
            return true;
        }

        typeName = string.Empty;
        xmin = 0UL;
        xmax = 0UL;
        return false;
    }

    internal long EstimateRetainedPayloadBytes()
    {
        int count = _items.Count;
        if (count == 0)
        {
            return 0L;
        }

        long total = 0L;
        for (int i = 0; i < count; i++)
        {
            total += EstimateSlotPayloadBytes(_items[i]);
        }

        return total;
    }

    private static long EstimateSlotPayloadBytes(in Slot slot)
    {
        if (slot.Heap is null && slot.PackedDense is { Length: > 0 } dense)
        {
            int n = dense.Length;
            int typeLen = slot.PackedType?.Length ?? 0;
            // Packed estimate: a fixed 72 for the row, 2 bytes per type-name character, 16 plus 24
            // per cell, and 16 plus 4 per int. For 3 cells and a 4-character type it is 72 + 8 +
            // 16 + 72 + 16 + 12 = 196.
            return 72L + (typeLen * 2L) + 16L + (n * 24L) + 16L + (n * (long)sizeof(int));
        }

        if (slot.Heap is { } h)
        {
            return EstimateHeapRowPayloadBytes(h);
        }

        return 0L;
    }

    private static long EstimateHeapRowPayloadBytes(LorrovexVersionedRow row)
    {
        // The heap estimate uses the same base and, for dense rows, the same per-cell terms as the
        // packed form; otherwise it adds each cell's own estimate.
        long estimated = 72L + (row.LogicalTypeName.Length * 2) + 16L;
        if (row.HasInt32DenseCells)
        {
            int n = row.Int32DenseCells.Length;
            return estimated + 16L + (n * sizeof(int)) + (n * 24);
        }

        if (row.Cells.IsDefaultOrEmpty)
        {
            return estimated;
        }

        var cells = row.Cells;
        for (int i = 0; i < cells.Length; i++)
        {
            var c = cells[i];
            estimated += LorrovexCellValue.EstimateRetainedPayloadBytes(ref c);
        }

        return estimated;
    }

    private LorrovexVersionedRow MaterializeWithoutRetaining(int index)
    {
        Slot s = _items[index];
        if (s.Heap is { } heap)
        {
            return heap;
        }

        // A packed slot produces a new row instance on every call, and nothing is stored back, so
        // a change meant for the store must go through the setter.
        return new LorrovexVersionedRow(
            s.PackedType!,
            ImmutableArray<LorrovexCellValue>.Empty,
            s.PackedXmin,
            s.PackedXmax,
            null,
            s.PackedOverlay,
            s.PackedDense);
    }

    private struct Slot
    {
        internal LorrovexVersionedRow? Heap;
        internal string? PackedType;
        internal ulong PackedXmin;
        internal ulong PackedXmax;
        internal int[]? PackedDense;
        internal int PackedOverlay;
    }
}
