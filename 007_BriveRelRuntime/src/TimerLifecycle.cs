/*
 * Immutable record of one timer phase for an instance, with an optional duration.
 */
namespace BriveRel.Runtime;

public sealed record TimerLifecycle(
    TenantId TenantId,
    WorkflowInstanceId InstanceId,
    string Phase,
    string TimerId,
    TimeSpan? Duration = null);
