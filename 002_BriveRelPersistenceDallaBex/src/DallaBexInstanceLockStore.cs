/*
 * Grants and releases time-limited leases on workflow instances, each stored as a JSON lease
 * document keyed by tenant and instance in one collection. Acquiring reads any stored lease under
 * a lock held by this store object. It refuses when that lease is unexpired and held by a
 * different owner, and otherwise writes a fresh token and expiry. Releasing deletes the document
 * only when both owner and token match. Both methods finish their work synchronously and return
 * completed tasks.
 */
using System.Text.Json;
using System.Threading;
using DallaBex;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Persistence.DallaBex;

/// <summary>
/// Grants one time-limited lease per tenant-scoped instance. Holders are identified by owner id
/// plus a lease token from a counter held in memory, which is moved past any token already stored
/// for the instance before a new one is issued.
/// </summary>
public sealed class DallaBexInstanceLockStore : IInstanceLockStore
{
    public const string LocksCollectionName = "mwf_instance_locks";

    private readonly ILorrovexDatabase _database;
    private readonly Lock _writeLock = new();
    /// <summary>
    /// Read and advanced only inside _writeLock, so two acquisitions through the same store object
    /// never receive the same token.
    /// </summary>
    private long _nextLeaseToken = 1L;

    public DallaBexInstanceLockStore(ILorrovexDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        _database = database;
    }

    public Task<Result<long>> TryAcquireLeaseAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        string ownerId,
        DateTimeOffset expiresAtUtc,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerId);
        cancellationToken.ThrowIfCancellationRequested();

        using (_writeLock.EnterScope())
        {
            var locks = _database.GetCollection(LocksCollectionName);
            var key = LockKey(tenantId, instanceId);
            var now = DateTimeOffset.UtcNow;

            var existing = locks.TryGetById(key);
            if (existing is not null)
            {
                var parsed = TryParseLease(existing.Value);
                if (parsed.IsError(out var parseErr))
                    return Task.FromResult(Result.Error<long>(parseErr));

                var lease = parsed.GetValue();
                // Example: the stored token is 7 and the counter is 3, so the counter becomes 8,
                // this call issues 8 and the next call issues 9.
                if (_nextLeaseToken <= lease.LeaseToken)
                    _nextLeaseToken = lease.LeaseToken + 1;
                // A lease whose expiry equals the current time counts as expired. When the same
                // owner acquires again, its unexpired lease is renewed with a new token and
                // expiry.
                var notExpired = lease.ExpiresAtUtc > now;
                if (notExpired && !string.Equals(lease.OwnerId, ownerId, StringComparison.Ordinal))
                {
                    return Task.FromResult(Result.Error<long>(
                        new SimpleError(
                            $"Instance {instanceId} is locked by another worker.",
                            "MWF_REVISION_CONFLICT")));
                }
            }

            // Post-increment: this call gets the current value and the counter moves one past it.
            var token = _nextLeaseToken++;
            var document = new LeaseDocument(ownerId, token, expiresAtUtc);
            var utf8 = JsonSerializer.SerializeToUtf8Bytes(document);

            // The earlier read decides between insert and replace. Doing this inside the lock
            // keeps another acquire through this object from inserting the same key in between.
            if (existing is null)
                locks.InsertUtf8(key, utf8);
            else
                locks.ReplaceUtf8(key, utf8);

            return Task.FromResult(Result.Success<long>(token));
        }
    }

    public Task<Result> ReleaseLeaseAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        string ownerId,
        long leaseToken,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using (_writeLock.EnterScope())
        {
            var locks = _database.GetCollection(LocksCollectionName);
            var key = LockKey(tenantId, instanceId);

            var existing = locks.TryGetById(key);
            // No stored lease means there is nothing to release, which counts as success.
            if (existing is null)
                return Task.FromResult(Result.Success());

            var parsed = TryParseLease(existing.Value);
            if (parsed.IsError(out var parseErr))
                return Task.FromResult(Result.Error(parseErr));

            var lease = parsed.GetValue();
            // A token or owner mismatch leaves the lease in place and still returns success, so a
            // stale holder cannot remove a newer lease.
            if (lease.LeaseToken == leaseToken && string.Equals(lease.OwnerId, ownerId, StringComparison.Ordinal))
                locks.Delete(key);

            return Task.FromResult(Result.Success());
        }
    }

    /// <summary>
    /// A lease document that fails to parse yields an MWF_UNKNOWN_EVENT error, which blocks both
    /// acquire and release for that key.
    /// </summary>
    private static Result<LeaseDocument> TryParseLease(JsonElement element) =>
        PersistenceJson.TryDeserialize<LeaseDocument>(element.GetRawText(), "MWF_UNKNOWN_EVENT");

    /// <summary>
    /// Example: tenant "t1" and instance "i9" give the key "t1:i9".
    /// </summary>
    private static string LockKey(TenantId tenantId, WorkflowInstanceId instanceId)
        => $"{tenantId.Value}:{instanceId.Value}";

    private sealed record LeaseDocument(string OwnerId, long LeaseToken, DateTimeOffset ExpiresAtUtc);
}
