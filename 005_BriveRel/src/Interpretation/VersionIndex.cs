/*
 * Tracks which definition version an instance runs under as start and migration events are
 * replayed. Start stamps the version and seeds the root frame. Migration accepts only a forward
 * step from the version the state is currently at, and CurrentVersion supplies that version even
 * for instances that were never stamped.
 */
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Interpretation;

internal static class VersionIndex
{
    // DefinitionVersion tracking for execution-continuity migration.
    internal static Result<InterpreterState> RecordStarted(
        InterpreterState state,
        WorkflowDefinition definition,
        WorkflowStartedEvent started)
    {
        // Only a pending instance can start, so a second start event is rejected.
        if (state.Status is not WorkflowInstanceStatus.Pending)
        {
            return Result.Error<InterpreterState>(new SimpleError(
                "Workflow started while the instance is not pending.",
                BriveRelErrors.InterpreterInvariant));
        }
        // DefinitionVersion == 0 is the legacy/default sentinel.
        var version = started.DefinitionVersion > 0 ? started.DefinitionVersion : definition.Metadata.Version;
        // Example: an event version of 0 with definition metadata version 3 stamps 3. The frame
        // list is replaced by a single frame for the root node.
        return Result.Success<InterpreterState>(state with
        {
            Status = WorkflowInstanceStatus.Running,
            InputJson = started.InputJson,
            Frames = new[] { new InterpreterFrame(definition.Root.NodeRef, 0, null, -1) },
            TracksInvocations = true,
            DefinitionVersion = version,
        });
    }

    internal static Result<InterpreterState> RecordMigrated(
        InterpreterState state,
        WorkflowDefinition definition,
        WorkflowVersionMigratedEvent migrated)
    {
        if (WorkflowInterpreter.IsTerminal(state.Status))
        {
            return Result.Error<InterpreterState>(new SimpleError(
                "Instance is already terminal.",
                BriveRelErrors.TerminalState));
        }
        var currentVersion = VersionIndex.CurrentVersion(state, definition);
        // A result of 0 means the instance is still pending, so a migration before start fails
        // here.
        if (currentVersion <= 0)
        {
            return Result.Error<InterpreterState>(new SimpleError(
                "Workflow version migrated before start.",
                BriveRelErrors.InterpreterInvariant));
        }
        if (migrated.FromVersion <= 0 || migrated.ToVersion <= migrated.FromVersion)
        {
            return Result.Error<InterpreterState>(new SimpleError(
                $"Workflow version migrated to {migrated.ToVersion} is not an upgrade from {migrated.FromVersion}.",
                BriveRelErrors.InterpreterInvariant));
        }
        // This is the normal path, where the event continues from the current version: a state at
        // 2 with an event from 2 to 3 moves to 3.
        if (migrated.FromVersion == currentVersion)
        {
            return Result.Success<InterpreterState>(state with { DefinitionVersion = migrated.ToVersion });
        }
        // Also accepts an event that ends at the definition's version when the state already
        // reports that version. Example: an unstamped running instance with definition version 3
        // reads as 3, so an event from 1 to 3 is accepted and stamps 3.
        if (currentVersion == definition.Metadata.Version && migrated.ToVersion == definition.Metadata.Version)
        {
            return Result.Success<InterpreterState>(state with { DefinitionVersion = migrated.ToVersion });
        }
        return Result.Error<InterpreterState>(new SimpleError(
            $"Workflow version migrated from {migrated.FromVersion} but state is at {currentVersion}.",
            BriveRelErrors.InterpreterInvariant));
    }

    internal static int CurrentVersion(InterpreterState state, WorkflowDefinition definition)
    {
        if (state.DefinitionVersion > 0)
        {
            return state.DefinitionVersion;
        }
        // Legacy instance with no version stamped — pin to the supplied
        // definition's version. A pending instance has no version yet.
        return state.Status is not WorkflowInstanceStatus.Pending
            ? definition.Metadata.Version
            : 0;
    }
}
