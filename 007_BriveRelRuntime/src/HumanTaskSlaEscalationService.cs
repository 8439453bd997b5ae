/*
 * Turns human-task creation events into timed SLA breach escalations. The service subscribes to
 * the runtime's human-task lifecycle stream. For each "Created" event it resolves the instance's
 * tenant, header and workflow definition, finds the SLA of the matching human-task node, and
 * queues a deadline computed from the injected clock. A host tick calls ProcessDueEscalationsAsync
 * for each tenant; that call removes the tenant's due entries under the lock and records an
 * "SLA_BREACH" escalation for each one through the runtime. Arming failures from the event path
 * are held in one field and become the error of the next processing call.
 */
namespace BriveRel.Runtime;

using System.Threading;

using Microsoft.Extensions.Hosting;

using BriveRel.Persistence;
using BriveRel.Runtime.Internal;

using Robotico.Result;
using Robotico.Result.Errors;

/// <summary>
/// Host-side SLA evaluation for human-task deadlines.
/// </summary>
/// <remarks>
/// <see cref="IWorkflowRuntime.RecordHumanTaskEscalationAsync"/> expects <paramref name="now"/> to be the host clock at tick time,
/// not a value stored in the instance aggregate. Register <see cref="IClockPort"/> and inject it here; prefer
/// <see cref="IClockPort.UtcNow"/> over <see cref="DateTimeOffset.UtcNow"/> so tests and fake clocks stay consistent.
/// </remarks>
public sealed class HumanTaskSlaEscalationService : IHostedService, IDisposable {
    /// <summary>
    /// Deadlines that are armed but not yet escalated, for all tenants; every read and write goes
    /// through _sync because both event-driven arming and processing touch it.
    /// </summary>
    private readonly List<PendingEscalation> _pending = [];
    private readonly Lock _sync = new();
    private readonly IWorkflowRuntime _runtime;
    private readonly IInstanceStore _instanceStore;
    private readonly IWorkflowDefinitionStore _definitionStore;
    private readonly IClockPort _clock;
    private IDisposable? _subscription;
    /// <summary>
    /// Holds only the most recent arming failure, so a later failure overwrites an earlier one that
    /// has not been reported yet.
    /// </summary>
    private IError? _lastArmError;
    private bool _disposed;

    public HumanTaskSlaEscalationService(
        IWorkflowRuntime runtime,
        IInstanceStore instanceStore,
        IWorkflowDefinitionStore definitionStore,
        IClockPort clock) {
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(instanceStore);
        ArgumentNullException.ThrowIfNull(definitionStore);
        ArgumentNullException.ThrowIfNull(clock);

        _runtime = runtime;
        _instanceStore = instanceStore;
        _definitionStore = definitionStore;
        _clock = clock;
        // Subscribing here means events are observed from construction, before the host calls
        // StartAsync; the guard in Subscribe keeps StartAsync from adding a second subscription.
        Subscribe();
    }

    public void ArmSla(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        string taskId,
        TimeSpan sla) {
        // The deadline counts from the clock at arming time, so a 30-minute SLA armed at T gives
        // T+30min. Nothing deduplicates entries, so arming the same task twice queues two
        // escalations.
        var deadline = _clock.UtcNow + sla;
        var pending = new PendingEscalation(tenantId, instanceId, taskId, deadline);

        lock (_sync) {
            _pending.Add(pending);
        }
    }

    /// <summary>
    /// Processes deadlines for a tenant. Pass the tick's <paramref name="now"/> from the host clock.
    /// </summary>
    public async Task<Result> ProcessDueEscalationsAsync(
        TenantId tenantId,
        DateTimeOffset now,
        CancellationToken cancellationToken = default) {
        // A held arming error is taken, cleared and returned on its own for whatever tenant is
        // asked for, and no deadlines are processed on that call.
        IError? armError;
        lock (_sync) {
            armError = _lastArmError;
            _lastArmError = null;
        }

        if (armError is not null) {
            return Result.Error(armError);
        }

        var due = new List<PendingEscalation>();

        lock (_sync) {
            // Walking backwards lets RemoveAt drop an entry without shifting the indices still to
            // be visited; as a result, due entries come out in reverse arming order.
            for (var i = _pending.Count - 1; i >= 0; i--) {
                var pending = _pending[i];
                if (pending.TenantId != tenantId) {
                    continue;
                }

                // A deadline equal to now counts as due, so an entry with deadline T+30min
                // escalates on a tick at exactly T+30min.
                if (pending.Deadline > now) {
                    continue;
                }

                due.Add(pending);
                // Entries leave the list before the runtime call, so an entry whose recording
                // fails is not tried again on a later tick.
                _pending.RemoveAt(i);
            }
        }

        IError? firstRecordError = null;
        foreach (var pending in due) {
            Result record = await _runtime.RecordHumanTaskEscalationAsync(
                pending.TenantId,
                pending.InstanceId,
                pending.TaskId,
                "SLA_BREACH",
                cancellationToken).ConfigureAwait(false);

            // Keeps going after a failure so the remaining due entries are still escalated; the
            // first failure is returned.
            if (record.IsError(out IError recordError)) {
                firstRecordError ??= recordError;
            }
        }

        return firstRecordError is null ? Result.Success() : Result.Error(firstRecordError);
    }

