namespace BriveRel;

/// <summary>Suspend until a named signal arrives.</summary>
public sealed record SignalWaitNode(string SignalName) : ControlFlowNode;
