namespace BriveRel.Runtime;

/// <summary>
/// Emitted after an instance persistence + replay cycle completes.
/// </summary>
public sealed record InstanceStateChanged(
    WorkflowInstanceId InstanceId,
    WorkflowInstanceStatus Status,
    string? CurrentStepRef,
    long Revision);
