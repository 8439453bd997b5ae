/*
 * Describes an asynchronous collection handle that still keeps several synchronous reads. Writes
 * return tasks and take either a JsonElement or a UTF-8 byte buffer. Id listings come either as
 * whole lists or as streamed batches. Each streamed listing has four shapes: an IAsyncEnumerable
 * or an IObservable, each driven by a plain batch cap or by LorrovexDocumentQueryStreamOptions,
 * offered over all ids and over a secondary-index query.
 */
using System.Text.Json;

namespace DallaBex;

/// <summary>Asynchronous handle to one collection; commits go through the database's async volume.</summary>
public interface ILorrovexAsyncCollection
{
    /// <summary>
    /// The only insert whose task carries a string, the id of the new document; the other inserts
    /// take the id from the caller.
    /// </summary>
    Task<string> InsertNewAsync(JsonElement document, CancellationToken cancellationToken = default);

    Task InsertUtf8Async(string documentId, ReadOnlyMemory<byte> utf8JsonObject, CancellationToken cancellationToken = default);

    /// <summary>
    /// Batch form over prepared LorrovexCollectionUtf8Entry values, the same type that
    /// TryGetManyUtf8ById returns.
    /// </summary>
    Task InsertManyAsync(IReadOnlyList<LorrovexCollectionUtf8Entry> entries, CancellationToken cancellationToken = default);

    Task InsertAsync(string documentId, JsonElement document, CancellationToken cancellationToken = default);

    Task ReplaceAsync(string documentId, JsonElement document, CancellationToken cancellationToken = default);

    Task ReplaceUtf8Async(string documentId, ReadOnlyMemory<byte> utf8JsonObject, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a key where the other writes take a document id, the key/value style of access.
    /// </summary>
    Task PutAsync(string key, JsonElement value, CancellationToken cancellationToken = default);

    Task IncrementFieldAsync(string documentId, string fieldName, long delta = 1L, CancellationToken cancellationToken = default);

    /// <summary>
    /// Only this interface has a bool field setter; ILorrovexCollection offers the Int64 and string
    /// setters alone.
    /// </summary>
    Task SetScalarFieldAsync(string documentId, string fieldName, bool value, CancellationToken cancellationToken = default);

    Task SetInt64FieldAsync(string documentId, string fieldName, long value, CancellationToken cancellationToken = default);

    Task SetStringFieldAsync(string documentId, string fieldName, string value, CancellationToken cancellationToken = default);

    Task UnsetFieldAsync(string documentId, string fieldName, CancellationToken cancellationToken = default);

    Task DeleteAsync(string documentId, CancellationToken cancellationToken = default);

    Task<JsonElement?> TryGetByIdAsync(string documentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Synchronous and asynchronous lookups by a list of ids sit side by side, and both return
    /// UTF-8 entries.
    /// </summary>
    IReadOnlyList<LorrovexCollectionUtf8Entry> TryGetManyUtf8ById(IReadOnlyList<string> documentIds);

    Task<IReadOnlyList<LorrovexCollectionUtf8Entry>> TryGetManyUtf8ByIdAsync(
        IReadOnlyList<string> documentIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// These reads return their result directly rather than as tasks.
    /// </summary>
    JsonElement? TryGetById(string documentId);

    bool Exists(string documentId);

    bool TryGetUtf8ById(string documentId, out ReadOnlyMemory<byte> utf8JsonObject);

    IReadOnlyList<string> EnumerateDocumentIds();

    /// <summary>
    /// The range is half-open: minInclusive is in it and maxExclusive is not, so adjacent ranges
    /// that share a bound do not overlap.
    /// </summary>
    IReadOnlyList<string> EnumerateDocumentIdsInKeyRange(string minInclusive, string maxExclusive);

    /// <summary>
    /// Takes the same half-open bounds as EnumerateDocumentIdsInKeyRange but returns only a count.
    /// </summary>
    int CountDocumentIdsInKeyRange(string minInclusive, string maxExclusive);

    IReadOnlyList<string> EnumerateDocumentIdsWithPrefix(string prefix);

    /// <summary>Streams the collection's ids in sorted batches of at most <paramref name="maxIdsPerBatch"/>.</summary>
    IAsyncEnumerable<LorrovexDocumentQueryBatch> EnumerateDocumentIdBatchesAsync(
        int maxIdsPerBatch,
        CancellationToken cancellationToken = default);

    IAsyncEnumerable<LorrovexDocumentQueryBatch> EnumerateDocumentIdBatchesAsync(
        LorrovexDocumentQueryStreamOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Pushes batches instead of having them pulled; it takes no cancellation token, so a
    /// subscriber stops by disposing what Subscribe returns.
    /// </summary>
    IObservable<LorrovexDocumentQueryBatch> ObserveDocumentIdBatches(int maxIdsPerBatch);

    IObservable<LorrovexDocumentQueryBatch> ObserveDocumentIdBatches(LorrovexDocumentQueryStreamOptions options);

    /// <summary>Streams the ids matching a secondary-index query in sorted batches.</summary>
    IAsyncEnumerable<LorrovexDocumentQueryBatch> EnumerateSecondaryIndexDocumentIdBatchesAsync(
        string topLevelJsonPropertyName,
        LorrovexIndexedFieldQuery query,
        int maxIdsPerBatch,
        CancellationToken cancellationToken = default);

    IAsyncEnumerable<LorrovexDocumentQueryBatch> EnumerateSecondaryIndexDocumentIdBatchesAsync(
        string topLevelJsonPropertyName,
        LorrovexIndexedFieldQuery query,
        LorrovexDocumentQueryStreamOptions options,
        CancellationToken cancellationToken = default);

    IObservable<LorrovexDocumentQueryBatch> ObserveSecondaryIndexDocumentIdBatches(
        string topLevelJsonPropertyName,
        LorrovexIndexedFieldQuery query,
        int maxIdsPerBatch);

    IObservable<LorrovexDocumentQueryBatch> ObserveSecondaryIndexDocumentIdBatches(
        string topLevelJsonPropertyName,
        LorrovexIndexedFieldQuery query,
        LorrovexDocumentQueryStreamOptions options);
}
