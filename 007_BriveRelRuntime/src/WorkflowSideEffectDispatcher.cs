/*
 * Routes each appended history event by its type. An activity schedule becomes a dispatch request
 * on the activity channel, and a created human task becomes a pending task record on the
 * projection channel. A started timer only raises a notice. On both channel paths the hub notice
 * follows only a successful write, and the write's result is returned as it is.
 */
using System.Threading.Channels;
using BriveRel.Persistence;
using BriveRel.Runtime.Internal;
using Robotico.Result;

namespace BriveRel.Runtime;

/// <summary>
/// Carries out the side effects of appended history events: activity dispatch requests, task
/// projections for created human tasks, and the matching lifecycle notices.
/// </summary>
internal sealed class WorkflowSideEffectDispatcher
{
    /// <summary>
    /// Receives one request per scheduled activity; ownership and reading of the channel stay with
    /// whoever supplied it.
    /// </summary>
    private readonly ChannelWriter<ActivityDispatchRequest> _activityWriter;
    private readonly WorkflowRuntimeObservableHub _observables;
    /// <summary>
    /// Receives the task record written for each created human task.
    /// </summary>
    private readonly ChannelWriter<ProjectionWrite> _projectionWriter;

    internal WorkflowSideEffectDispatcher(
        ChannelWriter<ActivityDispatchRequest> activityWriter,
        WorkflowRuntimeObservableHub observables,
        ChannelWriter<ProjectionWrite> projectionWriter)
    {
        _activityWriter = activityWriter;
        _observables = observables;
        _projectionWriter = projectionWriter;
    }

    /// <summary>
    /// Events without a side effect succeed at once. A closed or cancelled channel gives
    /// MWF_STORE_SLOW, and the lifecycle notice is then not raised.
    /// </summary>
    internal Task<Result> DispatchAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        HistoryEvent historyEvent,
        CancellationToken cancellationToken) => historyEvent switch
    {
        ActivityScheduledEvent scheduled => DispatchActivityAsync(tenantId, instanceId, scheduled, cancellationToken),
        HumanTaskCreatedEvent created => ProjectHumanTaskAsync(tenantId, instanceId, created, cancellationToken),
        TimerStartedEvent timer => RaiseTimerStarted(tenantId, instanceId, timer),
        _ => CompletedTasks.Success,
    };

    private async Task<Result> DispatchActivityAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        ActivityScheduledEvent scheduled,
        CancellationToken cancellationToken)
    {
        // The request copies the activity name, invocation id and input JSON from the event,
        // tagged with tenant and instance.
        Result written = await BoundedChannelWrite.WriteAsync(
            _activityWriter,
            new ActivityDispatchRequest(tenantId, instanceId, scheduled.ActivityName, scheduled.InvocationId, scheduled.InputJson),
            cancellationToken).ConfigureAwait(false);
        if (written.IsSuccess())
        {
            // Because this runs only after a successful write, observers never see "Scheduled" for
            // a request that was not queued.
            _observables.RaiseActivityLifecycle(new ActivityLifecycle(instanceId, "Scheduled", scheduled.ActivityName, scheduled.InvocationId));
        }

        return written;
    }

    private async Task<Result> ProjectHumanTaskAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        HumanTaskCreatedEvent created,
        CancellationToken cancellationToken)
    {
        // Every new task is projected as Pending; the argument left null is not filled at
        // creation.
        Result written = await BoundedChannelWrite.WriteAsync(
            _projectionWriter,
            new ProjectionWrite(new WorkflowTaskRecord(tenantId, instanceId, created.TaskId, created.TaskName, null, WorkflowTaskStatus.Pending)),
            cancellationToken).ConfigureAwait(false);
        if (written.IsSuccess())
        {
            _observables.RaiseHumanTaskLifecycle(new HumanTaskLifecycle(instanceId, "Created", created.TaskId, created.TaskName));
        }

        return written;
    }

    /// <summary>
    /// Timers need no channel write, so this path cannot fail. Unlike the activity and task
    /// notices, the timer notice also carries the tenant id.
    /// </summary>
    private Task<Result> RaiseTimerStarted(TenantId tenantId, WorkflowInstanceId instanceId, TimerStartedEvent timer)
    {
        _observables.RaiseTimerLifecycle(new TimerLifecycle(tenantId, instanceId, "Started", timer.TimerId, timer.Duration));
        return CompletedTasks.Success;
    }
}
