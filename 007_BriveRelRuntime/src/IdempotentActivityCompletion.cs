/*
 * Completes an activity through the runtime and uses an idempotency claim, keyed on tenant,
 * instance and invocation, to decide how a failed completion is reported. The claim is taken
 * first, and the runtime completion runs whatever the claim's outcome. A successful completion is
 * returned as it is. After a failed completion, an earlier claim turns a revision conflict into
 * success and any other failure into a revision-conflict error.
 */
namespace BriveRel.Runtime;

using BriveRel.Persistence;

using Robotico.Idempotency;
using Robotico.Result;
using Robotico.Result.Errors;

public sealed class IdempotentActivityCompletion {
    private readonly IWorkflowRuntime _runtime;
    private readonly IIdempotencyStore _idempotencyStore;

    public IdempotentActivityCompletion(
        IWorkflowRuntime runtime,
        IIdempotencyStore idempotencyStore) {
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(idempotencyStore);

        _runtime = runtime;
        _idempotencyStore = idempotencyStore;
    }

    [Obsolete("Pass IWorkflowRuntime and IIdempotencyStore only. History is not the accept SoR.")]
    public IdempotentActivityCompletion(
        IWorkflowRuntime runtime,
        IEventStore eventStore,
        IIdempotencyStore idempotencyStore) : this(runtime, idempotencyStore) {
        // The event store is only checked for null and is not kept, so this overload behaves like
        // the two-argument constructor.
        ArgumentNullException.ThrowIfNull(eventStore);
    }

    public async Task<Result> CompleteActivityAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        string invocationId,
        string outputJson,
        CancellationToken cancellationToken = default) {

        var key = BuildKey(tenantId, instanceId, invocationId);

        // The claim's result does not decide whether the runtime call runs; it is only consulted
        // after a failed completion.
        Result claim = await _idempotencyStore.TryClaimAsync(key, cancellationToken).ConfigureAwait(false);
        Result complete = await _runtime.CompleteActivityAsync(
            tenantId,
            instanceId,
            invocationId,
            outputJson,
            cancellationToken).ConfigureAwait(false);

        if (complete.IsSuccess()) {
            return complete;
        }

        // When the key was already claimed, the runtime's revision conflict is read as an earlier
        // accepted completion and reported as success, so retries stay idempotent.
        if (claim.IsError(out _) && IsAlreadyAccepted(complete)) {
            return Result.Success();
        }

        // Reached when the key was already claimed but the runtime failed for a reason other than
        // a revision conflict; that failure is replaced by a conflict error that names the
        // invocation.
        if (claim.IsError(out _)) {
            return Result.Error(new SimpleError(
                $"Activity completion for invocation {invocationId} was already claimed.",
                "MWF_REVISION_CONFLICT"));
        }

        // With a fresh claim, the runtime's own error is returned and the claim is not released
        // here.
        return complete;
    }

    private static bool IsAlreadyAccepted(Result complete) {
        if (!complete.IsError(out IError? error) || error is null) {
            return false;
        }

        return string.Equals(error.Code, "MWF_REVISION_CONFLICT", StringComparison.Ordinal);
    }

    private static string BuildKey(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        string invocationId) {
        // For tenant "t1", instance "i9" and invocation "a7" the key is "t1:i9:a7:complete".
        return $"{tenantId.Value}:{instanceId.Value}:{invocationId}:complete";
    }
}
