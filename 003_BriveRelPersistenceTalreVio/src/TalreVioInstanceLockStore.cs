/*
 * Grants and releases per-instance leases kept as JSON rows in a TalreVio lock table, keyed by
 * tenant and instance. Acquire and release each hold the same in-process lock while they read the
 * current lease from a read snapshot and then write in a separate write transaction. Only callers
 * sharing this object are serialized that way. An unexpired lease held by a different owner blocks
 * acquisition, while the same owner or anyone after expiry receives a fresh token. Release deletes
 * the row only when both owner and token match.
 */
using TalreVio;
using ValmeDor;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Persistence.TalreVio;

/// <summary>
/// TalreVio table-backed instance leases (single-process lock).
/// </summary>
public sealed class TalreVioInstanceLockStore : IInstanceLockStore
{
    private readonly LorrovexLiveDatabase _database;
    /// <summary>
    /// Held for the whole of each acquire and release, so the lease read, the following write and
    /// the token counter are not interleaved by other callers on this object.
    /// </summary>
    private readonly Lock _writeLock = new();
    /// <summary>
    /// The counter is shared by every tenant and instance, so tokens are unique per store object
    /// rather than per instance.
    /// </summary>
    private long _nextLeaseToken = 1;

    public TalreVioInstanceLockStore(LorrovexLiveDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        _database = database;
    }

    /// <summary>
    /// Runs synchronously and returns completed tasks. On success the result carries the new lease
    /// token, and a lease held by another live owner yields an MWF_REVISION_CONFLICT error.
    /// </summary>
    public Task<Result<long>> TryAcquireLeaseAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        string ownerId,
        DateTimeOffset expiresAtUtc,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerId);
        cancellationToken.ThrowIfCancellationRequested();
        using var _ = _writeLock.EnterScope();

        var lockKey = LockKey(tenantId, instanceId);
        var now = DateTimeOffset.UtcNow;
        var existingResult = TryReadLease(lockKey, cancellationToken);
        if (existingResult.IsError(out var existingError))
        {
            return Task.FromResult(Result.Error<long>(existingError));
        }

        var existing = existingResult.GetValue();
        // Expiry is strict, so a lease whose ExpiresAtUtc equals now counts as expired. Owner ids
        // compare case-sensitively. Example: owner "w1" holds the lease until 10:05 and it is
        // 10:00, so "w2" is refused while "w1" renews and gets a new token.
        if (existing is not null
            && existing.ExpiresAtUtc > now
            && !string.Equals(existing.OwnerId, ownerId, StringComparison.Ordinal))
        {
            return Task.FromResult(Result.Error<long>(new SimpleError(
                $"Instance {instanceId} is locked by another worker.",
                "MWF_REVISION_CONFLICT")));
        }

        // Tokens come from an in-memory counter starting at 1 and advance even when the write
        // below fails. The counter is first moved past any token already stored for the instance.
        if (existing is not null && _nextLeaseToken <= existing.LeaseToken)
        {
            // Example: stored token 7 with counter 3 sets the counter to 8, the lease gets 8 and
            // the counter moves on to 9.
            _nextLeaseToken = existing.LeaseToken + 1;
        }

        var leaseToken = _nextLeaseToken++;
        var document = new LeaseDocument(ownerId, leaseToken, expiresAtUtc);
        var json = System.Text.Json.JsonSerializer.Serialize(document);
        var cells = System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(
            new LorrovexCellValue[]
            {
                LorrovexCellValue.Utf8String(lockKey),
                LorrovexCellValue.Utf8String(json),
            });

        var txResult = _database.TryBeginWriteTransaction();
        if (txResult.IsError(out var txError))
        {
            return Task.FromResult(Result.Error<long>(txError));
        }

        using var tx = txResult.GetValue();
        // An insert failure of any kind is taken to mean the row exists, so the row is overwritten
        // in place. Only the update's error is reported.
        var insertResult = tx.TryInsertRow(TalreVioSchema.MwfInstanceLockTypeName, cells);
        if (insertResult.IsError(out var _))
        {
            var updateResult = tx.TryUpdateRowInPlace(TalreVioSchema.MwfInstanceLockTypeName, cells);
            if (updateResult.IsError(out var updateError))
            {
                return Task.FromResult(Result.Error<long>(updateError));
            }
        }

        var commitResult = tx.Commit();
        if (commitResult.IsError(out var commitError))
        {
            return Task.FromResult(Result.Error<long>(commitError));
        }

        return Task.FromResult(Result.Success(leaseToken));
    }

    /// <summary>
    /// A missing lease, a different token or a different owner returns success without writing, so
    /// repeated or stale releases cannot remove a newer lease. Expiry is not checked here.
    /// </summary>
    public Task<Result> ReleaseLeaseAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        string ownerId,
        long leaseToken,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var _ = _writeLock.EnterScope();

        var lockKey = LockKey(tenantId, instanceId);
        var existingResult = TryReadLease(lockKey, cancellationToken);
        if (existingResult.IsError(out var existingError))
        {
            return Task.FromResult(Result.Error(existingError));
        }

        var existing = existingResult.GetValue();
        if (existing is null || existing.LeaseToken != leaseToken || !string.Equals(existing.OwnerId, ownerId, StringComparison.Ordinal))
        {
            return Task.FromResult(Result.Success());
        }

        var txResult = _database.TryBeginWriteTransaction();
        if (txResult.IsError(out var txError))
        {
            return Task.FromResult(Result.Error(txError));
        }

        using var tx = txResult.GetValue();
        var deleteResult = tx.TryDeleteRow(TalreVioSchema.MwfInstanceLockTypeName, LorrovexCellValue.Utf8String(lockKey));
        if (deleteResult.IsError(out var deleteError))
        {
            return Task.FromResult(Result.Error(deleteError));
        }

        return Task.FromResult(tx.Commit());
    }

    /// <summary>
    /// Scans every row of the lock table in a snapshot rather than reading by key, and skips rows
    /// with fewer than two cells. It returns the first row whose key matches, decoded from JSON, or
    /// null when none matches. An undecodable lease becomes an error.
    /// </summary>
    private Result<LeaseDocument?> TryReadLease(string lockKey, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var snapshotResult = _database.TryBeginReadSnapshot();
        if (snapshotResult.IsError(out var snapshotError))
        {
            return Result.Error<LeaseDocument?>(snapshotError);
        }

        using var snapshot = snapshotResult.GetValue();
        foreach (var record in snapshot.MaterializeRows(TalreVioSchema.MwfInstanceLockTypeName))
        {
            if (record.Cells.Length < 2)
            {
                continue;
            }

            if (!string.Equals(record.Cells[0].GetUtf8String(), lockKey, StringComparison.Ordinal))
            {
                continue;
            }

            var jsonResult = PersistenceJson.TryDeserialize<LeaseDocument>(
                record.Cells[1].GetUtf8String(),
                "MWF_UNKNOWN_EVENT");
            if (jsonResult.IsError(out var jsonError))
            {
                return Result.Error<LeaseDocument?>(jsonError);
            }

            return Result.Success<LeaseDocument?>(jsonResult.GetValue());
        }

        return Result.Success<LeaseDocument?>(null);
    }

    /// <summary>
    /// Example: tenant "t1" and instance "i9" give "t1:i9".
    /// </summary>
    private static string LockKey(TenantId tenantId, WorkflowInstanceId instanceId) =>
        tenantId.Value + ":" + instanceId.Value;

    private sealed record LeaseDocument(string OwnerId, long LeaseToken, DateTimeOffset ExpiresAtUtc);
}
