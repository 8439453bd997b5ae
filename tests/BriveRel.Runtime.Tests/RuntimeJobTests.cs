/*
 * Drives each runtime job through WorkflowEngine built by RuntimeHost on in-memory stores. Tests
 * then check the history, the header's status and revision, the dispatch channel and the task
 * projection. Ok, Fails and Tenant come from RuntimeHost through the static import. Ok unwraps a
 * success, and Fails expects an error with the given code. MovedClock lets SLA tests move time by
 * hand. ClaimOnceStore backs the idempotent completion wrapper. Recorder is also used by the
 * observation tests.
 */
using System.Text.Json;
using BriveRel.Persistence;
using BriveRel.Runtime.Locking;
using BriveRel.Sdk.CSharp;
using Robotico.Idempotency;
using Robotico.Result;
using Robotico.Result.Errors;
using static BriveRel.Runtime.Tests.RuntimeHost;

namespace BriveRel.Runtime.Tests;

/// <summary>One test per runtime job, each through <see cref="WorkflowEngine"/> on the in-memory stores.</summary>
public class RuntimeJobTests
{
    /// <summary>
    /// A two-step order workflow, Charge then Ship, shared by most tests.
    /// </summary>
    private static WorkflowDefinition TwoActivities() =>
        Workflow.Define("order", 1).Sequence(s => s.Activity<Charge>().Activity<Ship>()).Build();

    [Fact]
    public async Task Start_schedules_the_first_activity_and_writes_a_dispatch_request()
    {
        var host = new RuntimeHost();
        var id = await host.StartAsync(TwoActivities());

        var history = await host.HistoryAsync(id);
        Assert.IsType<WorkflowStartedEvent>(history[0]);
        var scheduled = Assert.IsType<ActivityScheduledEvent>(Assert.Single(history.Skip(1)));
        var request = host.NextDispatch();
        Assert.Equal((Tenant, id, "Charge", scheduled.InvocationId), (request.TenantId, request.InstanceId, request.ActivityName, request.InvocationId));
        var header = await host.HeaderAsync(id);
        // Revision 2 matches the two history events so far: WorkflowStarted and ActivityScheduled.
        Assert.Equal((WorkflowInstanceStatus.Running, 2L), (header.Status, header.Revision));
    }

    [Fact]
    public async Task Completing_every_activity_completes_the_instance_and_its_header()
    {
        var host = new RuntimeHost();
        var id = await host.StartAsync(TwoActivities());

        Ok(await host.Engine.CompleteActivityAsync(Tenant, id, host.NextDispatch().InvocationId, "{}"));
        var ship = host.NextDispatch();
        Assert.Equal("Ship", ship.ActivityName);
        Ok(await host.Engine.CompleteActivityAsync(Tenant, id, ship.InvocationId, "{\"done\":true}"));

        Assert.IsType<WorkflowCompletedEvent>((await host.HistoryAsync(id))[^1]);
        var header = await host.HeaderAsync(id);
        // Six matches one event per step: started, Charge scheduled and completed, Ship scheduled
        // and completed, and the workflow completed.
        Assert.Equal((WorkflowInstanceStatus.Completed, 6L), (header.Status, header.Revision));
    }

    [Fact]
    public async Task A_failed_activity_fails_the_instance_and_retry_dispatches_a_new_invocation()
    {
        var host = new RuntimeHost();
        var id = await host.StartAsync(TwoActivities());
        var first = host.NextDispatch().InvocationId;

        Ok(await host.Engine.FailActivityAsync(Tenant, id, first, "E_CARD", "declined"));
        Assert.Equal(WorkflowInstanceStatus.Failed, (await host.HeaderAsync(id)).Status);

        // Retrying returns a fresh invocation id for the same activity. The failed instance then
        // continues as if Charge had never failed.
        var retried = Ok(await host.Engine.RetryActivityAsync(Tenant, id, first));
        Assert.NotEqual(first, retried);
        var request = host.NextDispatch();
        Assert.Equal(("Charge", retried), (request.ActivityName, request.InvocationId));
        Ok(await host.Engine.CompleteActivityAsync(Tenant, id, retried, "{}"));
        Assert.Equal("Ship", host.NextDispatch().ActivityName);
    }

