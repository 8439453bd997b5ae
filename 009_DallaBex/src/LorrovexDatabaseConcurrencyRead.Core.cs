using System.Buffers;
using System.Collections.Concurrent;
using Robotico.Result;

namespace DallaBex;

public sealed partial class LorrovexDatabase
{
    public ILorrovexReadEpoch BeginReadEpoch()
    {
        ThrowIfDisposed();
        return BeginSnapshotIsolation();
    }

    public ILorrovexReadEpoch BeginSnapshotIsolation()
    {
        ThrowIfDisposed();
        return _engine.Live.BeginSnapshotIsolation();
    }

    // Single-writer transactions: a second [BeginTransaction] on the same instance throws immediately.
    /// <summary>Starts a write transaction: a new <see cref="ILorrovexReadEpoch"/> paired with a fresh write batch. One writer at a time per instance: a second <see cref="BeginTransaction()"/> call while another is active throws <see cref="LorrovexPersistenceException"/> rather than blocking.</summary>
    public ILorrovexTransaction BeginTransaction()
        => BeginTransaction(System.Threading.Timeout.InfiniteTimeSpan);

    public ILorrovexTransaction BeginTransaction(TimeSpan timeout)
    {
        ThrowIfDisposed();
        // A non-blocking claim. Contention throws at once, and the timeout argument is not used as
        // a wait.
        if (System.Threading.Interlocked.CompareExchange(ref _activeTransaction, 1, 0) != 0)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidOperation,
                "Nested transactions are not supported (single-writer). Dispose the active transaction first.");
        }

        // The slot is released if building the transaction throws. Otherwise every later
        // BeginTransaction would fail.
        try { return new LorrovexTransaction(new LorrovexWriteBatch(this), BeginReadEpoch(), timeout, _timeProvider, ReleaseActiveTransaction); }
        catch { ReleaseActiveTransaction(); throw; }
    }

    private void ReleaseActiveTransaction() => System.Threading.Interlocked.Exchange(ref _activeTransaction, 0);

    /// <summary>Runs <paramref name="work"/> inside a <see cref="ILorrovexTransaction"/> and commits automatically if the caller did not commit explicitly. Exceptions propagate without committing.</summary>
    public void RunInTransaction(System.Action<ILorrovexTransaction> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        using ILorrovexTransaction transaction = BeginTransaction();
        work(transaction);
        if (!transaction.IsCommitted)
        {
            transaction.Commit();
        }
    }

    /// <summary>Async counterpart to <see cref="RunInTransaction"/>.</summary>
    public async Task RunInTransactionAsync(Func<ILorrovexTransaction, CancellationToken, Task> work, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        ILorrovexTransaction transaction = BeginTransaction();
        try
        {
            await work(transaction, cancellationToken).ConfigureAwait(false);
            if (!transaction.IsCommitted)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            transaction?.Dispose();
        }
    }
}
