namespace BriveRel;

/// <summary>
/// Cron-driven wait node.
/// </summary>
public sealed record CronWaitNode(string Expression) : ControlFlowNode;
