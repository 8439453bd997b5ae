/*
 * Binds one database to one collection name, and every member across the partial class routes its
 * reads and commits through that pair. The key-value members map keys onto document ids. Put
 * upserts, Get, Scan and PrefixScan delegate to the document reads, and Delete removes a document.
 */
using System.Text.Json;

namespace DallaBex;

public sealed partial class LorrovexCollectionSession : ILorrovexCollection, ILorrovexKeyValueCollection
{
    private readonly LorrovexDatabase _database;
    private readonly string _collectionName;

    internal LorrovexCollectionSession(
        LorrovexDatabase database,
        string collectionName)
    {
        _database = database;
        _collectionName = collectionName;
    }

    public void Put(string key, JsonElement value)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (key.Length == 0)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Document id must not be empty.");
        }

        // Put requires neither absence nor presence of the key. It only skips the commit when the
        // stored object and the serialized value compare Same.
        if (TryGetUtf8ById(key, out var priorUtf8))
        {
            if (LorrovexDocumentUserJson.Same(priorUtf8.Span, JsonSerializer.SerializeToUtf8Bytes(value)))
            {
                return;
            }
        }

        _database.CommitImmediate(
            state =>
            {
                // Whether the write counts as a create is decided inside the commit from the
                // current state, and that flag becomes the enrichment's isInsert argument.
                var isCreate = !state.ContainsDocument(_collectionName, key);
                LorrovexDocumentPlaceMutations.Upsert(
                    state,
                    _collectionName,
                    key,
                    _database.EnrichJsonElementForCommit(state, _collectionName, key, value, isCreate));
            },
            new LorrovexWriteOperation(
                LorrovexWriteOperationKind.Upsert,
                _collectionName,
                key,
                value));
    }

    public JsonElement? Get(string key)
    {
        return TryGetById(key);
    }

    public IReadOnlyList<string> Scan(string startInclusive, string endExclusive)
    {
        return EnumerateDocumentIdsInKeyRange(startInclusive, endExclusive);
    }

    public IReadOnlyList<string> PrefixScan(string prefix)
    {
        return EnumerateDocumentIdsWithPrefix(prefix);
    }

    public void Delete(string documentId)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        if (documentId.Length == 0)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Document id must not be empty.");
        }

        // This is a pre-check outside the commit; inside it, a false result from TryDelete throws
        // DocumentNotFound.
        LorrovexStoredField.ThrowIfAbsent(TryGetUtf8ById(documentId, out _), documentId);

        _database.CommitImmediate(
            state =>
            {
                if (!LorrovexDocumentDeleteMutations.TryDelete(state, _collectionName, documentId))
                {
                    throw new LorrovexPersistenceException(
                        LorrovexPersistenceErrorCode.DocumentNotFound,
                        $"Document '{documentId}' not found.");
                }
            },
            new LorrovexWriteOperation(
                LorrovexWriteOperationKind.Delete,
                _collectionName,
                documentId,
                null));
    }
}