    [Fact]
    public async Task A_failure_inside_a_compensation_scope_runs_the_undo_and_ends_the_instance_compensated()
    {
        var host = new RuntimeHost();
        var id = await host.StartAsync(Workflow.Define("saga", 1)
            .Sequence(s => s.Compensation(body => body.Activity<Charge>().Activity<Ship>(), nameof(Refund)).Activity<Audit>()).Build());
        Ok(await host.Engine.CompleteActivityAsync(Tenant, id, host.NextDispatch().InvocationId, "{}"));
        var ship = host.NextDispatch().InvocationId;

        // Ship fails after Charge has already completed inside the scope, so the failure turns
        // into compensation rather than a plain Failed status.
        Ok(await host.Engine.FailActivityAsync(Tenant, id, ship, "E_SHIP", "lost"));

        var undo = host.NextDispatch();
        Assert.Equal("Refund", undo.ActivityName);
        Ok(await host.Engine.CompleteActivityAsync(Tenant, id, undo.InvocationId, "{}"));
        // Audit is never dispatched: after the undo the instance ends Compensated instead of
        // moving past the scope.
        Assert.False(host.Dispatch.Reader.TryRead(out _), "a step after the undo was dispatched");
        Assert.Equal(WorkflowInstanceStatus.Compensated, (await host.HeaderAsync(id)).Status);
        // A Compensated instance is terminal, so even retrying the failed invocation is refused.
        Assert.True((await host.Engine.RetryActivityAsync(Tenant, id, ship)).IsError(out var retryError));
        Assert.Equal("MWF_TERMINAL_STATE", retryError!.Code);
    }

    [Fact]
    public async Task A_human_task_is_projected_claimed_and_completed()
    {
        var host = new RuntimeHost();
        var id = await host.StartAsync(Workflow.Define("approval", 1).Sequence(s => s.HumanTask("approve")).Build());
        var created = Assert.IsType<HumanTaskCreatedEvent>((await host.HistoryAsync(id))[^1]);
        var task = Ok(await host.Tasks.GetAsync(Tenant, id, created.TaskId));
        Assert.Equal(WorkflowTaskStatus.Pending, task.Status);

        // The claim carries the projected task's version, so it is checked against the
        // projection's current state.
        Ok(await host.Engine.ClaimHumanTaskAsync(Tenant, id, created.TaskId, "ann", task.Version));
        Assert.Equal("ann", Ok(await host.Tasks.GetAsync(Tenant, id, created.TaskId)).Assignee);
        Ok(await host.Engine.CompleteHumanTaskAsync(Tenant, id, created.TaskId, "{\"ok\":true}"));

        Assert.Equal(WorkflowTaskStatus.Completed, Ok(await host.Tasks.GetAsync(Tenant, id, created.TaskId)).Status);
        Assert.Equal(WorkflowInstanceStatus.Completed, (await host.HeaderAsync(id)).Status);
    }

