namespace BriveRel.Runtime;

/// <summary>Activity lifecycle invocation notification.</summary>
public sealed record ActivityLifecycle(WorkflowInstanceId InstanceId, string Phase, string ActivityName, string InvocationId);
