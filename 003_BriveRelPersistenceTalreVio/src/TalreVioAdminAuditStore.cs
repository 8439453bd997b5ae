/*
 * Stores admin audit events as JSON rows under a numeric id and lists them per tenant. The
 * constructor scans the existing rows once to seed the id counter. AppendAsync takes the next id,
 * serializes the event and inserts it in its own write transaction. ListAsync decodes every row in
 * a read snapshot, keeps the requested tenant's events and returns the newest first, cut to a
 * limit. Both methods hold the same lock, and all work runs synchronously, returning already
 * completed tasks.
 */
using System.Collections.Immutable;
using System.Text.Json;
using TalreVio;
using BriveRel;
using ValmeDor;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Persistence.TalreVio;

public sealed class TalreVioAdminAuditStore : IAdminAuditStore
{
    private readonly LorrovexLiveDatabase _database;
    private readonly Lock _writeLock = new();
    /// <summary>
    /// Ids continue after the highest id already in the table, so a fresh instance over an
    /// existing database does not hand out ids that are taken.
    /// </summary>
    private long _nextAuditId = 1;

    public TalreVioAdminAuditStore(LorrovexLiveDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        _database = database;
        // If no snapshot can be opened, the scan is skipped and ids start at 1.
        if (database.TryBeginReadSnapshot().IsSuccess(out var snapshot, out _))
        {
            using (snapshot)
            {
                foreach (var row in snapshot.MaterializeRows(TalreVioSchema.MwfAdminAuditTypeName))
                {
                    // Cell 0 holds the id, so rows with ids 3 and 7 leave the counter at 8.
                    _nextAuditId = Math.Max(_nextAuditId, row.Cells[0].GetInt64() + 1);
                }
            }
        }
    }

    public Task<Result> AppendAsync(AdminAuditEvent auditEvent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(auditEvent);
        cancellationToken.ThrowIfCancellationRequested();
        lock (_writeLock)
        {
            // The id is taken before the transaction starts, so a failed begin, insert or commit
            // leaves that id unused rather than handing it out again.
            var auditId = _nextAuditId++;
            var json = JsonSerializer.Serialize(auditEvent);
            var cells = ImmutableArray.Create(LorrovexCellValue.Int64(auditId), LorrovexCellValue.Utf8String(json));
            var transactionResult = _database.TryBeginWriteTransaction();
            if (transactionResult.IsError(out var txError))
            {
                return Task.FromResult(Result.Error(txError));
            }

            using var transaction = transactionResult.GetValue();
            var insertResult = transaction.TryInsertRow(TalreVioSchema.MwfAdminAuditTypeName, cells);
            if (insertResult.IsError(out var error))
            {
                return Task.FromResult(Result.Error(error));
            }

            return Task.FromResult(transaction.Commit());
        }
    }

    public Task<Result<IReadOnlyList<AdminAuditEvent>>> ListAsync(
        TenantId tenantId,
        int limit = 100,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A zero or negative limit throws instead of returning an error result.
        if (limit <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }

        lock (_writeLock)
        {
            var snapshotResult = _database.TryBeginReadSnapshot();
            if (snapshotResult.IsError(out var snapshotError))
            {
                return Task.FromResult(Result.Error<IReadOnlyList<AdminAuditEvent>>(snapshotError));
            }

            using var snapshot = snapshotResult.GetValue();
            var rows = snapshot.MaterializeRows(TalreVioSchema.MwfAdminAuditTypeName);
            var events = new List<AdminAuditEvent>();
            foreach (var row in rows)
            {
                // Cell 1 holds the JSON, and one row that fails to decode fails the whole listing.
                var decodeResult = PersistenceJson.TryDeserialize<AdminAuditEvent>(row.Cells[1].GetUtf8String(), "MWF_UNKNOWN_EVENT");
                if (decodeResult.IsError(out var decodeError))
                {
                    return Task.FromResult(Result.Error<IReadOnlyList<AdminAuditEvent>>(decodeError));
                }

                var auditEvent = decodeResult.GetValue();
                // The tenant is only known after decoding, so every row in the table is decoded
                // whatever its tenant.
                if (auditEvent.TenantId == tenantId)
                {
                    events.Add(auditEvent);
                }
            }

            // Comparing right to left sorts by RecordedAt descending, newest first.
            events.Sort((left, right) => right.RecordedAt.CompareTo(left.RecordedAt));
            if (events.Count > limit)
            {
                // For example, 150 matching events with a limit of 100 drop the 50 oldest.
                events.RemoveRange(limit, events.Count - limit);
            }

            return Task.FromResult(Result.Success<IReadOnlyList<AdminAuditEvent>>(events));
        }
    }
}
