/*
 * Holds one event list per tenant and instance pair, plus a separate map from each instance id to
 * the tenant that last appended to it. An append first checks that map through
 * EventStoreTenantIsolation. It then locks the stream to check the expected revision and number
 * the new events. A read falls back to the same ownership rule when the caller has no stream.
 * Revisions start at 1 and match each event's position in its list.
 */
using System.Collections.Concurrent;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Persistence;

/// <summary>Thread-safe in-memory log for tests and samples.</summary>
public sealed class InMemoryEventStore : IEventStore
{
    private static readonly Task<Result> SuccessTask = Task.FromResult(Result.Success());
    private readonly ConcurrentDictionary<(string Tenant, string Instance), List<HistoryEvent>> _streams = new();
    /// <summary>
    /// This map is keyed by instance id alone, so it is the only link between an instance id and
    /// its tenant. The streams cannot serve that purpose because their key includes the tenant.
    /// </summary>
    private readonly ConcurrentDictionary<string, TenantId> _owners =
        new(StringComparer.Ordinal);

    /// <inheritdoc />
    public Task<Result> AppendAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        long expectedRevision,
        IReadOnlyList<HistoryEvent> events,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(events);

        if (_owners.TryGetValue(instanceId.Value, out TenantId existing))
        {
            Result isolation = EventStoreTenantIsolation.RejectCrossTenantWrite(tenantId, existing);
            if (isolation.IsError(out _))
            {
                return Task.FromResult(isolation);
            }
        }

        (string Tenant, string Instance) key = StreamKey(tenantId, instanceId);
        // The stream is created empty on first write, so the revision check below treats a new
        // stream as revision 0.
        List<HistoryEvent> stream = _streams.GetOrAdd(key, static _ => new List<HistoryEvent>());

        // Locking the list itself serialises appends and reads of one stream while other streams
        // proceed in parallel.
        lock (stream)
        {
            long currentRevision = stream.Count;
            // The revision check is optimistic: a stream of 3 events accepts only expectedRevision
            // 3, and nothing is added on a mismatch.
            if (currentRevision != expectedRevision)
            {
                return Task.FromResult(Result.Error(new SimpleError(
                    $"Expected revision {expectedRevision} but stream is at {currentRevision}.",
                    "MWF_REVISION_CONFLICT")));
            }

            long nextRevision = currentRevision;
            DateTimeOffset utcNow = DateTimeOffset.UtcNow;
            foreach (HistoryEvent source in events)
            {
                nextRevision++;
                // An event that already has the correct next revision and a timestamp is stored as
                // is. Any other event is copied with the revision set and, if RecordedAt is
                // missing, one shared now. Appending two events at revision 3 numbers them 4 and
                // 5.
                if (source.Revision == nextRevision && source.RecordedAt != default)
                {
                    stream.Add(source);
                }
                else
                {
                    stream.Add(source with
                    {
                        Revision = nextRevision,
                        RecordedAt = source.RecordedAt == default ? utcNow : source.RecordedAt
                    });
                }
            }
        }

        // Ownership is recorded only after a successful append. An empty events list still creates
        // the stream and claims the instance.
        _owners[instanceId.Value] = tenantId;
        return SuccessTask;
    }

    /// <inheritdoc />
    public Task<Result<IReadOnlyList<HistoryEvent>>> LoadHistoryAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        long fromRevision = 0,
        CancellationToken cancellationToken = default)
    {
        (string Tenant, string Instance) key = StreamKey(tenantId, instanceId);
        if (!_streams.TryGetValue(key, out List<HistoryEvent>? stream))
        {
            // When this tenant has no stream, an instance owned by another tenant is forbidden and
            // an unknown instance reads as empty.
            TenantId? existing = _owners.TryGetValue(instanceId.Value, out TenantId owner)
                ? owner
                : null;
            return Task.FromResult(EventStoreTenantIsolation.EmptyOrForbidden(tenantId, existing));
        }

        lock (stream)
        {
            return Task.FromResult(Result.Success<IReadOnlyList<HistoryEvent>>(CopyFrom(stream, fromRevision)));
        }
    }

    private static IReadOnlyList<HistoryEvent> CopyFrom(List<HistoryEvent> stream, long fromRevision)
    {
        // fromRevision is exclusive: from 2 over revisions 1 to 5 returns 3, 4 and 5, and zero or
        // less returns everything. Both paths copy, so callers never hold the locked list.
        if (fromRevision <= 0)
        {
            return stream.ToArray();
        }

        List<HistoryEvent> tail = new(stream.Count);
        foreach (HistoryEvent item in stream
                     .Where(item => item.Revision > fromRevision))
        {
            tail.Add(item);
        }

        return tail;
    }

    private static (string Tenant, string Instance) StreamKey(TenantId tenantId, WorkflowInstanceId instanceId) =>
        (tenantId.Value, instanceId.Value);
}
