/*
 * Loads workflow instances and moves them forward in an event-sourced runtime.
 * WorkflowEngineContext.LoadContextAsync finds the instance's definition through its header,
 * unless the caller passes one in. It then builds a node index, assembles a replay window from the
 * event store (starting from the latest snapshot when a snapshot store is given) and replays that
 * window into interpreter state. AppendAppliedAsync takes new events and numbers them with
 * WorkflowHistoryMapper. It applies them to the prior state in memory, appends them at the
 * expected revision, upserts the header, raises notifications and writes a snapshot. The registry
 * wraps the instance store, so binding lookups and header upserts go through the same store.
 */
using BriveRel;
using BriveRel.Persistence;
using Robotico.Result;
using Robotico.Result.Errors;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;

namespace BriveRel.Runtime;

/// <summary>
/// Finds which definition an instance runs by reading the instance's header from the instance
/// store.
/// </summary>
internal sealed class WorkflowInstanceRegistry
{
	private readonly IInstanceStore _instanceStore;

	internal WorkflowInstanceRegistry(IInstanceStore instanceStore)
	{
		ArgumentNullException.ThrowIfNull(instanceStore);
		_instanceStore = instanceStore;
	}

	internal IInstanceStore InstanceStore => _instanceStore;

	/// <summary>
	/// Store errors are passed back unchanged. On success only the tenant, workflow id and
	/// definition version are kept, which is what LoadContextAsync needs to load the definition.
	/// </summary>
	internal async Task<Result<WorkflowInstanceBinding>> ResolveBindingAsync(
		TenantId tenantId,
		WorkflowInstanceId instanceId,
		CancellationToken cancellationToken)
	{
		Result<WorkflowInstanceHeader> headerResult =
			await _instanceStore.GetAsync(tenantId, instanceId, cancellationToken).ConfigureAwait(false);
		if (headerResult.IsError(out IError error)) {
			return Result.Error<WorkflowInstanceBinding>(error);
		}

		WorkflowInstanceHeader header = headerResult.GetValue();
		return Result.Success(new WorkflowInstanceBinding(
			header.TenantId,
			header.WorkflowId,
			header.DefinitionVersion));
	}
}

internal static class WorkflowHistoryMapper
{
	internal static Result<IReadOnlyList<HistoryEvent>> CommandsToEvents(IReadOnlyList<WorkflowCommand> commands, DateTimeOffset now)
		=> WorkflowInterpreter.TryMapCommandsToEvents(commands, now);

	internal static Result<IReadOnlyList<HistoryEvent>> CommandToEvents(WorkflowCommand command, DateTimeOffset now)
		=> WorkflowInterpreter.TryMapCommandToEvents(command, now);

	/// <summary>
	/// Activity, timer, human-task and signal-wait commands count as waits, and any other command
	/// type gives false.
	/// </summary>
	internal static bool IsWaitCommand(WorkflowCommand command) => command switch {
		ScheduleActivityCommand => true,
		StartTimerCommand => true,
		CreateHumanTaskCommand => true,
		WaitForSignalCommand => true,
		_ => false,
	};

	internal static bool IsTerminalStatus(WorkflowInstanceStatus status) => WorkflowInterpreter.IsTerminal(status);

	/// <summary>
	/// Joins the tenant and the instance with a colon, so tenant value "t1" and instance value "i9"
	/// give "t1:i9".
	/// </summary>
	internal static string InstanceKey(TenantId tenantId, WorkflowInstanceId instanceId)
		=> $"{tenantId.Value}:{instanceId.Value}";

	/// <summary>
	/// Numbers events one after another following the expected revision: with expectedRevision 5
	/// and three events, they get revisions 6, 7 and 8. Each element is a `with` copy, so the input
	/// records keep their old revisions. An empty list gives an empty array.
	/// </summary>
	internal static HistoryEvent[] AssignRevisions(long expectedRevision, IReadOnlyList<HistoryEvent> events)
	{
		ArgumentNullException.ThrowIfNull(events);
		HistoryEvent[] results = new HistoryEvent[events.Count];
		for (int i = 0; i < events.Count; i++)
		{
			results[i] = events[i] with { Revision = expectedRevision + i + 1L };
		}

		return results;
	}
}

internal sealed record WorkflowInstanceBinding(
	TenantId TenantId,
	WorkflowId WorkflowId,
	int Version);

