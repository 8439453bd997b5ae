/*
 * Starts a workflow instance by loading its definition, writing a Running header, appending a
 * revision-0 started event, counting the instance as active, advancing the interpreter, then
 * draining projections. Each step stops the start at its first error, so later steps never run on
 * a failed earlier one.
 */
using System;
using Microsoft.Extensions.Logging;
using BriveRel.Persistence;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Runtime.Handlers;

internal sealed class WorkflowStartCommands
{
    private WorkflowCommandDependencies dependencies;
    public WorkflowStartCommands(WorkflowCommandDependencies deps){dependencies=deps;}
    internal async Task<Result<WorkflowInstanceId>> HandleAsync(TenantId tenantId, WorkflowInstanceId instanceId, WorkflowId workflowId, int version, string inputJson, CancellationToken cancellationToken)
    {
        // A failed definition load returns before any header or event is written.
        Result<WorkflowDefinition> definition = await dependencies.Context.DefinitionStore.LoadAsync(tenantId, workflowId, version, cancellationToken).ConfigureAwait(false);
        if (definition.IsError(out IError? error))
            return Result.Error<WorkflowInstanceId>(error!);
        WorkflowDefinition loadedDefinition=definition.GetValue();
        var startedEvent=new WorkflowStartedEvent{Revision=0,RecordedAt=dependencies.Context.Clock.UtcNow,InputJson=inputJson,DefinitionVersion=version};
        Result inserted=await dependencies.Context.InstanceStore.UpsertAsync(new Persistence.WorkflowInstanceHeader(tenantId,instanceId,workflowId,version,WorkflowInstanceStatus.Running,null,0),cancellationToken).ConfigureAwait(false);
        if (inserted.IsError(out IError? insertError))
            return Result.Error<WorkflowInstanceId>(insertError!);
        // Appends the started event expecting revision 0 with an empty interpreter state; the
        // returned cursor is what the tick continues from.
        Result<AppliedInstanceCursor> appended=await dependencies.AppendAppliedAsync(tenantId,instanceId,0,[startedEvent],"StartWorkflow",loadedDefinition,InterpreterState.Empty,cancellationToken).ConfigureAwait(false);
        if (appended.IsError(out IError? appendError))
            return Result.Error<WorkflowInstanceId>(appendError!);
        // Counted only after the append succeeds; Interlocked keeps the shared counter consistent
        // under concurrent starts.
        Interlocked.Increment(ref dependencies.Context.ActiveInstances);
        Result tick=await dependencies.TickFromAsync(tenantId,instanceId,loadedDefinition,appended.GetValue(),cancellationToken).ConfigureAwait(false);
        if (tick.IsError(out IError? tickError))
            return Result.Error<WorkflowInstanceId>(tickError!);
        // Reached only after a successful tick; the caller-supplied instanceId is then returned
        // unchanged.
        await dependencies.DrainOwnedProjectionsAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success(instanceId);
    }
}
