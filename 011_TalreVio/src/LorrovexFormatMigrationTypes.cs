using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio;

/// <summary>
/// Inputs handed to a format migration step.
/// </summary>
public sealed record LorrovexFormatMigrationContext(
    string PrimaryPath,
    LorrovexLiveOpenOptions OpenOptions);

/// <summary>
/// Bounded helper for format-revision upgrades that must move bytes on disk:
/// open the primary, force a full checkpoint at the destination revision, then
/// verify the header probe reports the new revision. Suitable for low/micro structural
/// or live-header bumps; arbitrary remapping still needs hand-written steps.
/// </summary>
public sealed class LorrovexFormatUpgradeViaCheckpointMigration : ILorrovexFormatMigration
{
    public LorrovexFormatUpgradeViaCheckpointMigration(uint fromRevision, uint toRevision)
    {
        // Equal revisions are rejected too, so every step strictly advances the revision.
        if (toRevision <= fromRevision)
        {
            throw new ArgumentOutOfRangeException(
                nameof(toRevision),
                "ToRevision must be greater than FromRevision.");
        }

        FromRevision = fromRevision;
        ToRevision = toRevision;
    }

    public uint FromRevision { get; }

    public uint ToRevision { get; }

    public Result TryMigrate(LorrovexFormatMigrationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Auto-migration is switched off so this open cannot re-enter the migration pipeline, and
        // a zero sample interval keeps the short-lived open from starting engine sampling.
        var openResult = LorrovexLiveDatabaseFactory.TryOpenLive(context.OpenOptions with
        {
            AutoMigratePrimaryFormatOnOpen = false,
            EngineStateSampleInterval = TimeSpan.Zero,
        });

        // A null database with no error still fails, using a fallback error that names both
        // revisions.
        if (!openResult.IsSuccess(out var database, out var openErr) || database is null)
        {
            return Result.Error(
                openErr ?? new SimpleError(
                    $"Format migration open failed (revision {FromRevision} → {ToRevision}).",
                    "MDB_FORMAT_MIGRATE"));
        }

        try
        {
            // The checkpoint rewrites the primary at the engine's current revision; this is what
            // moves the bytes.
            var checkpointResult = database.TryCheckpoint(new LorrovexCheckpointOptions(false));
            if (checkpointResult.IsError(out var checkpointErr))
            {
                return Result.Error(checkpointErr!);
            }
        }
        finally
        {
            // Disposed before probing so the header reflects everything flushed by the checkpoint.
            database.Dispose();
        }

        var probe = LorrovexFormatPrimaryHeaderProbe.TryReadFormatRevision(context.PrimaryPath);
        if (!probe.IsSuccess(out var revision, out var probeErr))
        {
            return Result.Error(probeErr!);
        }

        // Only reaching less than the target fails; a file that lands above ToRevision is
        // accepted.
        if (revision < ToRevision)
        {
            return Result.Error(new SimpleError(
                $"Checkpoint migration from {FromRevision} did not reach revision {ToRevision} (file is {revision}).",
                "MDB_FORMAT_MIGRATE"));
        }

        return Result.Success();
    }
}