    [Fact]
    public async Task The_sla_service_escalates_a_human_task_whose_deadline_passed()
    {
        var clock = new MovedClock();
        var host = new RuntimeHost(clock: clock);
        // The service shares the host's clock, so deadlines are measured from the time the task
        // was created on that clock.
        using var sla = new HumanTaskSlaEscalationService(host.Engine, host.Instances, host.Definitions, clock);
        var id = await host.StartAsync(Workflow.Define("approval", 1).Sequence(s => s.HumanTask("approve", sla: TimeSpan.FromMinutes(5))).Build());
        var task = Assert.IsType<HumanTaskCreatedEvent>((await host.HistoryAsync(id))[^1]);

        // Four minutes is under the five-minute SLA, so nothing is due yet.
        clock.UtcNow += TimeSpan.FromMinutes(4);
        Ok(await sla.ProcessDueEscalationsAsync(Tenant, clock.UtcNow));
        Assert.DoesNotContain(await host.HistoryAsync(id), e => e is HumanTaskEscalatedEvent);
        clock.UtcNow += TimeSpan.FromMinutes(1);
        // At exactly five minutes the deadline counts as passed, so a deadline equal to now is
        // due.
        Ok(await sla.ProcessDueEscalationsAsync(Tenant, clock.UtcNow));

        var escalated = Assert.IsType<HumanTaskEscalatedEvent>((await host.HistoryAsync(id))[^1]);
        // The escalation is stamped with the processing time on the moved clock, here epoch plus
        // five minutes.
        Assert.Equal((task.TaskId, "SLA_BREACH", clock.UtcNow), (escalated.TaskId, escalated.ReasonCode, escalated.RecordedAt));
    }

    [Fact]
    public async Task A_failed_escalation_does_not_drop_the_others_due_on_the_same_tick()
    {
        var clock = new MovedClock();
        var host = new RuntimeHost(clock: clock);
        using var sla = new HumanTaskSlaEscalationService(host.Engine, host.Instances, host.Definitions, clock);
        var id = await host.StartAsync(Workflow.Define("approval", 1).Sequence(s => s.HumanTask("approve", sla: TimeSpan.FromMinutes(5))).Build());
        // Arms an SLA for an instance that was never started, so its escalation has nothing to
        // load.
        sla.ArmSla(Tenant, WorkflowInstanceId.New(), "gone", TimeSpan.FromMinutes(5));

        clock.UtcNow += TimeSpan.FromMinutes(5);
        // The tick reports the missing instance as an error, yet the real task due on the same
        // tick is still escalated below.
        Fails(await sla.ProcessDueEscalationsAsync(Tenant, clock.UtcNow), "MWF_INSTANCE_NOT_FOUND");

        Assert.IsType<HumanTaskEscalatedEvent>((await host.HistoryAsync(id))[^1]);
    }

    [Fact]
    public async Task The_sla_service_arms_a_created_task_with_its_own_sla_only()
    {
        var clock = new MovedClock();
        var host = new RuntimeHost(clock: clock);
        using var sla = new HumanTaskSlaEscalationService(host.Engine, host.Instances, host.Definitions, clock);
        // Only "approve" has an SLA. "review" comes first, so after start the only created task is
        // one without a deadline.
        var id = await host.StartAsync(Workflow.Define("approval", 1)
            .Sequence(s => s.HumanTask("review").HumanTask("approve", sla: TimeSpan.FromMinutes(5))).Build());

        clock.UtcNow += TimeSpan.FromMinutes(5);
        Ok(await sla.ProcessDueEscalationsAsync(Tenant, clock.UtcNow));

        Assert.DoesNotContain(await host.HistoryAsync(id), e => e is HumanTaskEscalatedEvent);
    }

    [Fact]
    public async Task A_signal_releases_the_wait_and_the_next_activity_is_scheduled()
    {
        var host = new RuntimeHost();
        var id = await host.StartAsync(Workflow.Define("gate", 1).Sequence(s => s.Signal("go").Activity<Ship>()).Build());
        Assert.Equal(WorkflowInstanceStatus.Waiting, (await host.HeaderAsync(id)).Status);
        // A signal with the wrong name is refused as an interpreter invariant and does not release
        // the wait.
        Fails(await host.Engine.SignalAsync(Tenant, id, "stop", "{}"), "MWF_INTERPRETER_INVARIANT");

        Ok(await host.Engine.SignalAsync(Tenant, id, "go", "{}"));

        Assert.Equal("Ship", host.NextDispatch().ActivityName);
    }

