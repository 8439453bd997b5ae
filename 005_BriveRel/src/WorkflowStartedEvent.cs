/*
 * History event for workflow start, carrying required input JSON and the definition version.
 */
namespace BriveRel;

public sealed record WorkflowStartedEvent : HistoryEvent
{
    public required string InputJson { get; init; }
    public int DefinitionVersion { get; init; }
}
