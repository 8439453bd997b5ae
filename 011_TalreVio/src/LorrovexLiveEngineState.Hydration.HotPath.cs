/*
 * Cheap state reads and flag setters: store and decoded-cache counts, which store takes MVCC
 * mutations, the mutation epoch, and dirty marks per logical type.
 */
namespace TalreVio;

internal sealed partial class LorrovexLiveEngineState
{
    internal bool IsVirtualDeferredRowIndexingActive => _virtualDeferredRowsActive;

    internal int LiveMaterializedRowCount => _rows.Count;

    internal int LiveDirtyTailCount => _dirtyTail.Count;

    /// <summary>
    /// Sums packed int32 versions held in both the base store and the dirty tail.
    /// </summary>
    internal int PackedInt32LiveVersionCount => _rows.PackedInt32Count + _dirtyTail.PackedInt32Count;

    /// <summary>
    /// Store that receives MVCC mutations for the current live workload. Physical base rows do not
    /// count against <see cref="_maxLiveMaterializedRowVersions"/>; only this store (and pending buffers)
    /// should be checked before growth.
    /// </summary>
    internal LorrovexLiveRowVersionStore LiveMutationStore => _virtualDeferredRowsActive ? _dirtyTail : _rows;

    /// <summary>
    /// Follows LiveMutationStore, so which store it counts switches with the virtual-rows flag.
    /// </summary>
    internal int LiveMutationCount => LiveMutationStore.Count;

    internal int DeferredCleanDecodedCount => _decodedVirtualRows.CleanCount;

    internal int DeferredDirtyDecodedCount => _decodedVirtualRows.DirtyCount;

    internal int DeferredTombstoneOverlayCount => _decodedVirtualRows.TombstoneOverlayCount;

    internal int EvictCleanDecodedWorkingSet() => _decodedVirtualRows.EvictAllClean();

    /// <summary>
    /// Any NotePrimaryMutation makes this true; nothing here resets the epoch.
    /// </summary>
    internal bool PrimaryRewriteRequired => _mutationEpoch != 0;

    internal void NotePrimaryMutation()
    {
        _mutationEpoch++;
    }

    internal void MarkLogicalTypeDirty(string logicalTypeName)
    {
        // Null, empty or whitespace names throw before the set is touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(logicalTypeName);
        _dirtyLogicalTypes.Add(logicalTypeName);
    }

    internal void MarkAllLogicalTypesDirty() => _allLogicalTypesDirty = true;

    /// <summary>
    /// The all-types flag overrides the per-type set.
    /// </summary>
    internal bool IsLogicalTypeDirty(string logicalTypeName)
        => _allLogicalTypesDirty || _dirtyLogicalTypes.Contains(logicalTypeName);

    internal void BindMappedDatabaseForDeferredDecode(LorrovexMappedDatabase mapped)
    {
        ArgumentNullException.ThrowIfNull(mapped);
        _mappedForDeferredDecode = mapped;
    }
}
