/*
 * Fronts the workflow runtime. The constructor wires one set of collaborators (engine context,
 * side-effect dispatcher, tick runner) into a WorkflowCommandDependencies object shared by four
 * command groups. Every public operation then hands its handler to one InstanceCommandPipeline,
 * keyed by tenant and instance. Side effects leave through two channels: activity dispatch
 * requests go to the caller's writer. Projection writes go either to a caller-supplied writer or
 * to a bounded channel the engine creates and exposes through ProjectionReader. Observables
 * carries the notices that OpenTelemetryWorkflowInstrumentation subscribes to.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

using Robotico.Result;
using BriveRel;
using BriveRel.Persistence;
using BriveRel.Runtime.Locking;
using BriveRel.Runtime.Handlers;

namespace BriveRel.Runtime;

    // When the caller supplies the projection writer, the caller owns projection drain;
    // otherwise the engine owns the channel and exposes its single-consumer reader.
    public sealed class WorkflowEngine : IWorkflowRuntime
    {
        /// <summary>
        /// Default passed to WorkflowSnapshotWriter when the caller gives no interval; any
        /// replacement must stay positive, since the constructor rejects zero or negative values.
        /// </summary>
        private const int DefaultSnapshotInterval = 256;

        /// <summary>
        /// Shared by every public command, so all of them go through the execution lock and owner
        /// id given to it in the constructor.
        /// </summary>
        private readonly InstanceCommandPipeline _pipeline;
        /// <summary>
        /// The four command groups below are all built over the same _deps instance, so they share
        /// one context, dispatcher and tick runner.
        /// </summary>
        private readonly WorkflowStartCommands _start;
        private readonly WorkflowActivityCommands _activities;
        private readonly WorkflowHumanTaskCommands _humanTasks;
        private readonly WorkflowLifecycleCommands _lifecycle;
        /// <summary>
        /// Also carries the engine-owned projection channel, or null, which ProjectionReader reads
        /// back.
        /// </summary>
        private readonly WorkflowCommandDependencies _deps;
        /// <summary>
        /// Only the first five arguments are required. A null task store or snapshot store is
        /// passed on as null. A null projection writer makes the engine create its own channel, and
        /// a null execution lock becomes an in-memory one.
        /// </summary>
        public WorkflowEngine(
            IEventStore eventStore,
            IWorkflowDefinitionStore definitionStore,
            IInstanceStore instanceStore,
            IClockPort clock,
            ChannelWriter<ActivityDispatchRequest> activityDispatchWriter,
            ITaskStore? taskStore = null,
            IWorkflowSnapshotStore? snapshotStore = null,
            int snapshotInterval = DefaultSnapshotInterval,
            IInstanceExecutionLock? executionLock = null,
            ChannelWriter<ProjectionWrite>? projectionWriter = null,
            string? lockOwnerId = null)
        {
            // These checks throw before any collaborator is created.
            ArgumentNullException.ThrowIfNull(eventStore);
            ArgumentNullException.ThrowIfNull(definitionStore);
            ArgumentNullException.ThrowIfNull(instanceStore);
            ArgumentNullException.ThrowIfNull(clock);
            ArgumentNullException.ThrowIfNull(activityDispatchWriter);
            // A snapshotInterval of 0 or -5 throws here; 1 and up go to WorkflowSnapshotWriter
            // unchanged.
            if (snapshotInterval <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(snapshotInterval));
            }

            // One hub instance is given to both the context and the dispatcher, and Observables
            // later returns it through the context.
            var observables = new WorkflowRuntimeObservableHub();
            var registry = new WorkflowInstanceRegistry(instanceStore);
            Channel<ProjectionWrite>? ownedProjectionChannel = null;
            // The ?? short-circuits: when the caller passes a writer, the out call never runs,
            // ownedProjectionChannel stays null, and _deps receives no owned channel.
            var projectionWriterChannel = projectionWriter ?? CreateOwnedProjectionChannel(out ownedProjectionChannel);
            var snapshots = new WorkflowSnapshotWriter(snapshotStore, snapshotInterval);
            // Order matters: the tick runner takes both the context and the dispatcher, and _deps
            // in turn takes the tick runner.
            var context = new WorkflowEngineContext(eventStore, definitionStore, clock, observables, snapshots, registry);
            var dispatcher = new WorkflowSideEffectDispatcher(activityDispatchWriter, observables, projectionWriterChannel);
            var tickRunner = new WorkflowTickRunner(context, dispatcher, snapshotStore);
            // The owned channel, null when the caller supplied a writer, travels in _deps so
            // ProjectionReader can be served from there.
            _deps = new WorkflowCommandDependencies(
                context,
                snapshotStore,
                taskStore,
                tickRunner,
                dispatcher,
                new CompensationScopeRunner(),
                ownedProjectionChannel);
            
            _start = new WorkflowStartCommands(_deps);
            _activities = new WorkflowActivityCommands(_deps);
            _humanTasks = new WorkflowHumanTaskCommands(_deps);
            _lifecycle = new WorkflowLifecycleCommands(_deps);
            // A null executionLock falls back to a new in-memory lock; lockOwnerId is passed
            // through even when null.
            _pipeline = new InstanceCommandPipeline(
                executionLock ?? new InMemoryInstanceExecutionLock(),
                lockOwnerId);
        }

        // The projection writer service drains this to write Task records; without a reader the channel fills.
        public ChannelReader<ProjectionWrite> ProjectionReader => _deps.ProjectionReader;

        /// <summary>
        /// Returns the same hub created in the constructor; passing it to
        /// OpenTelemetryWorkflowInstrumentation yields instance counts and tick spans.
        /// </summary>
        public IWorkflowRuntimeObservables Observables => _deps.Context.Observables;

        public Task<Result<WorkflowInstanceId>> StartWorkflowAsync(
            TenantId tenantId,
            WorkflowId workflowId,
            int version,
            string inputJson,
            CancellationToken cancellationToken = default)
        {
            // The id is created here, before the pipeline runs, so the pipeline is keyed on it and
            // the same id reaches the start handler.
            var instanceId = WorkflowInstanceId.New();
            return _pipeline.ExecuteAsync(
                tenantId,
                instanceId,
                ct => _start.HandleAsync(tenantId, instanceId, workflowId, version, inputJson, ct),
                cancellationToken);
        }

        /// <summary>
        /// Like each command below, this only forwards its arguments to the matching handler inside
        /// _pipeline.ExecuteAsync. The handler receives the token ct that the pipeline hands its
        /// delegate, not cancellationToken directly.
        /// </summary>
        public Task<Result> SignalAsync(TenantId tenantId, WorkflowInstanceId instanceId, string signalName, string payloadJson, CancellationToken cancellationToken = default)
            => _pipeline.ExecuteAsync(
                tenantId,
                instanceId,
                ct => _lifecycle.SignalAsync(tenantId, instanceId, signalName, payloadJson, ct),
                cancellationToken);

        public Task<Result> CompleteActivityAsync(TenantId tenantId, WorkflowInstanceId instanceId, string invocationId, string outputJson, CancellationToken cancellationToken = default)
            => _pipeline.ExecuteAsync(
                tenantId,
                instanceId,
                ct => _activities.CompleteAsync(tenantId, instanceId, invocationId, outputJson, ct),
                cancellationToken);

        public Task<Result> FailActivityAsync(TenantId tenantId, WorkflowInstanceId instanceId, string invocationId, string errorCode, string errorMessage, CancellationToken cancellationToken = default)
            => _pipeline.ExecuteAsync(
                tenantId,
                instanceId,
                ct => _activities.FailAsync(tenantId, instanceId, invocationId, errorCode, errorMessage, ct),
                cancellationToken);

        public Task<Result> CompleteHumanTaskAsync(TenantId tenantId, WorkflowInstanceId instanceId, string taskId, string resultJson, CancellationToken cancellationToken = default)
            => _pipeline.ExecuteAsync(
                tenantId,
                instanceId,
                ct => _humanTasks.CompleteAsync(tenantId, instanceId, taskId, resultJson, ct),
                cancellationToken);

        /// <summary>
        /// expectedTaskVersion is forwarded unchanged to ClaimAsync.
        /// </summary>
        public Task<Result> ClaimHumanTaskAsync(TenantId tenantId, WorkflowInstanceId instanceId, string taskId, string assignee, long expectedTaskVersion, CancellationToken cancellationToken = default)
            => _pipeline.ExecuteAsync(
                tenantId,
                instanceId,
                ct => _humanTasks.ClaimAsync(tenantId, instanceId, taskId, assignee, expectedTaskVersion, ct),
                cancellationToken);

        public Task<Result> RecordHumanTaskEscalationAsync(TenantId tenantId, WorkflowInstanceId instanceId, string taskId, string reasonCode, CancellationToken cancellationToken = default)
            => _pipeline.ExecuteAsync(
                tenantId,
                instanceId,
                ct => _humanTasks.RecordEscalationAsync(tenantId, instanceId, taskId, reasonCode, ct),
                cancellationToken);

        public Task<Result> FireTimerAsync(TenantId tenantId, WorkflowInstanceId instanceId, string timerId, CancellationToken cancellationToken = default)
        {
            // A null, empty or whitespace timerId throws ArgumentException synchronously, before
            // the pipeline is entered. Most other commands pass their strings on unchecked here.
            ArgumentException.ThrowIfNullOrWhiteSpace(timerId);
            return _pipeline.ExecuteAsync(
                tenantId,
                instanceId,
                ct => _lifecycle.FireTimerAsync(tenantId, instanceId, timerId, ct),
                cancellationToken);
        }

        public Task<Result<string>> RetryActivityAsync(TenantId tenantId, WorkflowInstanceId instanceId, string invocationId, CancellationToken cancellationToken = default)
        {
            // Same eager check for invocationId; the string in a successful result comes from
            // RetryAsync.
            ArgumentException.ThrowIfNullOrWhiteSpace(invocationId);
            return _pipeline.ExecuteAsync(
                tenantId,
                instanceId,
                ct => _activities.RetryAsync(tenantId, instanceId, invocationId, ct),
                cancellationToken);
        }

        public Task<Result> CancelAsync(TenantId tenantId, WorkflowInstanceId instanceId, string reason, CancellationToken cancellationToken = default)
            => _pipeline.ExecuteAsync(
                tenantId,
                instanceId,
                ct => _lifecycle.CancelAsync(tenantId, instanceId, reason, ct),
                cancellationToken);

        /// <summary>
        /// Returns only the writer; the whole channel leaves through the out parameter so its
        /// reader can be exposed later.
        /// </summary>
        private static ChannelWriter<ProjectionWrite> CreateOwnedProjectionChannel(out Channel<ProjectionWrite> channel)
        {
            // Bounded at 256 with Wait mode, so once it is full, further projection writes wait
            // until a reader removes items.
            channel = WorkflowChannelFactory.CreateBounded<ProjectionWrite>();
            return channel.Writer;
        }
    }
