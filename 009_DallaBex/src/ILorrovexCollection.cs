/*
 * Describes the synchronous collection handle. Its writes take either a JsonElement or a UTF-8
 * byte buffer and return nothing, except InsertNew, which returns a string id. Its reads, listings
 * and field updates resemble the asynchronous handle, but it has no bool setter and no streaming.
 */
using System.Text.Json;

namespace DallaBex;

/// <summary>Non-generic handle to one collection of a <see cref="ILorrovexDatabase"/>.</summary>
public interface ILorrovexCollection
{
    string InsertNew(JsonElement document);

    void Insert(string documentId, JsonElement document);

    void InsertUtf8(string documentId, ReadOnlyMemory<byte> utf8JsonObject);

    /// <summary>Inserts or replaces every entry in one commit; for a repeated id the last entry wins.</summary>
    void InsertMany(IReadOnlyList<LorrovexCollectionUtf8Entry> entries);

    void Replace(string documentId, JsonElement document);

    void ReplaceUtf8(string documentId, ReadOnlyMemory<byte> utf8JsonObject);

    void Delete(string documentId);

    JsonElement? TryGetById(string documentId);

    bool Exists(string documentId);

    bool TryGetUtf8ById(string documentId, out ReadOnlyMemory<byte> utf8JsonObject);

    IReadOnlyList<LorrovexCollectionUtf8Entry> TryGetManyUtf8ById(IReadOnlyList<string> documentIds);

    IReadOnlyList<string> EnumerateDocumentIds();

    IReadOnlyList<string> EnumerateDocumentIdsInKeyRange(string minInclusive, string maxExclusive);

    IReadOnlyList<string> EnumerateDocumentIdsWithPrefix(string prefix);

    /// <summary>
    /// Scan takes the same half-open bounds as EnumerateDocumentIdsInKeyRange, and PrefixScan takes
    /// the same argument as EnumerateDocumentIdsWithPrefix.
    /// </summary>
    IReadOnlyList<string> Scan(string startInclusive, string endExclusive);

    IReadOnlyList<string> PrefixScan(string prefix);

    /// <summary>
    /// delta is a long that defaults to 1 when the caller leaves it out.
    /// </summary>
    void IncrementField(string documentId, string fieldName, long delta = 1);

    void SetInt64Field(string documentId, string fieldName, long value);

    void SetStringField(string documentId, string fieldName, string value);

    void UnsetField(string documentId, string fieldName);
}