    [Fact]
    public async Task Firing_a_started_timer_moves_the_instance_on()
    {
        var host = new RuntimeHost();
        var timers = new Recorder<TimerLifecycle>();
        // Subscribing before the start is needed, since the Started notice is raised while the
        // instance starts.
        using var _ = host.Engine.Observables.TimerLifecycle.Subscribe(timers);
        var id = await host.StartAsync(Workflow.Define("delay", 1).Sequence(s => s.Timer(TimeSpan.FromHours(1)).Activity<Ship>()).Build());
        var started = Assert.Single(timers.Items);
        Assert.Equal(("Started", TimeSpan.FromHours(1)), (started.Phase, started.Duration));

        // The timer is fired by hand using the id from the Started notice; nothing in the test
        // waits the hour.
        Ok(await host.Engine.FireTimerAsync(Tenant, id, started.TimerId));

        Assert.Equal("Ship", host.NextDispatch().ActivityName);
        Assert.Equal("Fired", timers.Items[^1].Phase);
    }

    [Fact]
    public async Task Cancel_ends_a_running_instance_once_and_refuses_a_finished_one()
    {
        var host = new RuntimeHost();
        var id = await host.StartAsync(TwoActivities());

        Ok(await host.Engine.CancelAsync(Tenant, id, "operator"));
        // A second cancel still returns Ok but appends no event, as the single
        // WorkflowCanceledEvent shows.
        Ok(await host.Engine.CancelAsync(Tenant, id, "again"));
        Assert.Single(await host.HistoryAsync(id), e => e is WorkflowCanceledEvent);
        Assert.Equal(WorkflowInstanceStatus.Canceled, (await host.HeaderAsync(id)).Status);

        var done = await host.StartAsync(Workflow.Define("approval", 1).Sequence(s => s.HumanTask("approve")).Build());
        var task = Assert.IsType<HumanTaskCreatedEvent>((await host.HistoryAsync(done))[^1]);
        Ok(await host.Engine.CompleteHumanTaskAsync(Tenant, done, task.TaskId, "{}"));
        // Completing the only human task finishes the instance, and a finished instance refuses
        // cancellation with MWF_TERMINAL_STATE.
        Fails(await host.Engine.CancelAsync(Tenant, done, "late"), "MWF_TERMINAL_STATE");
    }

    [Fact]
    public async Task A_snapshot_is_written_at_the_interval_and_a_restarted_engine_loads_from_it()
    {
        // With an interval of 2, the two events written by the start are enough to produce a
        // snapshot at revision 2.
        var host = new RuntimeHost(snapshotInterval: 2);
        var id = await host.StartAsync(TwoActivities());
        var pending = host.NextDispatch().InvocationId;

        var snapshot = Ok(await host.Snapshots.TryLoadLatestAsync(Tenant, id))!;
        Assert.Equal(2L, snapshot.Revision);
        Assert.Equal(pending, JsonSerializer.Deserialize<InterpreterState>(snapshot.StateJson)!.PendingInvocationId);

        // The restarted engine must take the pending invocation from the snapshot, not from history.
        Ok(await host.Snapshots.SaveAsync(Tenant, id, snapshot.Revision, snapshot.StateJson.Replace(pending, "from-snapshot")));
        // Builds a second engine on the same host stores, standing for a restarted process.
        var restarted = host.Build(snapshotInterval: 2);
        // The id taken from history is now refused, which shows that state came from the rewritten
        // snapshot.
        Fails(await restarted.CompleteActivityAsync(Tenant, id, pending, "{}"), "MWF_INTERPRETER_INVARIANT");
        Ok(await restarted.CompleteActivityAsync(Tenant, id, "from-snapshot", "{}"));
        // The restarted engine writes to the same host dispatch channel, so Ship is read from
        // there.
        Assert.Equal("Ship", host.NextDispatch().ActivityName);
    }