/// <summary>
/// Holds the stores, clock, notification hub, snapshot writer and registry that the engine's load
/// and append steps share.
/// </summary>
internal sealed class WorkflowEngineContext
{
	internal WorkflowEngineContext(
		IEventStore eventStore,
		IWorkflowDefinitionStore definitionStore,
		IClockPort clock,
		WorkflowRuntimeObservableHub observables,
		WorkflowSnapshotWriter snapshotWriter,
		WorkflowInstanceRegistry registry)
	{
		EventStore = eventStore;
		DefinitionStore = definitionStore;
		Clock = clock;
		Observables = observables;
		SnapshotWriter = snapshotWriter;
		Registry = registry;
	}

	internal IEventStore EventStore { get; }
	internal IWorkflowDefinitionStore DefinitionStore { get; }
	internal IClockPort Clock { get; }
	internal WorkflowRuntimeObservableHub Observables { get; }
	internal WorkflowSnapshotWriter SnapshotWriter { get; }
	internal WorkflowInstanceRegistry Registry { get; }
	internal IInstanceStore InstanceStore => Registry.InstanceStore;
	/// <summary>
	/// A plain field that is only read here, as the count sent in engine-health notifications.
	/// </summary>
	internal int ActiveInstances;

	/// <summary>
	/// The order matters. Events are applied in memory before the append, so a batch the
	/// interpreter rejects is never stored. Notifications follow the successful append. If the
	/// header upsert or the snapshot write returns an error, that error is returned after the
	/// events are already in the event store.
	/// </summary>
	internal async Task<Result<AppliedInstanceCursor>> AppendAppliedAsync(
		TenantId tenantId,
		WorkflowInstanceId instanceId,
		long expectedRevision,
		IReadOnlyList<HistoryEvent> events,
		string commandKind,
		WorkflowDefinition definition,
		InterpreterState prior,
		IReadOnlyDictionary<string, BriveRel.ControlFlowNode> nodeIndex,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(events);
		ArgumentNullException.ThrowIfNull(definition);
		ArgumentNullException.ThrowIfNull(prior);
		ArgumentNullException.ThrowIfNull(nodeIndex);

		// Revisions are stamped before applying, so the interpreter sees the same revision numbers
		// that get stored.
		HistoryEvent[] persistedEvents = WorkflowHistoryMapper.AssignRevisions(expectedRevision, events);
		Result<InterpreterState> appliedResult = WorkflowInterpreter.TryApplyEvents(
			prior,
			definition,
			persistedEvents,
			nodeIndex);
		if (appliedResult.IsError(out IError appliedError)) {
			return Result.Error<AppliedInstanceCursor>(appliedError);
		}

		Result appendResult = await EventStore.AppendAsync(
			tenantId,
			instanceId,
			expectedRevision,
			persistedEvents,
			cancellationToken).ConfigureAwait(false);
		if (appendResult.IsError(out IError appendError)) {
			return Result.Error<AppliedInstanceCursor>(appendError);
		}

		// Equals the last assigned revision; for example, 5 plus 3 events gives 8.
		long newRevision = expectedRevision + events.Count;
		Observables.RaiseCommandAccepted(instanceId, commandKind, newRevision);
		Observables.RaiseEngineHealth(ActiveInstances, Clock.UtcNow);

		InterpreterState after = appliedResult.GetValue();
		// The header follows the stream: new status, revision and the node of the top frame.
		string? currentStepRef = after.Frames.Count > 0 ? after.Frames[^1].NodeRef : null;
		// When the interpreter has no frames left, the header stores a null current step.
		Result headerResult = await InstanceStore.UpsertAsync(new WorkflowInstanceHeader(tenantId, instanceId, definition.Metadata.WorkflowId, definition.Metadata.Version, after.Status, currentStepRef, newRevision), cancellationToken).ConfigureAwait(false);
		if (headerResult.IsError(out IError headerError)) {
			return Result.Error<AppliedInstanceCursor>(headerError);
		}

		// The state-change notification is raised only after the header has been written.
		Observables.RaiseInstanceStateChanged(instanceId, after.Status, currentStepRef, newRevision);

		Result snapshotResult = await SnapshotWriter.TryWriteSnapshotAsync(
			tenantId,
			instanceId,
			newRevision,
			after,
			cancellationToken).ConfigureAwait(false);
		if (snapshotResult.IsError(out IError snapshotError)) {
			return Result.Error<AppliedInstanceCursor>(snapshotError);
		}

		// The returned revision can be passed back as expectedRevision for the next append on this
		// instance.
		return Result.Success(new AppliedInstanceCursor(after, newRevision));
	}

