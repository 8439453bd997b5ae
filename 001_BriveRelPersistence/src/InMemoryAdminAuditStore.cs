/*
 * Keeps audit events in one process-local list and reads them back per tenant, newest first,
 * holding a lock for every write and read; nothing outlives the store instance.
 */
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Persistence;

/// <summary>Simple in-memory audit store for tests.</summary>
public sealed class InMemoryAdminAuditStore : IAdminAuditStore
{
    private readonly Lock _writeLock = new();
    /// <summary>
    /// Kept in insertion order and touched only while _writeLock is held, because List&lt;T&gt; is
    /// not safe for concurrent use.
    /// </summary>
    private readonly List<AdminAuditEvent> _events = new();

    /// <inheritdoc />
    public Task<Result> AppendAsync(AdminAuditEvent auditEvent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(auditEvent);
        cancellationToken.ThrowIfCancellationRequested();
        using (_writeLock.EnterScope())
        {
            _events.Add(auditEvent);
        }

        return Task.FromResult(Result.Success());
    }

    /// <inheritdoc />
    public Task<Result<IReadOnlyList<AdminAuditEvent>>> ListAsync(TenantId tenantId, int limit = 100, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (limit <= 0)
        {
            // A zero or negative limit throws instead of returning an error result.
            throw new ArgumentOutOfRangeException(nameof(limit));
        }

        using (_writeLock.EnterScope())
        {
            // ToArray runs the whole query before the lock is released, so callers get a snapshot.
            // Events with equal RecordedAt keep insertion order because OrderByDescending is a
            // stable sort.
            IReadOnlyList<AdminAuditEvent> rows = _events
                .Where(e => e.TenantId == tenantId)
                .OrderByDescending(e => e.RecordedAt)
                .Take(limit)
                .ToArray();
            return Task.FromResult(Result.Success<IReadOnlyList<AdminAuditEvent>>(rows));
        }
    }
}
