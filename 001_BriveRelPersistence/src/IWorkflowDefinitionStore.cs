/*
 * Contract for saving workflow definitions per tenant and loading one back by workflow id and
 * integer version.
 */
using BriveRel;
using Robotico.Result;

namespace BriveRel.Persistence;

public interface IWorkflowDefinitionStore
{
    Task<Result> SaveAsync(
        TenantId tenantId,
        WorkflowDefinition definition,
        CancellationToken cancellationToken = default);

    Task<Result<WorkflowDefinition>> LoadAsync(
        TenantId tenantId,
        WorkflowId workflowId,
        int version,
        CancellationToken cancellationToken = default);
}
