/*
 * Decides when a packed value arena holds enough waste to compact, and measures how many packed
 * bytes are still live. WasteExceedsBound compares the arena size with the live size.
 * EnsureLivePackedBytes returns the state's cached live count while it is valid. Otherwise it sums
 * the blob lengths and stores the result back in the state.
 */
namespace DallaBex;

/// <summary>Policy and live-ref scan for <see cref="LorrovexPrimaryV3Codec"/> packed value arenas.</summary>
internal static class LorrovexPackedArenaReclaim
{
    /// <summary>Absolute packed waste above which compaction runs even if the arena ratio stays under 2× live.</summary>
    internal const long AbsoluteWasteBytes = 64L * 1024 * 1024;

    /// <summary>
    /// A non-positive arena never exceeds the bound, and a negative live count is treated as 0.
    /// Waste over 64 MiB is always too much. Below that, the bound is exceeded only when live is
    /// positive and the arena is more than twice live. For example, arena 300 and live 100 give
    /// true, while arena 150 and live 0 give false.
    /// </summary>
    internal static bool WasteExceedsBound(long arena, long live)
    {
        if (arena <= 0)
        {
            return false;
        }

        if (live < 0)
        {
            live = 0;
        }

        var waste = arena - live;

        if (waste <= 0)
        {
            return false;
        }

        if (waste > AbsoluteWasteBytes)
        {
            return true;
        }

        return live > 0 && arena > live * 2L;
    }

    internal static long EnsureLivePackedBytes(LorrovexInMemoryDatabaseState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        if (state.LivePackedBytesValid)
        {
            return state.CachedLivePackedBytes;
        }

        var live = SumCurrentPackedBlobs(state);

        state.SetLivePackedBytes(live);

        return live;
    }

    /// <summary>
    /// With a directory, it walks every merged collection and all of its document ids, adding blobs
    /// that have a non-negative offset and positive length. Without one, it sums the positive blob
    /// lengths in the parsed primary catalog. With neither, it returns 0.
    /// </summary>
    private static long SumCurrentPackedBlobs(LorrovexInMemoryDatabaseState state)
    {
        var live = 0L;

        if (state.Directory is not null)
        {
            foreach (var collection in state.EnumerateCollectionNamesMerged())
            {
                foreach (var documentId in state.EnumerateDocumentIdsMerged(collection, null, null, int.MaxValue))
                {
                    // Ids that have no blob in the directory, or whose blob is empty or has no
                    // valid offset, add nothing.
                    if (!state.Directory.TryGetBlob(collection, documentId, out var blob) || blob.Offset < 0 || blob.Length <= 0)
                    {
                        continue;
                    }

                    live += blob.Length;
                }
            }

            return live;
        }

        var parsed = state.OpenPrimaryParsed;

        if (parsed is not null)
        {
            foreach (var idMap in parsed.Catalog.Values)
            {
                foreach (var blob in idMap.Values)
                {
                    if (blob.Length <= 0)
                    {
                        continue;
                    }

                    live += blob.Length;
                }
            }
        }

        return live;
    }
}
