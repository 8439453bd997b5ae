/*
 * History event holding a serialized state snapshot as a required JSON string.
 */
namespace BriveRel;

public sealed record WorkflowSnapshotEvent : HistoryEvent
{
    public required string StateJson { get; init; }
}
