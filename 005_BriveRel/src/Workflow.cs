using System;

namespace BriveRel;

/// <summary>
/// Control-flow node that pauses execution until a timer fires.
/// </summary>
public sealed record TimerWaitNode(TimeSpan Duration) : ControlFlowNode;

/// <summary>
/// Both branches are required constructor arguments; a Catch branch cannot be left out.
/// </summary>
public sealed record TryCatchNode(ControlFlowNode Try, ControlFlowNode Catch) : ControlFlowNode;
