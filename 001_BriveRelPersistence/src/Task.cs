/*
 * Task lifecycle states, and the record that the task store saves, reads and claims.
 */
namespace BriveRel.Persistence;

public enum WorkflowTaskStatus
{
    Pending = 0,
    Claimed = 1,
    Completed = 2,
}

public sealed record WorkflowTaskRecord(
    TenantId TenantId,
    WorkflowInstanceId InstanceId,
    string TaskId,
    string TaskName,
    string? Assignee,
    WorkflowTaskStatus Status,
    long Version = 0);
