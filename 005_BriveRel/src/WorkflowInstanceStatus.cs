/*
 * Outcome of one invocation, and lifecycle states of a workflow instance.
 */
namespace BriveRel;

public enum InvocationOutcome { Pending, Completed, Failed }
public enum WorkflowInstanceStatus { Pending, Running, Waiting, Completed, Failed, Canceled, Compensating, Compensated }
