/*
 * Wraps a write batch together with a read epoch taken when the transaction was built. Reads go
 * through that snapshot, while writes queue in the batch. Commit first checks a deadline fixed at
 * construction and then commits the batch. Commit, rollback and dispose all lead to a release
 * callback that runs at most once. Dispose rolls back an uncommitted transaction and disposes the
 * snapshot on both paths.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DallaBex;

/// <summary>
/// Write batch paired with a read snapshot taken at construction; commit is subject to an optional timeout.
/// </summary>
public sealed class LorrovexTransaction : ILorrovexTransaction
{
    private readonly LorrovexWriteBatch _inner;
    private readonly ILorrovexReadEpoch _snapshot;
    private readonly DateTimeOffset? _deadlineUtc;
    private readonly TimeProvider _clock;
    private readonly Action _release;
    /// <summary>
    /// _rolledBack only stops a repeated Rollback. The release callback has its own _released guard
    /// because commit also releases.
    /// </summary>
    private bool _rolledBack;
    private bool _released;

    internal LorrovexTransaction(
        LorrovexWriteBatch inner,
        ILorrovexReadEpoch snapshot,
        TimeSpan timeout,
        TimeProvider clock,
        Action release)
    {
        _inner = inner;
        _snapshot = snapshot;
        _clock = clock;
        _release = release;
        // An infinite timeout stores no deadline, so ThrowIfTimedOut never fires.
        if (timeout == Timeout.InfiniteTimeSpan)
        {
            _deadlineUtc = null;
        }
        else if (timeout <= TimeSpan.Zero)
        {
            // A zero or negative timeout puts the deadline one tick before the current reading.
            // For example, if the clock reads T, the deadline is T minus one tick, so any later or
            // equal reading exceeds it and commit throws.
            _deadlineUtc = clock.GetUtcNow() - TimeSpan.FromTicks(1);
        }
        else
        {
            _deadlineUtc = clock.GetUtcNow() + timeout;
        }
    }

    public ILorrovexReadEpoch Snapshot => _snapshot;

    /// <summary>
    /// Reads go through the snapshot, so writes queued in this transaction are not visible to
    /// TryGet.
    /// </summary>
    public System.Text.Json.JsonElement? TryGet(string collectionName, string documentId)
        => _snapshot.GetCollection(collectionName).TryGetById(documentId);

    public bool IsCommitted { get; private set; }

    public void Upsert(string collectionName, string documentId, System.Text.Json.JsonElement document)
        => _inner.Upsert(collectionName, documentId, document);

    public void UpsertUtf8(string collectionName, string documentId, ReadOnlyMemory<byte> utf8JsonObject)
        => _inner.UpsertUtf8(collectionName, documentId, utf8JsonObject);

    public void Delete(string collectionName, string documentId)
        => _inner.Delete(collectionName, documentId);

    public void IncrementField(string collectionName, string documentId, string fieldName, long delta = 1)
        => _inner.IncrementField(collectionName, documentId, fieldName, delta);

    public void Commit()
    {
        // The deadline is checked before the batch commits. A timed-out transaction throws and
        // stays uncommitted, which leaves Dispose to roll it back.
        ThrowIfTimedOut();
        _inner.Commit();
        IsCommitted = true;
        ReleaseOnce();
    }

    public Task CommitAsync(CancellationToken cancellationToken = default) =>
        CommitAndMarkAsync(cancellationToken);

    public void Rollback()
    {
        // Rollback after a commit, or a second rollback, does nothing. Disposing the batch makes
        // any further write or commit on it throw ObjectDisposedException.
        if (IsCommitted || _rolledBack)
        {
            return;
        }

        _rolledBack = true;
        _inner.Dispose();
        ReleaseOnce();
    }

    public void Dispose()
    {
        if (!IsCommitted)
        {
            // Rollback leaves the snapshot alone, so the snapshot is disposed here.
            Rollback();
            _snapshot.Dispose();
            return;
        }

        _inner.Dispose();
        _snapshot.Dispose();
        ReleaseOnce();
    }

    /// <summary>
    /// This mirrors Commit. The deadline is checked before awaiting, and IsCommitted and the
    /// release are set only if the awaited commit completes.
    /// </summary>
    private async Task CommitAndMarkAsync(CancellationToken cancellationToken)
    {
        ThrowIfTimedOut();
        await _inner.CommitAsync(cancellationToken).ConfigureAwait(false);
        IsCommitted = true;
        ReleaseOnce();
    }

    private void ThrowIfTimedOut()
    {
        if (_deadlineUtc is { } deadline && _clock.GetUtcNow() > deadline)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidOperation,
                "Transaction timed out before commit.");
        }
    }

    private void ReleaseOnce()
    {
        if (_released)
        {
            return;
        }

        _released = true;
        _release();
    }
}
