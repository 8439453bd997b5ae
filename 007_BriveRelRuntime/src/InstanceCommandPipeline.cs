/*
 * Runs a caller-supplied action against one workflow instance while holding a per-instance
 * execution lease, and retries when the action reports a revision conflict. Both entry points
 * follow one loop: acquire a lease from the injected lock under this pipeline's owner id, run the
 * action, release the lease, then retry, return the action's result or rethrow what it threw. A
 * failed lock acquisition ends the call at once as an error result, with no retry. The generic
 * overload forwards to a private core that repeats the non-generic loop for Result<T>.
 */
using System.Runtime.ExceptionServices;
using BriveRel.Runtime.Internal;
using BriveRel.Runtime.Locking;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Runtime;

internal sealed class InstanceCommandPipeline
{
    /// <summary>
    /// Lease lifetime requested on every acquisition; the lease stays held for the whole action and
    /// for any backoff delay within that attempt.
    /// </summary>
    private static readonly TimeSpan DefaultLeaseTtl = TimeSpan.FromSeconds(30);
    private readonly IInstanceExecutionLock _executionLock;
    private readonly string _ownerId;

    internal InstanceCommandPipeline(IInstanceExecutionLock executionLock, string? ownerId = null)
    {
        ArgumentNullException.ThrowIfNull(executionLock);
        _executionLock = executionLock;
        // A null, empty or whitespace owner id falls back to the machine name, so pipelines on one
        // host built without an id share the same owner id.
        _ownerId = string.IsNullOrWhiteSpace(ownerId) ? Environment.MachineName : ownerId;
    }

    internal Task<Result<T>> ExecuteAsync<T>(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        Func<CancellationToken, Task<Result<T>>> action,
        CancellationToken cancellationToken)
    {
        return ExecuteCoreAsync(tenantId, instanceId, action, cancellationToken);
    }

    internal async Task<Result> ExecuteAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        Func<CancellationToken, Task<Result>> action,
        CancellationToken cancellationToken)
    {
        // Up to four attempts (attempt 0 to 3); each one takes a fresh lease and releases it
        // before the next begins.
        for (var attempt = 0; attempt <= 3; attempt++)
        {
            var lockResult = await _executionLock
                .TryAcquireAsync(tenantId, instanceId, _ownerId, DefaultLeaseTtl, cancellationToken)
                .ConfigureAwait(false);
            if (lockResult.IsError(out var lockError))
                return Result.Error(lockError!);

            var leaseHandle = lockResult.GetValue();
            Exception? thrown = null;
            var outcome = 0;
            Result attemptResult = default!;
            try
            {
                var result = await action(cancellationToken).ConfigureAwait(false);
                // Only the ordinal code MWF_REVISION_CONFLICT triggers a retry, and only while
                // attempt is below 3; on the fourth attempt the conflict result is returned to the
                // caller as is.
                if (result.IsError(out var err) && string.Equals(err!.Code, "MWF_REVISION_CONFLICT", StringComparison.Ordinal) && attempt < 3)
                {
                    // Waits 5 to 25 ms, since the upper bound is exclusive, before retrying; a
                    // cancellation during this wait throws and is handled by the catch below.
                    await Task.Delay(Random.Shared.Next(5, 26), cancellationToken).ConfigureAwait(false);
                    outcome = 1;
                }
                else
                {
                    attemptResult = result;
                    outcome = 2;
                }
            }
            catch (Exception ex)
            {
                thrown = ex;
            }

            // The lease is released on every path before an exception is rethrown or a result
            // returned; Capture().Throw() keeps the original stack trace.
            await leaseHandle.DisposeAsync().ConfigureAwait(false);
            if (thrown is not null)
                ExceptionDispatchInfo.Capture(thrown).Throw();
            if (outcome == 1)
                continue;
            if (outcome == 2)
                return attemptResult;
        }

        return Result.Error(new SimpleError("Revision conflict persisted after retries.", "MWF_REVISION_CONFLICT"));
    }

    private async Task<Result<T>> ExecuteCoreAsync<T>(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        Func<CancellationToken, Task<Result<T>>> action,
        CancellationToken cancellationToken)
    {
        for (var attempt = 0; attempt <= 3; attempt++)
        {
            var lockResult = await _executionLock
                .TryAcquireAsync(tenantId, instanceId, _ownerId, DefaultLeaseTtl, cancellationToken)
                .ConfigureAwait(false);
            if (lockResult.IsError(out var lockError))
                return Result.Error<T>(lockError!);

            var leaseHandle = lockResult.GetValue();
            Exception? thrown = null;
            var outcome = 0;
            Result<T> attemptResult = default!;
            try
            {
                var result = await action(cancellationToken).ConfigureAwait(false);
                if (result.IsError(out var err) && string.Equals(err!.Code, "MWF_REVISION_CONFLICT", StringComparison.Ordinal) && attempt < 3)
                {
                    await Task.Delay(Random.Shared.Next(5, 26), cancellationToken).ConfigureAwait(false);
                    outcome = 1;
                }
                else
                {
                    attemptResult = result;
                    outcome = 2;
                }
            }
            catch (Exception ex)
            {
                thrown = ex;
            }

            await leaseHandle.DisposeAsync().ConfigureAwait(false);
            if (thrown is not null)
                ExceptionDispatchInfo.Capture(thrown).Throw();
            if (outcome == 1)
                continue;
            if (outcome == 2)
                return attemptResult;
        }

        return Result.Error<T>(new SimpleError("Revision conflict persisted after retries.", "MWF_REVISION_CONFLICT"));
    }
}
