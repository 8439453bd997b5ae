/*
 * Assembles a WorkflowEngine over in-memory event, definition, instance, task and snapshot stores
 * plus a bounded dispatch channel. All of these are held as properties so tests can inspect them
 * directly. Calling Build again replaces Engine with a fresh engine over the same stores and
 * channel, which is how a restart is modelled. The static Ok and Fails helpers turn Result values
 * into assertions that report the error code and message.
 */
using System.Threading.Channels;
using BriveRel.Persistence;
using BriveRel.Runtime.Locking;
using Robotico.Result;

namespace BriveRel.Runtime.Tests;

/// <summary>Builds a <see cref="WorkflowEngine"/> the way a host does, on the in-memory stores of 001.</summary>
internal sealed class RuntimeHost
{
    /// <summary>
    /// Every save, start and lookup in this host uses this one tenant.
    /// </summary>
    internal static readonly TenantId Tenant = new("t1");

    internal InMemoryEventStore Events { get; } = new();
    internal InMemoryDefinitionStore Definitions { get; } = new();
    internal InMemoryInstanceStore Instances { get; } = new();
    internal InMemoryTaskStore Tasks { get; } = new();
    internal InMemoryWorkflowSnapshotStore Snapshots { get; } = new();
    /// <summary>
    /// The engine writes each activity it schedules to this channel's writer, and NextDispatch
    /// reads the requests back.
    /// </summary>
    internal Channel<ActivityDispatchRequest> Dispatch { get; } = WorkflowChannelFactory.CreateBounded<ActivityDispatchRequest>();
    internal WorkflowEngine Engine { get; private set; }

    /// <summary>
    /// Delegates to Build, which sets Engine. A snapshot interval of 256 and the system clock are
    /// used unless others are given.
    /// </summary>
    internal RuntimeHost(int snapshotInterval = 256, IInstanceExecutionLock? executionLock = null, string? lockOwnerId = null, IClockPort? clock = null)
        => Engine = Build(snapshotInterval, executionLock, lockOwnerId, clock);

    /// <summary>A second engine over the same stores, as after a host restart.</summary>
    internal WorkflowEngine Build(int snapshotInterval = 256, IInstanceExecutionLock? executionLock = null, string? lockOwnerId = null, IClockPort? clock = null)
        => Engine = new WorkflowEngine(Events, Definitions, Instances, clock ?? new SystemClockPort(), Dispatch.Writer, Tasks, Snapshots,
            snapshotInterval, executionLock, lockOwnerId: lockOwnerId);

    internal async Task<WorkflowInstanceId> StartAsync(WorkflowDefinition definition)
    {
        // The engine starts a workflow by id and version, so the definition has to be saved first;
        // the start input is an empty JSON object.
        Assert.True((await Definitions.SaveAsync(Tenant, definition)).IsSuccess());
        Result<WorkflowInstanceId> started = await Engine.StartWorkflowAsync(Tenant, definition.Metadata.WorkflowId, definition.Metadata.Version, "{}");
        return Ok(started);
    }

    /// <summary>The next dispatch request the engine wrote; fails when there is none.</summary>
    internal ActivityDispatchRequest NextDispatch()
    {
        // TryRead does not wait. It fails at once if the engine has not written a request yet.
        Assert.True(Dispatch.Reader.TryRead(out ActivityDispatchRequest? request), "no activity dispatch request was written");
        return request!;
    }

    internal async Task<WorkflowInstanceHeader> HeaderAsync(WorkflowInstanceId id) => Ok(await Instances.GetAsync(Tenant, id));

    internal async Task<IReadOnlyList<HistoryEvent>> HistoryAsync(WorkflowInstanceId id) => Ok(await Events.LoadHistoryAsync(Tenant, id));

    internal static T Ok<T>(Result<T> result)
    {
        // The null-conditional accesses let the message be built without throwing when the result
        // succeeded and error is null.
        Assert.False(result.IsError(out var error), error?.Code + ": " + error?.Message);
        return result.GetValue();
    }

    internal static void Ok(Result result)
    {
        Assert.False(result.IsError(out var error), error?.Code + ": " + error?.Message);
    }

    internal static void Fails(Result result, string code)
    {
        // Checks only the error code, not the message.
        Assert.True(result.IsError(out var error));
        Assert.Equal(code, error!.Code);
    }
}

/// <summary>Marker types naming the activities of the test workflows.</summary>
internal sealed class Charge;
internal sealed class Ship;
internal sealed class Refund;
internal sealed class Audit;
