/*
 * Inserts new documents from raw UTF-8 JSON. Single inserts check for the id before committing and
 * again inside the commit callback against the commit state, throwing DocumentAlreadyExists on a
 * clash. InsertMany builds one operation per entry and hands the whole list to a batch commit.
 */
using System.Text.Json;

namespace DallaBex;

public sealed partial class LorrovexCollectionSession
{
    public void InsertUtf8(string documentId, ReadOnlyMemory<byte> utf8JsonObject)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        if (documentId.Length == 0)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Document id must not be empty.");
        }

        // The pre-check and the in-commit ContainsDocument test read the store at different
        // moments, so both are kept.
        LorrovexStoredField.ThrowIfPresent(TryGetUtf8ById(documentId, out _), documentId);

        var stampOnMutation = true;

        // The operation record carries the caller's original bytes, while the stored object is the
        // enriched one.
        _database.CommitImmediate(
            state =>
            {
                if (state.ContainsDocument(_collectionName, documentId))
                {
                    throw new LorrovexPersistenceException(
                        LorrovexPersistenceErrorCode.DocumentAlreadyExists,
                        $"Document '{documentId}' already exists.");
                }

                // Enrichment needs the commit state, so it runs inside the commit callback, and
                // isInsert is true because the existence check just above has passed.
                var objBytes = _database.EnrichUtf8ForCommit(state, _collectionName, documentId, utf8JsonObject, isInsert: true);
                LorrovexDocumentPlaceMutations.UpsertUtf8(state, _collectionName, documentId, objBytes, true, stampOnMutation);
            },
            new LorrovexWriteOperation(
                LorrovexWriteOperationKind.Upsert,
                _collectionName,
                documentId,
                null,
                utf8JsonObject));
    }

    private void InsertUtf8Generated(string documentId, ReadOnlyMemory<byte> utf8JsonObject)
    {
        // Unlike in InsertUtf8, enrichment here runs before the commit and without commit state.
        // The enriched bytes go both into the store and into the operation record. No empty-id
        // check is made, because the id comes from InsertNew.
        var enriched = _database.EnrichUtf8ForGeneratedInsert(utf8JsonObject);
        LorrovexStoredField.ThrowIfPresent(TryGetUtf8ById(documentId, out _), documentId);

        var stampOnMutation = true;

        _database.CommitImmediate(
            state =>
            {
                if (state.ContainsDocument(_collectionName, documentId))
                {
                    throw new LorrovexPersistenceException(
                        LorrovexPersistenceErrorCode.DocumentAlreadyExists,
                        $"Document '{documentId}' already exists.");
                }

                LorrovexDocumentPlaceMutations.UpsertUtf8(state, _collectionName, documentId, enriched, true, stampOnMutation);
            },
            new LorrovexWriteOperation(
                LorrovexWriteOperationKind.Upsert,
                _collectionName,
                documentId,
                null,
                enriched));
    }

    public void InsertMany(IReadOnlyList<LorrovexCollectionUtf8Entry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        if (entries.Count == 0)
        {
            return;
        }

        // Every id is checked and every operation built before anything is committed. One empty
        // id, say in the third of three entries, throws with nothing written.
        var ops = new LorrovexWriteOperation[entries.Count];
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            if (string.IsNullOrEmpty(entry.DocumentId))
            {
                throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Document id must not be empty.");
            }

            ops[i] = new LorrovexWriteOperation(
                LorrovexWriteOperationKind.Upsert,
                _collectionName,
                entry.DocumentId,
                null,
                entry.Utf8JsonObject);
        }

        // The lookup returns each stored object or null. When AllStored reports true, the batch is
        // skipped and no commit happens.
        if (LorrovexDocumentUserJson.AllStored(
            entries,
            id => TryGetUtf8ById(id, out var prior) ? prior : null))
        {
            return;
        }

        _database.CommitBatchWithUtf8Upserts(_collectionName, entries, ops);
    }
}
