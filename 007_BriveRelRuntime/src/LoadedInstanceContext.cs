/*
 * Holds what was loaded for one workflow instance: its definition, stream revision, interpreter
 * state and the events used for replay, together with how many events the store load returned.
 */
using BriveRel;

namespace BriveRel.Runtime;

internal sealed class LoadedInstanceContext
{
    internal LoadedInstanceContext(
        WorkflowDefinition definition,
        long streamRevision,
        InterpreterState state,
        HistoryEvent[] replayHistory,
        int storeLoadedEventCount)
    {
        Definition = definition;
        StreamRevision = streamRevision;
        State = state;
        ReplayHistory = replayHistory;
        StoreLoadedEventCount = storeLoadedEventCount;
    }

    internal WorkflowDefinition Definition { get; }

    internal long StreamRevision { get; }

    internal InterpreterState State { get; }

    internal HistoryEvent[] ReplayHistory { get; }

    /// <summary>Durable events returned by the store load; may exceed <see cref="ReplayHistory"/> when snapshot checkpoints occur.</summary>
    internal int StoreLoadedEventCount { get; }

    /// <summary>
    /// False when replay starts from a snapshot; for example [snapshot, e1, e2] gives false, while
    /// an empty array or [e1, e2] gives true.
    /// </summary>
    internal bool HasFullEventHistory =>
        ReplayHistory.Length == 0 || ReplayHistory[0] is not WorkflowSnapshotEvent;
}