    [Fact]
    public async Task Version_migration_moves_a_waiting_instance_to_the_new_definition()
    {
        var host = new RuntimeHost();
        var v1 = Workflow.Define("gate", 1).Sequence(s => s.Signal("go").Activity<Ship>()).Build();
        var v2 = Workflow.Define("gate", 2).Sequence(s => s.Signal("go").Activity<Charge>()).Build();
        var id = await host.StartAsync(v1);
        var migration = new WorkflowVersionMigration(host.Events, host.Definitions, host.Instances, new SystemClockPort());

        // The resolver ignores its arguments and always answers with v2.
        Ok(await migration.MigrateInstanceDefinitionAsync(Tenant, id, 2, (current, target, state) => Result.Success(v2)));

        var header = await host.HeaderAsync(id);
        // The revision still equals the history count, so migration appended its change to history
        // rather than editing the header alone.
        Assert.Equal((2, (long)(await host.HistoryAsync(id)).Count), (header.DefinitionVersion, header.Revision));
        Ok(await host.Engine.SignalAsync(Tenant, id, "go", "{}"));
        // The same "go" signal now leads to Charge, the v2 step, instead of v1's Ship.
        Assert.Equal("Charge", host.NextDispatch().ActivityName);
    }

    [Fact]
    public async Task Idempotent_completion_accepts_a_repeated_report_once()
    {
        var host = new RuntimeHost();
        var id = await host.StartAsync(TwoActivities());
        var completion = new IdempotentActivityCompletion(host.Engine, new ClaimOnceStore());
        var invocation = host.NextDispatch().InvocationId;

        Ok(await completion.CompleteActivityAsync(Tenant, id, invocation, "{}"));
        // The repeated report returns Ok even though the store refuses the second claim, and only
        // one completion reaches history.
        Ok(await completion.CompleteActivityAsync(Tenant, id, invocation, "{}"));

        Assert.Single(await host.HistoryAsync(id), e => e is ActivityCompletedEvent);
    }

    [Fact]
    public async Task Idempotent_completion_refused_by_the_runtime_is_not_reported_as_accepted()
    {
        var leases = new InMemoryInstanceLockStore();
        var host = new RuntimeHost(executionLock: new DistributedInstanceExecutionLock(leases), lockOwnerId: "host-a");
        var id = await host.StartAsync(TwoActivities());
        var completion = new IdempotentActivityCompletion(host.Engine, new ClaimOnceStore());
        var invocation = host.NextDispatch().InvocationId;
        // host-b holds the lease for one real-time minute, so commands through host-a's engine are
        // shut out until it is released.
        var token = Ok(await leases.TryAcquireLeaseAsync(Tenant, id, "host-b", DateTimeOffset.UtcNow.AddMinutes(1)));

        // The runtime refusal comes back as an error, not as an accepted duplicate.
        Fails(await completion.CompleteActivityAsync(Tenant, id, invocation, "{}"), "MWF_REVISION_CONFLICT");
        Ok(await leases.ReleaseLeaseAsync(Tenant, id, "host-b", token));

        // After the lease is released the same report is accepted, so the refused attempt was not
        // counted as a completion.
        Ok(await completion.CompleteActivityAsync(Tenant, id, invocation, "{}"));
        Assert.Single(await host.HistoryAsync(id), e => e is ActivityCompletedEvent);
    }

    [Fact]
    public async Task The_distributed_lock_keeps_commands_out_while_another_owner_holds_the_lease()
    {
        var leases = new InMemoryInstanceLockStore();
        var host = new RuntimeHost(executionLock: new DistributedInstanceExecutionLock(leases), lockOwnerId: "host-a");
        var id = await host.StartAsync(TwoActivities());
        var invocation = host.NextDispatch().InvocationId;
        var token = Ok(await leases.TryAcquireLeaseAsync(Tenant, id, "host-b", DateTimeOffset.UtcNow.AddMinutes(1)));

        // A lease held by another owner shows up as a revision conflict, and no completion is
        // written.
        Fails(await host.Engine.CompleteActivityAsync(Tenant, id, invocation, "{}"), "MWF_REVISION_CONFLICT");
        Assert.DoesNotContain(await host.HistoryAsync(id), e => e is ActivityCompletedEvent);

        Ok(await leases.ReleaseLeaseAsync(Tenant, id, "host-b", token));
        Ok(await host.Engine.CompleteActivityAsync(Tenant, id, invocation, "{}"));
    }