	/// <summary>
	/// Shorthand that resolves the definition from the instance header and builds the default node
	/// index.
	/// </summary>
	internal Task<Result<LoadedInstanceContext>> LoadContextAsync(
		TenantId tenantId,
		WorkflowInstanceId instanceId,
		IWorkflowSnapshotStore? snapshotStore,
		CancellationToken cancellationToken)
		=> LoadContextAsync(tenantId, instanceId, snapshotStore, null, cancellationToken, null);

	internal async Task<Result<LoadedInstanceContext>> LoadContextAsync(
		TenantId tenantId,
		WorkflowInstanceId instanceId,
		IWorkflowSnapshotStore? snapshotStore,
		Func<WorkflowDefinition, IReadOnlyDictionary<string, BriveRel.ControlFlowNode>>? nodeIndexFactory,
		CancellationToken cancellationToken,
		WorkflowDefinition? knownDefinition = null)
	{
		WorkflowDefinition definition;
		// A known definition skips both the header lookup and the definition-store load.
		if (knownDefinition is not null) {
			definition = knownDefinition;
		} else {
			Result<WorkflowInstanceBinding> bindingResult =
				await Registry.ResolveBindingAsync(tenantId, instanceId, cancellationToken).ConfigureAwait(false);
			if (bindingResult.IsError(out IError bindingError)) {
				return Result.Error<LoadedInstanceContext>(bindingError);
			}

			WorkflowInstanceBinding binding = bindingResult.GetValue();
			Result<WorkflowDefinition> definitionResult = await DefinitionStore
				.LoadAsync(binding.TenantId, binding.WorkflowId, binding.Version, cancellationToken)
				.ConfigureAwait(false);
			if (definitionResult.IsError(out IError definitionError)) {
				return Result.Error<LoadedInstanceContext>(definitionError);
			}

			definition = definitionResult.GetValue();
		}

		// A factory lets callers supply their own index for the definition; without one, the index
		// is built from the definition root.
		IReadOnlyDictionary<string, BriveRel.ControlFlowNode> nodeIndex = nodeIndexFactory is not null
			? nodeIndexFactory(definition)
			: WorkflowInterpreter.BuildNodeIndex(definition.Root);
		Result<(HistoryEvent[] ReplayHistory, int StoreLoadedEventCount, long PersistedRevision)> replayWindowResult =
			await LoadReplayWindowAsync(tenantId, instanceId, snapshotStore, cancellationToken).ConfigureAwait(false);
		if (replayWindowResult.IsError(out IError replayWindowError)) {
			return Result.Error<LoadedInstanceContext>(replayWindowError);
		}

		(HistoryEvent[] replayHistory, int storeLoadedEventCount, long persistedRevision) = replayWindowResult.GetValue();
		// With a usable snapshot, the revision is at least the snapshot revision, which is above
		// zero. So zero comes only from an empty full history, and it is reported as a missing
		// instance.
		if (persistedRevision == 0L) {
			return Result.Error<LoadedInstanceContext>(new SimpleError(
				$"Instance {instanceId} has no history.",
				"MWF_INSTANCE_NOT_FOUND"));
		}

		// The replay history may begin with a synthetic snapshot event instead of the first stored
		// event.
		Result<InterpreterState> replayResult = WorkflowInterpreter.TryReplay(definition, replayHistory, nodeIndex);
		if (replayResult.IsError(out IError replayError)) {
			return Result.Error<LoadedInstanceContext>(replayError);
		}

		return Result.Success(new LoadedInstanceContext(
			definition,
			persistedRevision,
			replayResult.GetValue(),
			replayHistory,
			storeLoadedEventCount));
	}

	internal Task<Result<WorkflowInstanceBinding>> ResolveBindingAsync(
		TenantId tenantId,
		WorkflowInstanceId instanceId,
		CancellationToken cancellationToken)
		=> Registry.ResolveBindingAsync(tenantId, instanceId, cancellationToken);

	/// <summary>
	/// When the loaded context reports a full history, its replay history is reused. Otherwise the
	/// whole stream is read again from revision 0, because the replay window may start with a
	/// snapshot event.
	/// </summary>
	internal Task<Result<IReadOnlyList<HistoryEvent>>> ResolveFullEventHistoryAsync(
		TenantId tenantId,
		WorkflowInstanceId instanceId,
		LoadedInstanceContext loaded,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(loaded);
		if (loaded.HasFullEventHistory) {
			return Task.FromResult(Result.Success<IReadOnlyList<HistoryEvent>>(loaded.ReplayHistory));
		}

		return EventStore.LoadHistoryAsync(tenantId, instanceId, 0L, cancellationToken);
	}

