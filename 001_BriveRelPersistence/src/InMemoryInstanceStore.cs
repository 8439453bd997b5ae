/*
 * Keeps workflow instance headers in memory, keyed by tenant and instance id, alongside an owner
 * index that maps each instance id to the tenant of its latest upsert. Reads that miss the
 * tenant-scoped map fall back to that index, so an id held by another tenant yields MWF_FORBIDDEN
 * while an unknown id yields MWF_INSTANCE_NOT_FOUND. The list, status and poll queries scan every
 * stored header, filter by tenant and return matches in no defined order.
 */
using System.Collections.Concurrent;
using BriveRel;
using Robotico.Result;


namespace BriveRel.Persistence;

public sealed class InMemoryInstanceStore : IInstanceStore
{
    /// <summary>
    /// The key uses the raw string values, so two TenantId or WorkflowInstanceId instances with
    /// equal Value address the same entry.
    /// </summary>
    private readonly ConcurrentDictionary<(string Tenant, string Instance), WorkflowInstanceHeader> _headers = new();
    private readonly InstanceOwnerIndex _owners = new();

    public Task<Result> UpsertAsync(WorkflowInstanceHeader header, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(header);
        var key = (header.TenantId.Value, header.InstanceId.Value);
        // Replaces any header already stored under the same tenant and instance without a revision
        // check, and then points the owner index at this tenant even if the id was recorded
        // earlier for another one.
        _headers[key] = header;
        _owners.Record(header.InstanceId, header.TenantId);
        return Task.FromResult(Result.Success());
    }

    public Task<Result<WorkflowInstanceHeader>> GetAsync(TenantId tenantId, WorkflowInstanceId instanceId, CancellationToken cancellationToken = default)
    {
        var key = (tenantId.Value, instanceId.Value);
        if (_headers.TryGetValue(key, out var header))
        {
            if (header.TenantId != tenantId)
            {
                return Task.FromResult(Result.Error<WorkflowInstanceHeader>(new Robotico.Result.Errors.SimpleError(
                    $"Instance {instanceId} belongs to tenant {header.TenantId}, not {tenantId}.",
                    "MWF_FORBIDDEN")));
            }

            return Task.FromResult(Result.Success<WorkflowInstanceHeader>(header));
        }

        // Example: instance i1 is upserted under tenant t1, then GetAsync(t2, i1) misses the
        // primary map, the index resolves t1, and the caller receives MWF_FORBIDDEN instead of a
        // not-found.
        var resolved = _owners.TryResolve(instanceId);
        TenantId? ownerTenant = resolved.IsSuccess(out var ownerValue, out _) ? ownerValue : null;
        return Task.FromResult(InstanceStoreTenantIsolation.ForbiddenOrNotFound(tenantId, instanceId, ownerTenant));
    }

    public Task<Result<TenantId>> TryResolveTenantAsync(WorkflowInstanceId instanceId, CancellationToken cancellationToken = default) =>
        Task.FromResult(_owners.TryResolve(instanceId));

    public Task<Result<IReadOnlyList<WorkflowInstanceHeader>>> ListAsync(TenantId tenantId, CancellationToken cancellationToken = default)
    {
        var matches = new List<WorkflowInstanceHeader>();
        // Each query walks the whole map, so its cost grows with the headers of all tenants, not
        // just the requested one.
        foreach (var header in _headers.Values)
        {
            if (header.TenantId == tenantId)
            {
                matches.Add(header);
            }
        }

        return Task.FromResult(Result.Success<IReadOnlyList<WorkflowInstanceHeader>>(matches));
    }

    public Task<Result<IReadOnlyList<WorkflowInstanceHeader>>> QueryByStatusAsync(
        TenantId tenantId,
        WorkflowInstanceStatus status,
        CancellationToken cancellationToken = default)
    {
        var matches = new List<WorkflowInstanceHeader>();
        foreach (var header in _headers.Values)
        {
            if (header.TenantId == tenantId && header.Status == status)
            {
                matches.Add(header);
            }
        }

        return Task.FromResult(Result.Success<IReadOnlyList<WorkflowInstanceHeader>>(matches));
    }

    public Task<Result<IReadOnlyList<WorkflowInstanceHeader>>> PollDueInstancesAsync(
        TenantId tenantId,
        DateTimeOffset dueBefore,
        CancellationToken cancellationToken = default)
    {
        var matches = new List<WorkflowInstanceHeader>();
        foreach (var header in _headers.Values)
        {
            if (header.TenantId != tenantId)
            {
                continue;
            }

            // dueBefore takes no part in the filter; every Running or Waiting header of
            // the tenant is returned.
            if (header.Status is WorkflowInstanceStatus.Running or WorkflowInstanceStatus.Waiting)
            {
                matches.Add(header);
            }
        }

        return Task.FromResult(Result.Success<IReadOnlyList<WorkflowInstanceHeader>>(matches));
    }
}
