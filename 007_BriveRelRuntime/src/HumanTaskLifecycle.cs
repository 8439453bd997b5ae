namespace BriveRel.Runtime;

/// <summary>
/// Carries the notice code, message and the time it was noticed.
/// </summary>
public sealed record EngineNotices(string Code, string Message, DateTimeOffset NoticedAt);

/// <summary>
/// Phase is compared ordinally; the escalation service arms a deadline only when it is exactly
/// "Created". TaskName is set on "Created" only, where it picks the task's node for its SLA.
/// </summary>
public sealed record HumanTaskLifecycle(WorkflowInstanceId InstanceId, string Phase, string TaskId, string? TaskName = null);
