/*
 * Pushes secondary-index id batches to an observer by running the pull-based enumeration on a
 * thread-pool task. Each Subscribe starts its own enumeration with its own token source and
 * returns that source. Batches reach OnNext in order, followed by OnCompleted after the last one.
 * Cancellation ends the pump with neither OnCompleted nor OnError, and any other failure in the
 * enumeration is reported through OnError.
 */
namespace DallaBex.Query;

/// <summary>
/// Pull-to-push observable over <see cref="LorrovexSecondaryIndexDocumentIdBatchEnumerable"/> using the thread pool for producer work.
/// </summary>
internal sealed class LorrovexSecondaryIndexDocumentIdBatchObservable : IObservable<LorrovexDocumentQueryBatch>
{
    private readonly ILorrovexDocumentSnapshotSource _snapshots;
    private readonly string _collectionName;
    private readonly string _topLevelJsonPropertyName;
    private readonly LorrovexIndexedFieldQuery _query;
    private readonly LorrovexDocumentQueryStreamOptions _options;

    /// <summary>
    /// Forwards an ids-per-batch limit, wrapped as stream options, to the main constructor.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal LorrovexSecondaryIndexDocumentIdBatchObservable(
        ILorrovexDocumentSnapshotSource snapshots,
        string collectionName,
        string topLevelJsonPropertyName,
        LorrovexIndexedFieldQuery query,
        int maxIdsPerBatch)
        : this(
            snapshots,
            collectionName,
            topLevelJsonPropertyName,
            query,
            new LorrovexDocumentQueryStreamOptions(maxIdsPerBatch))
    {
    }

    internal LorrovexSecondaryIndexDocumentIdBatchObservable(
        ILorrovexDocumentSnapshotSource snapshots,
        string collectionName,
        string topLevelJsonPropertyName,
        LorrovexIndexedFieldQuery query,
        LorrovexDocumentQueryStreamOptions options)
    {
        // Checking arguments here makes bad input fail at construction instead of inside a
        // subscription's background task.
        ArgumentNullException.ThrowIfNull(snapshots);
        ArgumentNullException.ThrowIfNull(collectionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(topLevelJsonPropertyName);
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(options);
        _snapshots = snapshots;
        _collectionName = collectionName;
        _topLevelJsonPropertyName = topLevelJsonPropertyName;
        _query = query;
        _options = options;
    }

    public IDisposable Subscribe(IObserver<LorrovexDocumentQueryBatch> observer)
    {
        ArgumentNullException.ThrowIfNull(observer);

        var cts = new CancellationTokenSource();
        CancellationToken token = cts.Token;

        // The task is discarded, and PumpAsync passes enumeration failures to the observer. If the
        // token is already cancelled when Task.Run schedules the delegate, the delegate does not
        // run.
        _ = Task.Run(() => PumpAsync(observer, token), token);

        return cts;
    }

    private async Task PumpAsync(IObserver<LorrovexDocumentQueryBatch> observer, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Yield();

            await using IAsyncEnumerator<LorrovexDocumentQueryBatch> enumerator =
                LorrovexSecondaryIndexDocumentIdBatchEnumerable.EnumerateAsync(
                        _snapshots,
                        _collectionName,
                        _topLevelJsonPropertyName,
                        _query,
                        _options,
                        cancellationToken)
                    .GetAsyncEnumerator();

            while (await enumerator.MoveNextAsync())
            {
                LorrovexDocumentQueryBatch batch = enumerator.Current;
                // Cancellation is checked both before and after OnNext, so a cancel requested
                // while the observer runs stops the pump before the next batch is fetched.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    observer.OnNext(batch);
                }
                catch (Exception ex)
                {
                    // When the observer throws, the exception is written to debug output and the
                    // stream goes on with the next batch instead of ending in OnError.
                    System.Diagnostics.Debug.WriteLine(
                        $"{nameof(LorrovexSecondaryIndexDocumentIdBatchObservable)} observer.OnNext fault: {ex.Message}");
                }

                cancellationToken.ThrowIfCancellationRequested();
            }

            observer.OnCompleted();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            observer.OnError(ex);
        }
    }
}
