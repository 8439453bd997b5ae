using BriveRel.Persistence;
using BriveRel.Persistence.DallaBex;
using BriveRel.Persistence.TalreVio;
using BriveRel.Runtime;
using BriveRel.Sdk.CSharp;
using Robotico.Result;

namespace BriveRel.Examples;

/// <summary>Marker types naming the example's activity, as the SDK registers an activity under the simple type name.</summary>
public sealed class Charge;

/// <summary>The ids <see cref="HostExample.SeedAsync"/> made, for running the CLI against its store.</summary>
public sealed record SeededIds(
    string WorkflowId,
    int Version,
    string CompletedInstance,
    string TaskInstance,
    string TaskId,
    string SignalInstance,
    string SignalName,
    string FailedInstance,
    string FailedInvocationId);

/// <summary>
/// Does the host's part for the runtime library: opens a store, saves a definition, starts instances
/// and moves them on through <see cref="WorkflowEngine"/>, and records an admin audit event.
/// </summary>
public static class HostExample
{
    public const string SignalName = "shipped";

    public static async Task<int> Main(string[] args)
    {
        if (args.Length != 2 || args[0] is not ("dallabex" or "talrevio"))
        {
            Console.Error.WriteLine("Usage: HostExample dallabex|talrevio <store path>");
            return 5;
        }

        var ids = await SeedAsync(args[0], args[1]);
        Console.WriteLine($"store {args[1]} ({args[0]}), tenant {TenantId.Default.Value}, definition {ids.WorkflowId} v{ids.Version}");
        Console.WriteLine($"completed instance:          {ids.CompletedInstance}");
        Console.WriteLine($"waiting on human task:       {ids.TaskInstance} task {ids.TaskId}");
        Console.WriteLine($"waiting on signal:           {ids.SignalInstance} signal {ids.SignalName}");
        Console.WriteLine($"failed activity (Charge):    {ids.FailedInstance} invocation {ids.FailedInvocationId}");
        return 0;
    }

    /// <summary>Creates (or opens) a store of the given provider at path and fills it; the store is closed on return.</summary>
    public static async Task<SeededIds> SeedAsync(string provider, string path)
    {
        var tenant = TenantId.Default;
        var (database, events, definitions, instances, tasks, snapshots, audit) = Open(provider, path);
        try
        {
            var dispatch = WorkflowChannelFactory.CreateBounded<ActivityDispatchRequest>();
            var engine = new WorkflowEngine(events, definitions, instances, new SystemClockPort(), dispatch.Writer, tasks, snapshots);
            var definition = Workflow.Define("order", 1)
                .Sequence(s => s.Activity<Charge>().HumanTask("approve", "alice").Signal(SignalName))
                .Build();
            Check(await definitions.SaveAsync(tenant, definition));

            // Each instance is started and then moved on as far as its role asks: "steps" is how many of
            // charge, approve and signal it gets.
            async Task<(WorkflowInstanceId Id, string Invocation, string? TaskId)> Run(int steps)
            {
                var id = Value(await engine.StartWorkflowAsync(tenant, definition.Metadata.WorkflowId, definition.Metadata.Version, "{}"));
                // The host reads the dispatch channel: this is the request to run the Charge activity.
                if (!dispatch.Reader.TryRead(out var request))
                {
                    throw new InvalidOperationException("No activity dispatch request was written.");
                }

                if (steps == 0)
                {
                    return (id, request.InvocationId, null);
                }

                Check(await engine.CompleteActivityAsync(tenant, id, request.InvocationId, """{"charged":true}"""));
                var taskId = Value(await events.LoadHistoryAsync(tenant, id, 0)).OfType<HumanTaskCreatedEvent>().Single().TaskId;
                if (steps > 1)
                {
                    Check(await engine.CompleteHumanTaskAsync(tenant, id, taskId, """{"approved":true}"""));
                }

                if (steps > 2)
                {
                    Check(await engine.SignalAsync(tenant, id, SignalName, "{}"));
                }

                return (id, request.InvocationId, taskId);
            }

            var completed = await Run(3);
            var waitingOnTask = await Run(1);
            var waitingOnSignal = await Run(2);
            var failed = await Run(0);
            Check(await engine.FailActivityAsync(tenant, failed.Id, failed.Invocation, "E_CARD_DECLINED", "card declined"));

            // The host records what an administrator did through the audit store.
            Check(await audit.AppendAsync(new AdminAuditEvent(
                tenant, "definition.save", "host-example", "order:1", """{"version":1}""", DateTimeOffset.UtcNow)));

            return new SeededIds(
                definition.Metadata.WorkflowId.Value,
                definition.Metadata.Version,
                completed.Id.Value,
                waitingOnTask.Id.Value,
                waitingOnTask.TaskId!,
                waitingOnSignal.Id.Value,
                SignalName,
                failed.Id.Value,
                failed.Invocation);
        }
        finally
        {
            database.Dispose();
        }
    }

    private static (IDisposable, IEventStore, IWorkflowDefinitionStore, IInstanceStore, ITaskStore, IWorkflowSnapshotStore, IAdminAuditStore)
        Open(string provider, string path)
    {
        if (provider == "talrevio")
        {
            var (db, events, definitions, instances, tasks, snapshots) = Value(TalreVioPersistenceFactory.TryOpenOrCreate(path));
            return (db, events, definitions, instances, tasks, snapshots, new TalreVioAdminAuditStore(db));
        }

        var (database, eventStore, definitionStore, instanceStore, taskStore, snapshotStore) = DallaBexPersistenceFactory.OpenOrCreate(path);
        return (database, eventStore, definitionStore, instanceStore, taskStore, snapshotStore, new DallaBexAdminAuditStore(database));
    }

    private static void Check(Result result)
    {
        if (result.IsError(out var error))
        {
            throw new InvalidOperationException($"{error!.Code}: {error.Message}");
        }
    }

    private static T Value<T>(Result<T> result)
    {
        if (result.IsError(out var error))
        {
            throw new InvalidOperationException($"{error!.Code}: {error.Message}");
        }

        return result.GetValue();
    }
}
