using System.Collections.Concurrent;
using System.Text.Json;
using BriveRel.Persistence;
using Robotico.Result;

namespace BriveRel.Runtime;

/// <summary>
/// Saves the interpreter state of an instance once every <c>interval</c> revisions, so a load
/// replays the snapshot plus a short tail instead of the whole history.
/// </summary>
internal sealed class WorkflowSnapshotWriter
{
    private readonly IWorkflowSnapshotStore? _store;
    private readonly int _interval;
    /// <summary>
    /// Last revision saved per instance key; a batch can jump over an exact multiple of the
    /// interval, so the next save is due once the revision enters a later interval.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _lastSaved = new(StringComparer.Ordinal);

    internal WorkflowSnapshotWriter(IWorkflowSnapshotStore? store, int interval)
    {
        _store = store;
        _interval = interval;
    }

    /// <summary>
    /// Without a store this does nothing. The state is written as JSON with default serializer
    /// options, the form the snapshot event applier reads back.
    /// </summary>
    internal async Task<Result> TryWriteSnapshotAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        long revision,
        InterpreterState state,
        CancellationToken cancellationToken)
    {
        if (_store is null)
        {
            return Result.Success();
        }

        string key = WorkflowHistoryMapper.InstanceKey(tenantId, instanceId);
        long lastSaved = _lastSaved.TryGetValue(key, out long saved) ? saved : 0L;
        if (revision / _interval <= lastSaved / _interval)
        {
            return Result.Success();
        }

        Result result = await _store
            .SaveAsync(tenantId, instanceId, revision, JsonSerializer.Serialize(state), cancellationToken)
            .ConfigureAwait(false);
        if (result.IsSuccess())
        {
            _lastSaved[key] = revision;
        }

        return result;
    }
}