	/// <summary>
	/// Returns the events to replay, how many of them came from the event store, and the revision
	/// the stream has reached.
	/// </summary>
	private async Task<Result<(HistoryEvent[] ReplayHistory, int StoreLoadedEventCount, long PersistedRevision)>> LoadReplayWindowAsync(
		TenantId tenantId,
		WorkflowInstanceId instanceId,
		IWorkflowSnapshotStore? snapshotStore,
		CancellationToken cancellationToken)
	{
		// Without a snapshot store, the full history is read. The revision is taken as the event
		// count, so 12 stored events give revision 12.
		if (snapshotStore is null) {
			Result<IReadOnlyList<HistoryEvent>> historyResult =
				await EventStore.LoadHistoryAsync(tenantId, instanceId, 0L, cancellationToken).ConfigureAwait(false);
			if (historyResult.IsError(out IError historyError)) {
				return Result.Error<(HistoryEvent[] ReplayHistory, int StoreLoadedEventCount, long PersistedRevision)>(historyError);
			}

			IReadOnlyList<HistoryEvent> history = historyResult.GetValue();
			// An array from the store is reused as is; any other list is copied into a new array.
			HistoryEvent[] replayHistory = history as HistoryEvent[] ?? history.ToArray();
			return Result.Success((
				ReplayHistory: replayHistory,
				StoreLoadedEventCount: replayHistory.Length,
				PersistedRevision: (long)replayHistory.Length));
		}

		Result<WorkflowSnapshotRecord?> snapshotResult =
			await snapshotStore.TryLoadLatestAsync(tenantId, instanceId, cancellationToken).ConfigureAwait(false);
		if (snapshotResult.IsError(out IError snapshotError)) {
			return Result.Error<(HistoryEvent[] ReplayHistory, int StoreLoadedEventCount, long PersistedRevision)>(snapshotError);
		}

		WorkflowSnapshotRecord? snapshot = snapshotResult.GetValue();
		// A missing snapshot, or one whose revision is not positive, falls back to the same
		// full-history read.
		if (snapshot is null || snapshot.Revision <= 0) {
			Result<IReadOnlyList<HistoryEvent>> historyResult =
				await EventStore.LoadHistoryAsync(tenantId, instanceId, 0L, cancellationToken).ConfigureAwait(false);
			if (historyResult.IsError(out IError historyError)) {
				return Result.Error<(HistoryEvent[] ReplayHistory, int StoreLoadedEventCount, long PersistedRevision)>(historyError);
			}

			IReadOnlyList<HistoryEvent> history = historyResult.GetValue();
			HistoryEvent[] replayHistory = history as HistoryEvent[] ?? history.ToArray();
			return Result.Success((
				ReplayHistory: replayHistory,
				StoreLoadedEventCount: replayHistory.Length,
				PersistedRevision: (long)replayHistory.Length));
		}

		// The tail is read starting at the snapshot's revision, so only events after the snapshot
		// point need to be loaded.
		Result<IReadOnlyList<HistoryEvent>> tailResult = await EventStore.LoadHistoryAsync(
			tenantId,
			instanceId,
			snapshot.Revision,
			cancellationToken).ConfigureAwait(false);
		if (tailResult.IsError(out IError tailError)) {
			return Result.Error<(HistoryEvent[] ReplayHistory, int StoreLoadedEventCount, long PersistedRevision)>(tailError);
		}

		IReadOnlyList<HistoryEvent> tail = tailResult.GetValue();
		// One extra slot holds the synthetic snapshot event at index 0, ahead of the tail events.
		HistoryEvent[] window = new HistoryEvent[tail.Count + 1];
		// RecordedAt is the current clock time, not the time the snapshot was taken.
		window[0] = new WorkflowSnapshotEvent {
			Revision = snapshot.Revision,
			RecordedAt = Clock.UtcNow,
			StateJson = snapshot.StateJson,
		};
		for (int i = 0; i < tail.Count; i++) {
			window[i + 1] = tail[i];
		}

		// A snapshot at 40 plus 3 tail events gives revision 43. StoreLoadedEventCount is 3,
		// because it counts only the stored tail events and not the synthetic one.
		long persistedRevision = snapshot.Revision + tail.Count;
		return Result.Success((
			ReplayHistory: window,
			StoreLoadedEventCount: tail.Count,
			PersistedRevision: persistedRevision));
	}
}
