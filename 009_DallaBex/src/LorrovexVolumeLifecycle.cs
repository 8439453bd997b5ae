/*
 * Wraps the volume packer and sidecar writers for a session, with best-effort variants that
 * swallow any exception so rollback or dispose can finish; Release ends the session's journal
 * tracking and cached handles.
 */
namespace DallaBex;

/// <summary>Pack, release, and best-effort teardown for packed volumes.</summary>
internal static class LorrovexVolumeLifecycle
{
    internal static void Pack(LorrovexVolumeSession volume)
    {
        ArgumentNullException.ThrowIfNull(volume);
        // Asks the packer to delete the btree sidecar as part of packing.
        LorrovexVolumePacker.Pack(volume.Files, volume.Path, deleteBtreeSidecar: true);
    }

    internal static void PackLiveAfterCompact(LorrovexVolumeSession volume, LorrovexInMemoryDatabaseState state)
    {
        ArgumentNullException.ThrowIfNull(volume);
        ArgumentNullException.ThrowIfNull(state);
        LorrovexVolumePacker.PackLiveAfterCompact(volume.Files, volume.Path, state);
    }

    internal static void PersistSidecarsBestEffort(LorrovexVolumeSession volume, LorrovexInMemoryDatabaseState state)
    {
        ArgumentNullException.ThrowIfNull(volume);
        ArgumentNullException.ThrowIfNull(state);

        // Both writes share one try, so a failure in the index write skips the directory write.
        try
        {
            LorrovexIndexCatalogSidecar.TryPersistIndexes(volume.Files, volume.Path, state, true);
            // Passes a null catalog when no primary parse is open.
            LorrovexDirectorySidecarPersistence.TryPersist(
                volume.Files,
                volume.Path,
                state,
                state.OpenPrimaryParsed?.Catalog);
        }
        catch (Exception)
        {
            // Best effort; packed payload remains authoritative until the next flush.
        }
    }

    internal static void PackBestEffort(LorrovexVolumeSession volume)
    {
        ArgumentNullException.ThrowIfNull(volume);

        try
        {
            Pack(volume);
        }
        catch (Exception)
        {
            // Packed file may already exist; do not fail rollback/dispose on pack errors.
        }
    }

    internal static void Release(LorrovexVolumeSession volume)
    {
        ArgumentNullException.ThrowIfNull(volume);

        // Journal removal is announced before the cached handles are released.
        volume.NotifyJournalRemoved();
        volume.ReleaseCachedHandles();
    }
}
