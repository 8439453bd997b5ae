/*
 * Publishes runtime notices to subscribers through one event subject per notice kind, and exposes
 * each subject only as IObservable so outside code can subscribe but not push. Every Raise method
 * checks HasObservers first and returns without doing anything when no one listens. Because of
 * that check, the overloads that take raw fields build a notice record only when there is a
 * subscriber.
 */
using BriveRel.Runtime.Internal;

namespace BriveRel.Runtime;

internal sealed class WorkflowRuntimeObservableHub : IWorkflowRuntimeObservables
{
    /// <summary>
    /// Each subject backs exactly one of the observable properties below and is the only channel
    /// its Raise methods write to.
    /// </summary>
    private readonly BriveRelEventSubject<InstanceStateChanged> _instanceState = new();
    private readonly BriveRelEventSubject<ActivityLifecycle> _activity = new();
    private readonly BriveRelEventSubject<TimerLifecycle> _timer = new();
    private readonly BriveRelEventSubject<HumanTaskLifecycle> _humanTask = new();
    private readonly BriveRelEventSubject<CommandAccepted> _command = new();
    private readonly BriveRelEventSubject<EngineHealth> _health = new();
    private readonly BriveRelEventSubject<EngineNotices> _notices = new();

    public IObservable<InstanceStateChanged> InstanceStateChanged => _instanceState;
    public IObservable<ActivityLifecycle> ActivityLifecycle => _activity;
    public IObservable<TimerLifecycle> TimerLifecycle => _timer;
    public IObservable<HumanTaskLifecycle> HumanTaskLifecycle => _humanTask;
    public IObservable<CommandAccepted> CommandAccepted => _command;
    public IObservable<EngineHealth> EngineHealth => _health;
    public IObservable<EngineNotices> EngineNotices => _notices;

    public void RaiseInstanceStateChanged(InstanceStateChanged notice)
    {
        // Returning early when there are no observers means a notice raised before anyone
        // subscribes is dropped, not buffered for later subscribers.
        if (!_instanceState.HasObservers)
            return;
        _instanceState.OnNext(notice);
    }

    public void RaiseActivityLifecycle(ActivityLifecycle notice)
    {
        if (!_activity.HasObservers)
            return;
        _activity.OnNext(notice);
    }

    public void RaiseTimerLifecycle(TimerLifecycle notice)
    {
        if (!_timer.HasObservers)
            return;
        _timer.OnNext(notice);
    }

    public void RaiseHumanTaskLifecycle(HumanTaskLifecycle notice)
    {
        if (!_humanTask.HasObservers)
            return;
        _humanTask.OnNext(notice);
    }

    public void RaiseCommandAccepted(CommandAccepted notice)
    {
        if (!_command.HasObservers)
            return;
        _command.OnNext(notice);
    }

    /// <summary>
    /// Convenience overload that builds the CommandAccepted record from its parts, only after
    /// confirming that a subscriber exists.
    /// </summary>
    public void RaiseCommandAccepted(WorkflowInstanceId instanceId, string commandKind, long revision)
    {
        if (!_command.HasObservers)
            return;
        _command.OnNext(new CommandAccepted(instanceId, commandKind, revision));
    }

    public void RaiseEngineHealth(EngineHealth notice)
    {
        if (!_health.HasObservers)
            return;
        _health.OnNext(notice);
    }

    public void RaiseEngineHealth(int activeInstanceCount, DateTimeOffset sampledAt)
    {
        if (!_health.HasObservers)
            return;
        // The record's first argument is fixed at 0 here; only the active instance count and the
        // sample time come from the caller.
        _health.OnNext(new EngineHealth(0, activeInstanceCount, sampledAt));
    }

    public void RaiseEngineNotice(EngineNotices notice)
    {
        if (!_notices.HasObservers)
            return;
        _notices.OnNext(notice);
    }

    /// <summary>
    /// Internal counterpart of the public overload that takes a prebuilt notice; it assembles the
    /// InstanceStateChanged record from the instance id, status, current step and revision.
    /// </summary>
    internal void RaiseInstanceStateChanged(
        WorkflowInstanceId instanceId,
        WorkflowInstanceStatus status,
        string? currentStepRef,
        long revision)
    {
        if (!_instanceState.HasObservers)
            return;
        _instanceState.OnNext(new InstanceStateChanged(instanceId, status, currentStepRef, revision));
    }
}