    public Task StartAsync(CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        // Subscribe returns early when a subscription exists or after Dispose, so a stop followed
        // by a start does not resume listening.
        Subscribe();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        // Deadlines already pending stay in the list after stopping, but events no longer arm new
        // ones.
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose() {
        if (_disposed) {
            return;
        }

        _disposed = true;
        _subscription?.Dispose();
        _subscription = null;
    }

    private void Subscribe() {
        if (_subscription is not null || _disposed) {
            return;
        }

        _subscription = _runtime.Observables.HumanTaskLifecycle.Subscribe(
            new ActionObserver<HumanTaskLifecycle>(OnHumanTaskLifecycle));
    }

    private void OnHumanTaskLifecycle(HumanTaskLifecycle lifecycle) {
        if (!string.Equals(lifecycle.Phase, "Created", StringComparison.Ordinal)) {
            return;
        }

        // The lookup is awaited synchronously, so the observable's callback does not return until
        // the tenant, header and definition loads finish.
        Result armResult = ArmSlaFromDefinitionAsync(lifecycle.InstanceId, lifecycle.TaskId, lifecycle.TaskName)
            .GetAwaiter()
            .GetResult();

        if (armResult.IsError(out IError armError)) {
            lock (_sync) {
                // The failure is not thrown into the observable; it is held until
                // ProcessDueEscalationsAsync reports it.
                _lastArmError = armError;
            }
        }
    }

    /// <summary>
    /// The store calls pass CancellationToken.None because the event callback has no token to pass
    /// on.
    /// </summary>
    private async Task<Result> ArmSlaFromDefinitionAsync(WorkflowInstanceId instanceId, string taskId, string? taskName) {
        Result<TenantId> tenantResult = await _instanceStore.TryResolveTenantAsync(
            instanceId,
            CancellationToken.None).ConfigureAwait(false);

        if (tenantResult.IsError(out IError tenantError)) {
            return Result.Error(tenantError);
        }

        TenantId tenantId = tenantResult.GetValue();

        Result<WorkflowInstanceHeader> headerResult = await _instanceStore.GetAsync(
            tenantId,
            instanceId,
            CancellationToken.None).ConfigureAwait(false);

        if (headerResult.IsError(out IError headerError)) {
            return Result.Error(headerError);
        }

        WorkflowInstanceHeader header = headerResult.GetValue();

        Result<WorkflowDefinition> definitionResult = await _definitionStore.LoadAsync(
            tenantId,
            header.WorkflowId,
            header.DefinitionVersion,
            CancellationToken.None).ConfigureAwait(false);

        if (definitionResult.IsError(out IError definitionError)) {
            return Result.Error(definitionError);
        }

        WorkflowDefinition definition = definitionResult.GetValue();
        // Takes the SLA of the first human task, in breadth-first order, named like the task that
        // was created.
        TimeSpan? sla = FindFirstHumanTaskSla(definition.Root, taskName);

        // A created task whose node has no SLA arms nothing and is not an error.
        if (sla is null) {
            return Result.Success();
        }

        ArmSla(tenantId, instanceId, taskId, sla.Value);
        return Result.Success();
    }

    private static TimeSpan? FindFirstHumanTaskSla(ControlFlowNode root, string? taskName) {
        var queue = new Queue<ControlFlowNode>();
        queue.Enqueue(root);

        while (queue.Count > 0) {
            ControlFlowNode node = queue.Dequeue();
            // Names are compared ordinally, and a null taskName matches a human-task node whose
            // TaskName is also null.
            if (node is HumanTaskNode humanTask && string.Equals(humanTask.TaskName, taskName, StringComparison.Ordinal)) {
                return humanTask.Sla;
            }

            EnqueueChildren(node, queue);
        }

        return null;
    }

    private static void EnqueueChildren(ControlFlowNode node, Queue<ControlFlowNode> queue) {
        // Node kinds without a case here, human-task nodes included, add no children, so the
        // search goes no deeper beneath them.
        switch (node) {
            case SequenceNode sequence:
                foreach (ControlFlowNode child in sequence.Children) {
                    queue.Enqueue(child);
                }

                break;
            case ParallelNode parallel:
                foreach (ControlFlowNode branch in parallel.Branches) {
                    queue.Enqueue(branch);
                }

                break;
            // Cases are queued before the default branch, which decides which of two same-named
            // tasks in sibling branches is found first.
            case ChoiceNode choice:
                foreach (ChoiceCase @case in choice.Cases) {
                    queue.Enqueue(@case.Branch);
                }

                if (choice.Default is not null) {
                    queue.Enqueue(choice.Default);
                }

                break;
            case LoopNode loop:
                queue.Enqueue(loop.Body);
                break;
            case TryCatchNode tryCatch:
                queue.Enqueue(tryCatch.Try);
                queue.Enqueue(tryCatch.Catch);
                break;
            case CompensationScopeNode compensation:
                queue.Enqueue(compensation.Body);
                break;
        }
    }

    private sealed record PendingEscalation(
        TenantId TenantId,
        WorkflowInstanceId InstanceId,
        string TaskId,
        DateTimeOffset Deadline);
}
