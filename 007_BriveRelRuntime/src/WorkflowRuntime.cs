/*
 * Declares the application-facing workflow API: one command starts a workflow, the rest act on an
 * existing instance identified by tenant and instance id, and each reports its outcome as a
 * Result. Observable streams expose instance, activity, timer, human-task, command and engine
 * events to subscribers.
 */
using Robotico.Result;

namespace BriveRel.Runtime;

/// <summary>Application-facing command and observable workflow operations.</summary>
public interface IWorkflowRuntime
{
    /// <summary>
    /// Unlike every other command here, this takes no instance id and instead returns one for the
    /// started instance.
    /// </summary>
    Task<Result<WorkflowInstanceId>> StartWorkflowAsync(TenantId tenantId,WorkflowId workflowId,int version,string inputJson,CancellationToken cancellationToken=default);
    Task<Result> SignalAsync(TenantId tenantId,WorkflowInstanceId instanceId,string signalName,string payloadJson,CancellationToken cancellationToken=default);
    Task<Result> CompleteActivityAsync(TenantId tenantId,WorkflowInstanceId instanceId,string invocationId,string outputJson,CancellationToken cancellationToken=default);
    Task<Result> FailActivityAsync(TenantId tenantId,WorkflowInstanceId instanceId,string invocationId,string errorCode,string errorMessage,CancellationToken cancellationToken=default);
    Task<Result> CompleteHumanTaskAsync(TenantId tenantId,WorkflowInstanceId instanceId,string taskId,string resultJson,CancellationToken cancellationToken=default);
    Task<Result> ClaimHumanTaskAsync(TenantId tenantId,WorkflowInstanceId instanceId,string taskId,string assignee,long expectedTaskVersion,CancellationToken cancellationToken=default);
    Task<Result> RecordHumanTaskEscalationAsync(TenantId tenantId,WorkflowInstanceId instanceId,string taskId,string reasonCode,CancellationToken cancellationToken=default);
    Task<Result> CancelAsync(TenantId tenantId,WorkflowInstanceId instanceId,string reason,CancellationToken cancellationToken=default);
    Task<Result> FireTimerAsync(TenantId tenantId,WorkflowInstanceId instanceId,string timerId,CancellationToken cancellationToken=default);
    /// <summary>
    /// The only instance command that yields a value on success, a string, rather than a bare
    /// Result.
    /// </summary>
    Task<Result<string>> RetryActivityAsync(TenantId tenantId,WorkflowInstanceId instanceId,string invocationId,CancellationToken cancellationToken=default);
    IWorkflowRuntimeObservables Observables{get;}
}
/// <summary>
/// Each property is a separate IObservable stream, so subscribers choose only the event categories
/// they need.
/// </summary>
public interface IWorkflowRuntimeObservables
{
    IObservable<InstanceStateChanged> InstanceStateChanged{get;}
    IObservable<ActivityLifecycle> ActivityLifecycle{get;}
    IObservable<TimerLifecycle> TimerLifecycle{get;}
    IObservable<HumanTaskLifecycle> HumanTaskLifecycle{get;}
    IObservable<CommandAccepted> CommandAccepted{get;}
    IObservable<EngineHealth> EngineHealth{get;}
    IObservable<EngineNotices> EngineNotices{get;}
}
