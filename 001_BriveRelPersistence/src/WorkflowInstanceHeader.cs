/*
 * Immutable header row for a workflow instance, stored and filtered by the instance store.
 */
using BriveRel;


namespace BriveRel.Persistence;

public sealed record WorkflowInstanceHeader(
    TenantId TenantId,
    WorkflowInstanceId InstanceId,
    WorkflowId WorkflowId,
    int DefinitionVersion,
    WorkflowInstanceStatus Status,
    string? CurrentStepRef,
    long Revision);
