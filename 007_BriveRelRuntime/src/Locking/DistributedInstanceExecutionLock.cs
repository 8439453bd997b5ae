/*
 * Takes an instance lease from a durable lock store and returns a disposable that gives it back.
 * TryAcquireAsync turns the ttl into an absolute expiry and asks the store for a lease. On success
 * it wraps the returned token, together with tenant, instance and owner, in a lease object.
 * Disposing that object sends a single release to the store.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BriveRel.Persistence;
using Robotico.Result;

namespace BriveRel.Runtime.Locking;

/// <summary>
/// Durable lease lock backed by <see cref="IInstanceLockStore"/>.
/// </summary>
public sealed class DistributedInstanceExecutionLock : IInstanceExecutionLock
{
    private IInstanceLockStore _lockStore = default!;

    /// <param name="lockStore">Durable lease store.</param>
    public DistributedInstanceExecutionLock(IInstanceLockStore lockStore)
    {
        _lockStore = lockStore;
    }

    /// <inheritdoc />
    public async Task<Result<IAsyncDisposable>> TryAcquireAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        string ownerId,
        TimeSpan ttl,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(_lockStore, "lockStore");
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerId);

        // The expiry is fixed when the call is made: a ttl of 30 seconds gives a deadline 30
        // seconds after the current UTC time.
        var expiresAt = DateTimeOffset.UtcNow.Add(ttl);
        var acquire = await _lockStore
            .TryAcquireLeaseAsync(tenantId, instanceId, ownerId, expiresAt, cancellationToken)
            .ConfigureAwait(false);

        // A store error passes through unchanged, and no lease object is created, so there is
        // nothing to release.
        if (acquire.IsError(out var error))
        {
            return Result.Error<IAsyncDisposable>(error!);
        }

        // The store's token is kept and sent back on release along with the owner id, tying the
        // release to this grant.
        var token = acquire.GetValue();
        return Result.Success<IAsyncDisposable>(
            new DistributedLease(_lockStore, tenantId, instanceId, ownerId, token));
    }

    private sealed class DistributedLease : IAsyncDisposable
    {
        private readonly IInstanceLockStore _store;
        private readonly TenantId _tenantId;
        private readonly WorkflowInstanceId _instanceId;
        private readonly string _ownerId;
        private readonly long _leaseToken;
        private int _released;

        public DistributedLease(
            IInstanceLockStore store,
            TenantId tenantId,
            WorkflowInstanceId instanceId,
            string ownerId,
            long leaseToken)
        {
            _store = store;
            _tenantId = tenantId;
            _instanceId = instanceId;
            _ownerId = ownerId;
            _leaseToken = leaseToken;
        }

        public async ValueTask DisposeAsync()
        {
            // Only the first dispose sends a release; later or concurrent calls see 1 and return
            // at once.
            if (Interlocked.Exchange(ref _released, 1) != 0)
            {
                return;
            }

            // No cancellation token is passed, so caller cancellation cannot cut the release
            // short; the store's result is not inspected.
            await _store
                .ReleaseLeaseAsync(_tenantId, _instanceId, _ownerId, _leaseToken, CancellationToken.None)
                .ConfigureAwait(false);
        }
    }
}
