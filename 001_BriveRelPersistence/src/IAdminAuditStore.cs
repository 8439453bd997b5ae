/*
 * Contract for appending admin audit events and listing them per tenant, with outcomes wrapped in
 * Result values.
 */
using Robotico.Result;

namespace BriveRel.Persistence;

public interface IAdminAuditStore
{
    Task<Result> AppendAsync(
        AdminAuditEvent auditEvent,
        CancellationToken cancellationToken = default);

    Task<Result<IReadOnlyList<AdminAuditEvent>>> ListAsync(
        TenantId tenantId,
        int limit = 100,
        CancellationToken cancellationToken = default);
}