    [Fact]
    public async Task The_projection_writer_service_writes_tasks_created_after_start()
    {
        var host = new RuntimeHost();
        var id = await host.StartAsync(Workflow.Define("gate", 1).Sequence(s => s.Signal("go").HumanTask("approve")).Build());
        // The writer starts after the instance, so it only sees the task the signal creates later.
        using var writer = new ProjectionWriterService(host.Engine.ProjectionReader, host.Tasks);
        await writer.StartAsync(CancellationToken.None);

        Ok(await host.Engine.SignalAsync(Tenant, id, "go", "{}"));
        var created = Assert.IsType<HumanTaskCreatedEvent>((await host.HistoryAsync(id))[^1]);
        await writer.StopAsync(CancellationToken.None);

        var task = Ok(await host.Tasks.GetAsync(Tenant, id, created.TaskId));
        Assert.Equal(("approve", WorkflowTaskStatus.Pending), (task.TaskName, task.Status));
    }

    [Fact]
    public async Task An_unknown_instance_is_reported_as_not_found()
    {
        var host = new RuntimeHost();
        // A freshly generated id was never started, so the engine finds no instance for it.
        Fails(await host.Engine.SignalAsync(Tenant, WorkflowInstanceId.New(), "go", "{}"), "MWF_INSTANCE_NOT_FOUND");
    }

    [Fact]
    public async Task Completing_an_already_completed_invocation_is_a_revision_conflict()
    {
        var host = new RuntimeHost();
        var id = await host.StartAsync(TwoActivities());
        var invocation = host.NextDispatch().InvocationId;
        Ok(await host.Engine.CompleteActivityAsync(Tenant, id, invocation, "{}"));

        // Without the idempotent wrapper, a second completion of the same invocation is refused,
        // not ignored.
        Fails(await host.Engine.CompleteActivityAsync(Tenant, id, invocation, "{}"), "MWF_REVISION_CONFLICT");
    }

    /// <summary>A clock the test moves.</summary>
    private sealed class MovedClock : IClockPort
    {
        /// <summary>
        /// Starts at the Unix epoch; tests move time by setting this property.
        /// </summary>
        public DateTimeOffset UtcNow { get; set; } = DateTimeOffset.UnixEpoch;
    }

    /// <summary>The host's idempotency store: each key can be claimed once.</summary>
    private sealed class ClaimOnceStore : IIdempotencyStore
    {
        /// <summary>
        /// Keys compare ordinally, so keys that differ only in case are separate claims.
        /// </summary>
        private readonly HashSet<string> _claimed = new(StringComparer.Ordinal);

        public Task<Result> TryClaimAsync(string key, CancellationToken cancellationToken = default)
        {
            // The lock keeps the check-and-add atomic when claims arrive together.
            lock (_claimed)
            {
                // Add returns false for a key already present, which becomes a
                // MWF_REVISION_CONFLICT error.
                return Task.FromResult(_claimed.Add(key)
                    ? Result.Success()
                    : Result.Error(new SimpleError($"Key {key} is already claimed.", "MWF_REVISION_CONFLICT")));
            }
        }
    }
}

/// <summary>Keeps every notice it observes.</summary>
internal sealed class Recorder<T> : IObserver<T>
{
    private readonly List<T> _items = new();

    /// <summary>
    /// Returns a copy taken under the lock, so readers can enumerate it while notices keep
    /// arriving.
    /// </summary>
    internal IReadOnlyList<T> Items { get { lock (_items) return _items.ToArray(); } }

    public void OnNext(T value) { lock (_items) _items.Add(value); }
    /// <summary>
    /// Errors and completion are ignored; only values are recorded.
    /// </summary>
    public void OnError(Exception error) { }
    public void OnCompleted() { }
}
