namespace BriveRel.Runtime;

/// <summary>Request emitted to an activity dispatcher.</summary>
public sealed record ActivityDispatchRequest(TenantId TenantId, WorkflowInstanceId InstanceId, string ActivityName, string InvocationId, string InputJson);
