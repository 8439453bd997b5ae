namespace DallaBex;

/// <summary>
/// Immutable-ish cell list backing a primary page file. Storeroom opens pin the current generation;
/// commits clone under the storeroom lock when pins are outstanding before mutating (RCU).
/// </summary>
internal sealed class LorrovexPageGeneration
{
    /// <summary>
    /// The list is shared, not copied; callers mutate it through MutableCells, so a pinned
    /// generation must be cloned first.
    /// </summary>
    private LorrovexPageGeneration(List<byte[]> cells) => MutableCells = cells;

    internal static LorrovexPageGeneration Empty() => new([]);

    internal List<byte[]> MutableCells { get; }

    internal IReadOnlyList<byte[]> Cells => MutableCells;

    internal bool IsPinned => Volatile.Read(in _pins) > 0;

    internal void Pin() => Interlocked.Increment(ref _pins);

    internal void Unpin()
    {
        // Extra Unpin calls clamp the count back to zero so IsPinned cannot stay false forever
        // after a stray decrement.
        if (Interlocked.Decrement(ref _pins) < 0)
            Volatile.Write(ref _pins, 0);
    }

    /// <summary>
    /// Shallow copy: the page byte arrays are shared, so cells may be replaced in the clone but
    /// never written in place.
    /// </summary>
    internal LorrovexPageGeneration CloneUnpinned() => new([.. MutableCells]);

    internal bool TryRead(in LorrovexPrimaryV3Codec.BlobRef blob, out LorrovexStoredDocument? stored)
    {
        stored = null;
        // The unsigned compare rejects negative slots along with slots past the end.
        if (!LorrovexPageAllocator.TryGetSlot(blob, out var slot) || (uint)slot >= (uint)MutableCells.Count)
            return false;
        var page = MutableCells[slot];
        if (page == null)
            return false;
        stored = LorrovexStoredDocument.FromAllocatorUtf8(page);
        return true;
    }

    private int _pins;
}
