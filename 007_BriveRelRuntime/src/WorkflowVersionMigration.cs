/*
 * Moves one workflow instance forward to a newer definition version. It loads the instance header,
 * the definition the instance runs now and its event history. It replays that history into
 * interpreter state and has a caller-supplied mapper produce the target definition. A migration
 * event is then applied to the state as a check. After that, the target definition is saved, the
 * event is appended and the header is upserted with the new version and revision. These writes run
 * in order, and a failure in one returns its error without undoing earlier writes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BriveRel.Persistence;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Runtime;

public sealed class WorkflowVersionMigration
{
    /// <summary>
    /// Receives the current definition, the requested version and the replayed state, and must
    /// return a definition whose metadata version equals the target.
    /// </summary>
    public delegate Result<WorkflowDefinition> InstanceDefinitionMapper(
        WorkflowDefinition currentDefinition,
        int targetVersion,
        InterpreterState state);

    private readonly IEventStore _eventStore;
    private readonly IWorkflowDefinitionStore _definitionStore;
    private readonly IInstanceStore _instanceStore;
    private readonly IClockPort _clock;

    public WorkflowVersionMigration(
        IEventStore eventStore,
        IWorkflowDefinitionStore definitionStore,
        IInstanceStore instanceStore,
        IClockPort clock)
    {
        ArgumentNullException.ThrowIfNull(eventStore);
        ArgumentNullException.ThrowIfNull(definitionStore);
        ArgumentNullException.ThrowIfNull(instanceStore);
        ArgumentNullException.ThrowIfNull(clock);
        _eventStore = eventStore;
        _definitionStore = definitionStore;
        _instanceStore = instanceStore;
        _clock = clock;
    }

    /// <summary>
    /// Migrates one live instance to <paramref name="targetVersion"/> and records the hop in history.
    /// The event store and instance projection are not updated atomically.
    /// </summary>
    public async Task<Result> MigrateInstanceDefinitionAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        int targetVersion,
        InstanceDefinitionMapper mapper,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mapper);
        // Zero or negative targets are rejected before any store is read.
        if (targetVersion <= 0)
        {
            return Result.Error(new SimpleError("Target version must be positive.", "MWF_INVALID_DEFINITION"));
        }

        var headerResult = await _instanceStore
            .GetAsync(tenantId, instanceId, cancellationToken)
            .ConfigureAwait(false);
        if (headerResult.IsError(out var headerError))
        {
            return Result.Error(headerError!);
        }

        var header = headerResult.GetValue();
        // An instance already on the target counts as migrated, so a repeated call succeeds
        // without writing anything.
        if (header.DefinitionVersion == targetVersion)
        {
            return Result.Success();
        }

        // Only forward moves are allowed: an instance on version 3 asked for version 2 fails here.
        if (header.DefinitionVersion > targetVersion)
        {
            return Result.Error(new SimpleError("Cannot downgrade instance definition version.", "MWF_INVALID_DEFINITION"));
        }

        var currentDefinitionResult = await _definitionStore
            .LoadAsync(tenantId, header.WorkflowId, header.DefinitionVersion, cancellationToken)
            .ConfigureAwait(false);
        if (currentDefinitionResult.IsError(out var definitionError))
        {
            return Result.Error(definitionError!);
        }

        var historyResult = await _eventStore
            .LoadHistoryAsync(tenantId, instanceId, 0, cancellationToken)
            .ConfigureAwait(false);
        if (historyResult.IsError(out var historyError))
        {
            return Result.Error(historyError!);
        }

        var history = historyResult.GetValue();
        var currentDefinition = currentDefinitionResult.GetValue();
        // Replay uses the definition the history was written under, not the target definition.
        var current = WorkflowInterpreter.TryReplay(currentDefinition, history.ToArray());
        if (current.IsError(out var replayError))
        {
            return Result.Error(replayError!);
        }

        var state = current.GetValue();
        var mapped = mapper(currentDefinition, targetVersion, state);
        if (mapped.IsError(out var mapperError))
        {
            return Result.Error(mapperError!);
        }

        var targetDefinition = mapped.GetValue();
        // Rejects a mapper result for another version, so the saved definition, the event's
        // ToVersion and the header all name the same version.
        if (targetDefinition.Metadata.Version != targetVersion)
        {
            return Result.Error(new SimpleError(
                $"Mapper returned version {targetDefinition.Metadata.Version}, expected {targetVersion}.",
                "MWF_INVALID_DEFINITION"));
        }

        var migrationEvent = new WorkflowVersionMigratedEvent
        {
            Revision = 0,
            RecordedAt = _clock.UtcNow,
            FromVersion = header.DefinitionVersion,
            ToVersion = targetVersion
        };
        // Numbers the event after the history.Count events already read. Applying it to the
        // replayed state checks the event before any write.
        var revisedEvents = WorkflowHistoryMapper.AssignRevisions(history.Count, [migrationEvent]);
        var applied = WorkflowInterpreter.TryApplyEvents(state, currentDefinition, revisedEvents, null);
        if (applied.IsError(out var applyError))
        {
            return Result.Error(applyError!);
        }

        // The definition is saved before the event is appended, so a failed append can leave the
        // new definition stored while the instance stays on its old version.
        var definitionSaveResult = await _definitionStore
            .SaveAsync(tenantId, targetDefinition, cancellationToken)
            .ConfigureAwait(false);
        if (definitionSaveResult.IsError(out var definitionSaveError))
        {
            return Result.Error(definitionSaveError!);
        }

        // history.Count, the number of events read above, is passed with the event, tying the
        // append to the history this migration replayed.
        var appendResult = await _eventStore
            .AppendAsync(tenantId, instanceId, history.Count, [migrationEvent], cancellationToken)
            .ConfigureAwait(false);
        if (appendResult.IsError(out var appendError))
        {
            return Result.Error(appendError!);
        }

        var migratedState = applied.GetValue();
        // The version comes from the migrated state, and the revision advances by one for the
        // single appended event.
        var updatedHeader = header with
        {
            DefinitionVersion = migratedState.DefinitionVersion,
            Revision = header.Revision + 1
        };
        var headerSaveResult = await _instanceStore
            .UpsertAsync(updatedHeader, cancellationToken)
            .ConfigureAwait(false);
        if (headerSaveResult.IsError(out var headerSaveError))
        {
            return Result.Error(headerSaveError!);
        }

        return Result.Success();
    }
}
