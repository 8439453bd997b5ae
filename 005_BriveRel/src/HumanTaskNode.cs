namespace BriveRel;

/// <summary>
/// Pending application-level action declared in a workflow definition.
/// Completion arrives via the command lane, a missed SLA
/// produces an escalation event on the timer-sourced lane, and the
/// continuation resumes only on a completion that matches the task's
/// completion result contract.
/// </summary>
/// <param name="TaskName">Name of the task.</param>
/// <param name="Assignee">Optional static or host-resolved assignee.</param>
/// <param name="CandidateGroups">Optional candidate group identifiers.</param>
/// <param name="Sla">Optional service-level agreement duration.</param>
public sealed record HumanTaskNode(
    string TaskName,
    string? Assignee,
    IReadOnlyList<string>? CandidateGroups,
    TimeSpan? Sla)
    : ControlFlowNode;
