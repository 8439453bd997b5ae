/*
 * Builds the in-memory engine state from a mapped database. It seeds the committed-transaction
 * watermark from the header and loads per-type counts from the checkpoint when there are any. It
 * then either registers deferred slab shells and stops there, or appends every row of every schema
 * type as a base row. After that, depending on the two deferral flags and on whether durable
 * postings exist, secondary-index maintenance is deferred, the ordered buckets are sorted now, or
 * neither happens. A failed row enumeration stops the build and returns its error.
 */
using Robotico.Result;

namespace TalreVio;

/// <summary>
/// In-memory hydration of <see cref="LorrovexMappedDatabase"/> row bytes into <see cref="LorrovexLiveEngineState"/>.
/// </summary>
internal static class LorrovexLiveDatabaseBootstrap
{
    internal static Result<LorrovexLiveEngineState> TryBuildInitialState(
        LorrovexMappedDatabase database,
        bool deferSecondaryIndexMaintenanceUntilWalReplayCompletes = false,
        bool skipSecondaryRebuildBecauseDurablePostingsWillLoad = false,
        bool deferredSlabShellsOnly = false)
    {
        ArgumentNullException.ThrowIfNull(database);

        var engine = new LorrovexLiveEngineState(database.Schema);
        engine.SeedCommittedTxnWatermarkFromPrimary(database.Header.LastCheckpointedTxnId);

        // An absent or empty counts buffer leaves the engine's counts as the constructor set them.
        if (database.TypeCardinalityCounts is { Length: > 0 } counts)
        {
            engine.LoadCommittedPhysicalCountsFromCheckpoint(counts.Span);
        }

        // The shells-only path returns before any row is enumerated, so neither deferral flag has
        // any effect on it.
        if (deferredSlabShellsOnly)
        {
            var shells = engine.TryRegisterDeferredSlabShells(database);
            if (shells.IsError(out var shellErr))
            {
                return Result.Error<LorrovexLiveEngineState>(shellErr);
            }

            return Result.Success<LorrovexLiveEngineState>(engine);
        }

        if (deferSecondaryIndexMaintenanceUntilWalReplayCompletes)
        {
            engine.BeginDeferSecondaryIndexMaintenanceDuringHydration();
        }

        foreach (var type in database.Schema.Types)
        {
            var enumerate = database.TryEnumerateRows(type.LogicalTypeName);
            if (!enumerate.IsSuccess(out var rows, out var enumerateError))
            {
                return Result.Error<LorrovexLiveEngineState>(enumerateError);
            }

            foreach (var row in rows)
            {
                engine.AppendBaseRow(row);
            }
        }

        // When durable postings are going to be loaded, index maintenance stays deferred instead
        // of being rebuilt from the base rows. This needs both the flag and a postings payload on
        // the database.
        if (skipSecondaryRebuildBecauseDurablePostingsWillLoad
            && database.IndexPostingsPayload.HasValue)
        {
            engine.BeginDeferSecondaryIndexMaintenanceDuringHydration();
        }
        else if (!deferSecondaryIndexMaintenanceUntilWalReplayCompletes && engine.HasAnySecondaryIndexes())
        {
            // Sorting happens only when deferral for WAL replay was not requested and the schema
            // has at least one secondary index.
            engine.EnsureSecondaryOrderedBucketsSorted();
        }

        return Result.Success<LorrovexLiveEngineState>(engine);
    }
}
