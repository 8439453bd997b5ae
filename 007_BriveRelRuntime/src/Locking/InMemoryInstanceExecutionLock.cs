/*
 * Serializes work on each tenant and instance within one process using a one-slot semaphore per
 * key. TryAcquireAsync first tries the slot without waiting. If the slot is held, it waits up to
 * the ttl and reports a conflict if the wait runs out. A successful take returns a lease whose
 * disposal frees the slot.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Runtime.Locking;

public sealed class InMemoryInstanceExecutionLock : IInstanceExecutionLock
{
    /// <summary>
    /// Keyed by the ids' string values, so the same pair always maps to the same semaphore; entries
    /// stay once created.
    /// </summary>
    private readonly ConcurrentDictionary<(string TenantId, string InstanceId), SemaphoreSlim> _semaphores = new();

    public Task<Result<IAsyncDisposable>> TryAcquireAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        string ownerId,
        TimeSpan ttl,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerId);
        var key = (tenantId.Value, instanceId.Value);
        // Under contention GetOrAdd can run the factory more than once, but only one semaphore is
        // stored and returned for a key.
        var semaphore = _semaphores.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));

        // Wait(0) reports at once whether the slot was free, and throws if the token is already
        // canceled.
        if (semaphore.Wait(0, cancellationToken))
        {
            return Task.FromResult(Result.Success<IAsyncDisposable>(new Lease(semaphore)));
        }

        // Here ttl is the wait time: zero or negative fails at once with a conflict.
        var wait = ttl < TimeSpan.Zero ? TimeSpan.Zero : ttl;
        if (wait <= TimeSpan.Zero)
        {
            return Task.FromResult(
                Result.Error<IAsyncDisposable>(Conflict(instanceId)));
        }

        return WaitAsync(semaphore, instanceId, wait, cancellationToken);
    }

    private static async Task<Result<IAsyncDisposable>> WaitAsync(
        SemaphoreSlim semaphore,
        WorkflowInstanceId instanceId,
        TimeSpan wait,
        CancellationToken cancellationToken)
    {
        // Returns false when the wait times out, which becomes the conflict error; cancellation
        // throws instead.
        var acquired = await semaphore.WaitAsync(wait, cancellationToken).ConfigureAwait(false);
        if (!acquired)
        {
            return Result.Error<IAsyncDisposable>(Conflict(instanceId));
        }

        return Result.Success<IAsyncDisposable>(new Lease(semaphore));
    }

    private static SimpleError Conflict(WorkflowInstanceId instanceId)
    {
        return new SimpleError(
            $"Instance {instanceId} is locked by another worker.",
            "MWF_REVISION_CONFLICT");
    }

    private sealed class Lease : IAsyncDisposable
    {
        private readonly SemaphoreSlim _semaphore;
        private int _released;

        public Lease(SemaphoreSlim semaphore)
        {
            _semaphore = semaphore;
        }

        public ValueTask DisposeAsync()
        {
            // The exchange runs Release once, so a second dispose cannot free a slot taken by
            // another lease.
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                _semaphore.Release();
            }

            return ValueTask.CompletedTask;
        }
    }
}
