using System;
using System.IO;
using System.Threading.Tasks;
using System.Threading.Channels;
using BriveRel.Persistence;
using BriveRel.Persistence.TalreVio;
using BriveRel.Persistence.DallaBex;
using BriveRel.Runtime;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Cli;

/// <summary>One open store + runtime; caller must dispose.</summary>
internal sealed class CliStoreBundle : IAsyncDisposable
{
    private readonly IDisposable _database;

    private CliStoreBundle(
        IDisposable database,
        IEventStore eventStore,
        IWorkflowDefinitionStore definitionStore,
        IInstanceStore instanceStore,
        IAdminAuditStore auditStore,
        IWorkflowRuntime runtime
    )
    {
        _database = database;
        EventStore = eventStore;
        DefinitionStore = definitionStore;
        InstanceStore = instanceStore;
        AuditStore = auditStore;
        Runtime = runtime;
    }

    internal IEventStore EventStore { get; }
    internal IWorkflowDefinitionStore DefinitionStore { get; }
    internal IInstanceStore InstanceStore { get; }
    internal IAdminAuditStore AuditStore { get; }
    internal IWorkflowRuntime Runtime { get; }

    internal static Result<CliStoreBundle> Open(string storePath, string provider)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storePath);
        // A null provider throws here, while an unknown value becomes an error result. Matching
        // ignores case and surrounding spaces.
        var mode = provider.Trim().ToLowerInvariant();
        return mode switch
        {
            "talrevio" or "db" => OpenTalreVio(storePath),
            "dallabex" or "docs" => OpenDallaBex(storePath),
            "auto" => OpenAuto(storePath),
            _ => Result.Error<CliStoreBundle>(new SimpleError($"Unknown --provider '{provider}'. Use auto|talrevio|dallabex.", "MWF_CLI_BAD_PROVIDER")),
        };
    }

    private static Result<CliStoreBundle> OpenAuto(string storePath)
    {
        // Auto mode probes the ".lorrovex" form of the path. For example, "data" is checked as
        // "data.lorrovex", while "data.LORROVEX" is left as it is.
        var full = NormalizeLorrovexPath(storePath);
        if (File.Exists(full))
        {
            // The original path goes to TalreVio, not the normalized one. If the file exists but
            // TalreVio cannot open it, the error is dropped and DallaBex is tried instead.
            var talreVio = OpenTalreVio(storePath);
            if (talreVio.IsSuccess())
            {
                return talreVio;
            }
        }

        // A missing file also lands here, and OpenOrCreate may create a new DallaBex store at
        // this path.
        return OpenDallaBex(storePath);
    }

    private static Result<CliStoreBundle> OpenTalreVio(string storePath)
    {
        var tryOpen = TalreVioPersistenceFactory.TryOpen(storePath);
        if (!tryOpen.IsSuccess(out var tuple, out var err))
        {
            return Result.Error<CliStoreBundle>(err);
        }

        var (database, eventStore, definitionStore, instanceStore, taskStore, snapshotStore) = tuple;
        // The channel's reader is not kept anywhere, so dispatch requests written by the engine
        // are not consumed by this bundle.
        var chan = WorkflowChannelFactory.CreateBounded<ActivityDispatchRequest>();
        var engine = new WorkflowEngine(
            eventStore,
            definitionStore,
            instanceStore,
            new SystemClockPort(),
            chan.Writer,
            taskStore,
            snapshotStore
        );
        var auditStore = new TalreVioAdminAuditStore(database);
        return Result.Success(new CliStoreBundle(database, eventStore, definitionStore, instanceStore, auditStore, engine));
    }

    private static Result<CliStoreBundle> OpenDallaBex(string storePath)
    {
        // The DallaBex factory reports open failures as exceptions; they become error results
        // here, like the TalreVio path's, so the caller prints them and exits with code 5.
        (global::DallaBex.ILorrovexDatabase, DallaBexEventStore, DallaBexDefinitionStore, DallaBexInstanceStore, DallaBexTaskStore, DallaBexWorkflowSnapshotStore) opened;
        try
        {
            opened = DallaBexPersistenceFactory.OpenOrCreate(storePath);
        }
        catch (global::DallaBex.LorrovexPersistenceException ex)
        {
            return Result.Error<CliStoreBundle>(new SimpleError(ex.Message, $"MWF_STORE_OPEN_{ex.ErrorCode}"));
        }

        var (db, eventStore, definitionStore, instanceStore, taskStore, snapshotStore) = opened;
        var chan = WorkflowChannelFactory.CreateBounded<ActivityDispatchRequest>();
        var engine = new WorkflowEngine(
            eventStore,
            definitionStore,
            instanceStore,
            new SystemClockPort(),
            chan.Writer,
            taskStore,
            snapshotStore
        );
        var auditStore = new DallaBexAdminAuditStore(db);
        return Result.Success(new CliStoreBundle(db, eventStore, definitionStore, instanceStore, auditStore, engine));
    }

    private static string NormalizeLorrovexPath(string path) =>
        path.EndsWith(".lorrovex", StringComparison.OrdinalIgnoreCase) ? path : path + ".lorrovex";

    public ValueTask DisposeAsync()
    {
        // Only the database handle is disposed here. The stores and the engine are not disposed
        // separately.
        _database.Dispose();
        return ValueTask.CompletedTask;
    }
}
