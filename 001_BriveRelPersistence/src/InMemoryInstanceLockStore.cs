/*
 * Grants time-limited leases per tenant and instance from a concurrent dictionary and stamps each
 * grant with a token from one process-wide counter, so tokens only grow. A caller can take a lease
 * when the key is free, the current lease has expired, or it already owns the lease. A release
 * reports success either way but removes the row only when both owner and token still match.
 */
using System.Collections.Concurrent;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Persistence;

/// <summary>Monotonic in-memory leases for tests and single-process worker scenarios.</summary>
public sealed class InMemoryInstanceLockStore : IInstanceLockStore
{
    private readonly ConcurrentDictionary<string, LeaseRow> _leases = new(StringComparer.Ordinal);
    /// <summary>
    /// One counter serves every key and is bumped with Interlocked, so no two grants receive the
    /// same token.
    /// </summary>
    private long _nextToken;

    /// <inheritdoc />
    public Task<Result<long>> TryAcquireLeaseAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        string ownerId,
        DateTimeOffset expiresAtUtc,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerId);

        string key = LockKey(tenantId, instanceId);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        LeaseRow? acquired = null;

        // Under contention AddOrUpdate may run its factories more than once. acquired is
        // overwritten on each run, so it ends up holding the stored row. Tokens taken by discarded
        // runs leave gaps.
        _leases.AddOrUpdate(
            key,
            _ =>
            {
                long token = Interlocked.Increment(ref _nextToken);
                acquired = new LeaseRow(ownerId, token, expiresAtUtc);
                return acquired;
            },
            (_, existing) =>
            {
                // An unexpired lease held by another owner is kept unchanged. An expired lease, or
                // the caller's own, is replaced with a fresh token and the new expiry.
                if (existing.ExpiresAtUtc > now && !string.Equals(existing.OwnerId, ownerId, StringComparison.Ordinal))
                {
                    acquired = null;
                    return existing;
                }

                long token = Interlocked.Increment(ref _nextToken);
                acquired = new LeaseRow(ownerId, token, expiresAtUtc);
                return acquired;
            });

        if (acquired is null || !string.Equals(acquired.OwnerId, ownerId, StringComparison.Ordinal))
        {
            // Losing to another holder is reported as an MWF_REVISION_CONFLICT error result, not
            // an exception.
            return Task.FromResult(Result.Error<long>(new SimpleError(
                $"Instance {instanceId} is locked by another worker.",
                "MWF_REVISION_CONFLICT")));
        }

        return Task.FromResult(Result.Success<long>(acquired.LeaseToken));
    }

    /// <inheritdoc />
    public Task<Result> ReleaseLeaseAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        string ownerId,
        long leaseToken,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        string key = LockKey(tenantId, instanceId);
        if (_leases.TryGetValue(key, out LeaseRow? current)
            && current.LeaseToken == leaseToken
            && string.Equals(current.OwnerId, ownerId, StringComparison.Ordinal))
        {
            // Removing by key and value together deletes only if the row is still the one just
            // checked, so a lease re-granted in between survives.
            _leases.TryRemove(new KeyValuePair<string, LeaseRow>(key, current));
        }

        // A stale token or another owner's release is ignored and still reported as success.
        return Task.FromResult(Result.Success());
    }

    private static string LockKey(TenantId tenantId, WorkflowInstanceId instanceId) =>
        $"{tenantId.Value}:{instanceId.Value}";

    private sealed record LeaseRow(string OwnerId, long LeaseToken, DateTimeOffset ExpiresAtUtc);
}
