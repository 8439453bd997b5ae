/*
 * Streams a collection's sorted primary keys in batches. The enumerable copies a snapshot of rows
 * under the collection read lock and passes them to the batch emitter. The observable runs that
 * enumeration on a thread-pool task and pushes each batch to one observer. This continues until
 * completion, an error, or disposal of the subscription.
 */
using DallaBex.Query;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace DallaBex.Query;

/// <summary>
/// Enumerates the sorted primary keys ( <see cref="LorrovexDocumentId" /> strings ) of a collection in batches. The key
/// snapshot is copied once under the collection read lock, so the lock is not held while consumers process the batches.
/// </summary>
internal static class LorrovexCollectionDocumentIdBatchEnumerable
{
    internal const int MaxEngineDocumentIdsPerBatch = 65536;

    [ExcludeFromCodeCoverage]
    internal static IAsyncEnumerable<LorrovexDocumentQueryBatch> EnumerateAsync(
        ILorrovexDocumentSnapshotSource snapshots,
        string collectionName,
        int maxIdsPerBatch,
        CancellationToken cancellationToken = default)
        => EnumerateAsync(
            snapshots,
            collectionName,
            new LorrovexDocumentQueryStreamOptions(maxIdsPerBatch),
            cancellationToken);

    internal static async IAsyncEnumerable<LorrovexDocumentQueryBatch> EnumerateAsync(
        ILorrovexDocumentSnapshotSource snapshots,
        string collectionName,
        LorrovexDocumentQueryStreamOptions options,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshots);
        ArgumentNullException.ThrowIfNull(collectionName);
        ArgumentNullException.ThrowIfNull(options);

        // This is an async iterator, so this check and the snapshot copy run on the first
        // MoveNextAsync call, not when EnumerateAsync is called.
        cancellationToken.ThrowIfCancellationRequested();

        // Full rows with byte counts and optional JSON are copied only when a byte budget is set
        // or bodies are requested. For example, with no byte limit and IncludeJsonBodies false,
        // only the ids are copied and then padded to rows, so the emitter always receives one row
        // shape.
        IReadOnlyList<(string PrimaryKey, int Utf8ByteCount, byte[]? JsonUtf8)> rows = options.MaxApproximateUtf8BytesPerBatch is not null || options.IncludeJsonBodies
            ? snapshots.CopySortedPrimaryKeySnapshotRowsUnderReadLock(collectionName, options.IncludeJsonBodies)
            : ToZeroLengthRows(snapshots.CopySortedDocumentIdsUnderReadLock(collectionName));

        await foreach (var batch in LorrovexDocumentQueryBatchEmitter.EmitBatchesAsync(rows, options, cancellationToken).ConfigureAwait(false))
            yield return batch;
    }

    /// <summary>
    /// Each id becomes a row with a zero byte count and a null body. The list is preallocated to
    /// the id count, and an empty id list yields an empty row list.
    /// </summary>
    private static List<(string PrimaryKey, int Utf8ByteCount, byte[]? JsonUtf8)> ToZeroLengthRows(
        List<string> sortedIds)
    {
        var tuples = new List<(string PrimaryKey, int Utf8ByteCount, byte[]? JsonUtf8)>(sortedIds.Count);
        foreach (var id in sortedIds)
            tuples.Add((id, 0, null));
        return tuples;
    }
}

/// <summary>Observable facade over <see cref="LorrovexCollectionDocumentIdBatchEnumerable"/> for Reactive consumers.</summary>
internal sealed class LorrovexCollectionDocumentIdBatchObservable : IObservable<LorrovexDocumentQueryBatch>
{
    private readonly ILorrovexDocumentSnapshotSource _snapshots;
    private readonly string _collectionName;
    private readonly LorrovexDocumentQueryStreamOptions _options;

    [ExcludeFromCodeCoverage]
    internal LorrovexCollectionDocumentIdBatchObservable(
        ILorrovexDocumentSnapshotSource snapshots,
        string collectionName,
        int maxIdsPerBatch)
        : this(
            snapshots,
            collectionName,
            new LorrovexDocumentQueryStreamOptions(maxIdsPerBatch))
    {
    }

    internal LorrovexCollectionDocumentIdBatchObservable(
        ILorrovexDocumentSnapshotSource snapshots,
        string collectionName,
        LorrovexDocumentQueryStreamOptions options)
    {
        ArgumentNullException.ThrowIfNull(snapshots);
        ArgumentNullException.ThrowIfNull(collectionName);
        ArgumentNullException.ThrowIfNull(options);
        _snapshots = snapshots;
        _collectionName = collectionName;
        _options = options;
    }

    public IDisposable Subscribe(IObserver<LorrovexDocumentQueryBatch> observer)
    {
        ArgumentNullException.ThrowIfNull(observer);
        var cts = new CancellationTokenSource();
        var token = cts.Token;

        // The token is also given to Task.Run. If the subscription is disposed before the task
        // starts, PumpAsync never runs and the observer receives neither OnCompleted nor OnError.
        _ = Task.Run(() => PumpAsync(observer, token), token);
        return new CancelOnDispose(cts);
    }

    private async Task PumpAsync(IObserver<LorrovexDocumentQueryBatch> observer, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Yield();
            await using (var enumerator = LorrovexCollectionDocumentIdBatchEnumerable
                .EnumerateAsync(_snapshots, _collectionName, _options, cancellationToken)
                .GetAsyncEnumerator())
            {
                while (await enumerator.MoveNextAsync())
                {
                    var batch = enumerator.Current;
                    // The token is checked before and after OnNext. A batch fetched after disposal
                    // is not delivered, and a dispose issued during OnNext stops the loop before
                    // the next batch is fetched.
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        observer.OnNext(batch);
                    }
                    catch (Exception)
                    {
                        // One throwing observer must not stop batch consumers.
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            // OnCompleted is reached only when enumeration ends without cancellation. A cancelled
            // run ends with no terminal notification.
            observer.OnCompleted();
        }
        catch (OperationCanceledException)
        {
            // Disposal/unsubscribe.
        }
        catch (Exception ex)
        {
            // Failures from the snapshot copy or the emitter arrive here. Exceptions thrown by
            // OnNext never do, because they are swallowed in the loop above.
            observer.OnError(ex);
        }
    }

    private sealed class CancelOnDispose(CancellationTokenSource cts) : IDisposable
    {
        /// <summary>
        /// Cancelling signals the single token shared by Task.Run, the enumeration and the pump
        /// loop.
        /// </summary>
        public void Dispose() => cts.Cancel();
    }
}
