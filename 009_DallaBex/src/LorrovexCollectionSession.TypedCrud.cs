/*
 * Creates and replaces documents given as JsonElement, and ReplaceUtf8 does the same for raw
 * bytes. Each write pre-checks the store outside the commit, re-checks existence inside the commit
 * callback and enriches the document there with isInsert matching the case. Each records an Upsert
 * operation built from the caller's unenriched input. Replace and ReplaceUtf8 return without
 * committing when LorrovexDocumentUserJson.Same matches the stored bytes.
 */
using System.Text.Json;

namespace DallaBex;

public sealed partial class LorrovexCollectionSession
{
    /// <summary>Creates a new document id and inserts the serialized JSON object.</summary>
    public string InsertNew(JsonElement document)
    {
        // The id is made here, so InsertUtf8Generated skips the empty-id check the public inserts
        // make. A clash still goes through ThrowIfPresent and the in-commit check.
        var documentId = LorrovexDocumentIds.NewDocumentId();
        var utf8 = JsonSerializer.SerializeToUtf8Bytes(document);
        InsertUtf8Generated(documentId, utf8);
        return documentId;
    }

    public void Insert(string documentId, JsonElement document)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        if (documentId.Length == 0)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Document id must not be empty.");
        }

        // The ContainsDocument test inside the commit repeats this check against the commit state.
        LorrovexStoredField.ThrowIfPresent(TryGetUtf8ById(documentId, out _), documentId);

        _database.CommitImmediate(
            state =>
            {
                if (state.ContainsDocument(_collectionName, documentId))
                {
                    throw new LorrovexPersistenceException(
                        LorrovexPersistenceErrorCode.DocumentAlreadyExists,
                        $"Document '{documentId}' already exists.");
                }

                LorrovexDocumentPlaceMutations.Upsert(
                    state,
                    _collectionName,
                    documentId,
                    _database.EnrichJsonElementForCommit(state, _collectionName, documentId, document, isInsert: true));
            },
            new LorrovexWriteOperation(
                LorrovexWriteOperationKind.Upsert,
                _collectionName,
                documentId,
                document));
    }

    public void Replace(string documentId, JsonElement document)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        if (documentId.Length == 0)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Document id must not be empty.");
        }

        // The compare takes the stored UTF-8 bytes and a fresh serialization of the element, so
        // what counts as equal is left to LorrovexDocumentUserJson.Same.
        if (TryGetUtf8ById(documentId, out var existingUtf8))
        {
            if (LorrovexDocumentUserJson.Same(
                    existingUtf8.Span,
                    JsonSerializer.SerializeToUtf8Bytes(document)))
            {
                return;
            }
        }
        else
        {
            // The absent case goes to ThrowIfAbsent with present fixed to false, which skips the
            // serialization and comparison.
            LorrovexStoredField.ThrowIfAbsent(present: false, documentId);
        }

        _database.CommitImmediate(
            state =>
            {
                // Inside the commit a missing document throws DocumentNotFound, even though the
                // pre-check above already looked for it.
                if (!state.ContainsDocument(_collectionName, documentId))
                {
                    throw new LorrovexPersistenceException(
                        LorrovexPersistenceErrorCode.DocumentNotFound,
                        $"Document '{documentId}' not found.");
                }

                // isInsert is false here because the existence test above passed, whereas Insert
                // passes true.
                LorrovexDocumentPlaceMutations.Upsert(
                    state,
                    _collectionName,
                    documentId,
                    _database.EnrichJsonElementForCommit(state, _collectionName, documentId, document, isInsert: false));
            },
            new LorrovexWriteOperation(
                LorrovexWriteOperationKind.Upsert,
                _collectionName,
                documentId,
                document));
    }

    /// <summary>
    /// Same semantics as <see cref="Replace"/> but accepts a raw JSON object encoded as UTF-8.
    /// </summary>
    public void ReplaceUtf8(string documentId, ReadOnlyMemory<byte> utf8JsonObject)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        if (documentId.Length == 0)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Document id must not be empty.");
        }

        // This uses TryPeekStoredUtf8 rather than TryGetUtf8ById and compares the caller's bytes
        // directly, with no reserialization. SetStringField's long-value path arrives here with
        // the updatedAt member already removed.
        if (_database.TryPeekStoredUtf8(_collectionName, documentId, out var existingUtf8))
        {
            if (LorrovexDocumentUserJson.Same(existingUtf8.Span, utf8JsonObject.Span))
            {
                return;
            }
        }
        else
        {
            LorrovexStoredField.ThrowIfAbsent(present: false, documentId);
        }

        // Passed to UpsertUtf8 along with true, the same pair InsertUtf8 passes.
        const bool stampOnMutation = true;

        _database.CommitImmediate(
            state =>
            {
                if (!state.ContainsDocument(_collectionName, documentId))
                {
                    throw new LorrovexPersistenceException(
                        LorrovexPersistenceErrorCode.DocumentNotFound,
                        $"Document '{documentId}' not found.");
                }

                var objBytes = _database.EnrichUtf8ForCommit(state, _collectionName, documentId, utf8JsonObject, isInsert: false);
                LorrovexDocumentPlaceMutations.UpsertUtf8(state, _collectionName, documentId, objBytes, true, stampOnMutation);
            },
            new LorrovexWriteOperation(
                LorrovexWriteOperationKind.Upsert,
                _collectionName,
                documentId,
                null,
                utf8JsonObject));
    }
}
