namespace BriveRel.Runtime;

/// <summary>Delivery result for a targeted workflow command.</summary>
public sealed record CommandAccepted(WorkflowInstanceId InstanceId, string CommandKind, long Revision);
