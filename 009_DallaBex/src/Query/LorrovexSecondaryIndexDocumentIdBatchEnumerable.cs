/*
 * Runs a secondary-index match for one collection and top-level JSON property, and streams the
 * matching document ids in batches. The sorted match rows are fetched once, before any batch is
 * produced. Lengths and bodies are requested only when a byte cap or bodies need them; otherwise
 * plain ids are padded into rows with zero length and no body. The rows then go to the batch
 * emitter, and its batches are yielded unchanged.
 */
using System.Diagnostics.CodeAnalysis;

namespace DallaBex.Query;

internal static class LorrovexSecondaryIndexDocumentIdBatchEnumerable
{
    /// <summary>
    /// Wraps just an ids-per-batch limit into stream options and forwards to the options overload.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static IAsyncEnumerable<LorrovexDocumentQueryBatch> EnumerateAsync(
        ILorrovexDocumentSnapshotSource snapshots,
        string collectionName,
        string topLevelJsonPropertyName,
        LorrovexIndexedFieldQuery query,
        int maxIdsPerBatch,
        CancellationToken cancellationToken = default) =>
        EnumerateAsync(
            snapshots,
            collectionName,
            topLevelJsonPropertyName,
            query,
            new LorrovexDocumentQueryStreamOptions(maxIdsPerBatch),
            cancellationToken);

    internal static async IAsyncEnumerable<LorrovexDocumentQueryBatch> EnumerateAsync(
        ILorrovexDocumentSnapshotSource snapshots,
        string collectionName,
        string topLevelJsonPropertyName,
        LorrovexIndexedFieldQuery query,
        LorrovexDocumentQueryStreamOptions options,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshots);
        ArgumentNullException.ThrowIfNull(collectionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(topLevelJsonPropertyName);
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(options);

        // Because this method is an async iterator, the validation and this check run on the first
        // MoveNextAsync, not when EnumerateAsync is called.
        cancellationToken.ThrowIfCancellationRequested();

        IReadOnlyList<(string Id, int JsonUtf8Length, byte[]? JsonUtf8)> ordered =
            options.MaxApproximateUtf8BytesPerBatch is not null || options.IncludeJsonBodies
                ? snapshots.CopySortedSecondaryIndexMatchSnapshotRowsUnderReadLock(
                    collectionName,
                    topLevelJsonPropertyName,
                    query,
                    options.IncludeJsonBodies)
                : ToZeroLengthRows(
                    snapshots.CopySortedSecondaryIndexMatchIdsUnderReadLock(
                        collectionName,
                        topLevelJsonPropertyName,
                        query));

        await foreach (LorrovexDocumentQueryBatch batch in
                       LorrovexDocumentQueryBatchEmitter.EmitBatchesAsync(
                           ordered,
                           options,
                           cancellationToken).ConfigureAwait(false))
        {
            yield return batch;
        }
    }

    /// <summary>
    /// The zero lengths and null bodies are never read, because this path is taken only when
    /// neither a byte cap nor bodies are requested.
    /// </summary>
    private static List<(string Id, int JsonUtf8Length, byte[]? JsonUtf8)> ToZeroLengthRows(List<string> sortedIds)
    {
        var rows = new List<(string Id, int JsonUtf8Length, byte[]? JsonUtf8)>(sortedIds.Count);
        foreach (string id in sortedIds)
        {
            rows.Add((id, 0, null));
        }

        return rows;
    }
}
