/*
 * Collects write operations in memory and hands them to the database as one batch on commit. Each
 * write method validates its arguments and appends an operation, and nothing reaches the database
 * until Commit or CommitAsync. Before committing, the batch checks whether every queued operation
 * is already reflected in the stored data. If so, it marks itself committed without calling the
 * database. A batch commits at most once, and after Dispose every public method except Dispose
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DallaBex;

public sealed class LorrovexWriteBatch : ILorrovexWriteBatch
{
    private readonly LorrovexDatabase _database;
    /// <summary>
    /// Operations are kept in the order added. Two writes to the same document are both kept rather
    /// than merged.
    /// </summary>
    private readonly List<LorrovexWriteOperation> _operations = [];
    private bool _committed;
    private bool _disposed;

    internal LorrovexWriteBatch(LorrovexDatabase database)
    {
        _database = database;
    }

    public void Upsert(string collectionName, string documentId, JsonElement document)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(collectionName);
        ArgumentNullException.ThrowIfNull(documentId);
        // Null ids throw ArgumentNullException above, and empty ones throw an InvalidArgument
        // persistence error here.
        if (collectionName.Length == 0 || documentId.Length == 0)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "Collection and document ids must not be empty.");
        }

        // The JSON element is queued with an empty byte payload, which makes UpsertAlreadyStored
        // serialize the element for its comparison.
        _operations.Add(new LorrovexWriteOperation(
            LorrovexWriteOperationKind.Upsert,
            collectionName,
            documentId,
            document,
            ReadOnlyMemory<byte>.Empty));
    }

    public void UpsertUtf8(string collectionName, string documentId, ReadOnlyMemory<byte> utf8JsonObject)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(collectionName);
        ArgumentNullException.ThrowIfNull(documentId);
        if (collectionName.Length == 0 || documentId.Length == 0)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "Collection and document ids must not be empty.");
        }

        // Here the byte payload is set and the element is left default, the reverse of Upsert.
        _operations.Add(new LorrovexWriteOperation(
            LorrovexWriteOperationKind.Upsert,
            collectionName,
            documentId,
            default,
            utf8JsonObject));
    }

    public void Delete(string collectionName, string documentId)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(collectionName);
        ArgumentNullException.ThrowIfNull(documentId);
        if (collectionName.Length == 0 || documentId.Length == 0)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "Collection and document ids must not be empty.");
        }

        _operations.Add(new LorrovexWriteOperation(
            LorrovexWriteOperationKind.Delete,
            collectionName,
            documentId,
            default,
            ReadOnlyMemory<byte>.Empty));
    }

    public void IncrementField(string collectionName, string documentId, string fieldName, long delta = 1)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(collectionName);
        ArgumentNullException.ThrowIfNull(documentId);
        // Unlike the ids, the field name is also rejected when it is whitespace only.
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        if (collectionName.Length == 0 || documentId.Length == 0)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "Collection and document ids must not be empty.");
        }

        // The operation is built by the field-access helper, so its kind and payload come from
        // there.
        _operations.Add(
            LorrovexUtf8JsonFieldAccess.BuildIncrementOperation(collectionName, documentId, fieldName, delta));
    }

    public void Commit()
    {
        ThrowIfDisposed();
        if (_committed)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidOperation,
                "Batch already committed.");
        }

        // A batch whose effect is already stored is marked committed without a database call. An
        // empty batch also takes this path because the loop finds nothing unstored.
        if (BatchAlreadyStored())
        {
            _committed = true;
            return;
        }

        // _committed is set only after CommitBatch returns, so a commit that throws leaves the
        // batch open for another Commit attempt.
        _database.CommitBatch(_operations);
        _committed = true;
    }

    public async Task CommitAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        if (_committed)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidOperation,
                "Batch already committed.");
        }

        if (BatchAlreadyStored())
        {
            _committed = true;
            return;
        }

        await _database.CommitBatchAsync(_operations, cancellationToken).ConfigureAwait(false);
        _committed = true;
    }

    /// <summary>
    /// Dispose only sets the flag. The queued operations stay in the list and nothing is sent to
    /// the database.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
    }

    private bool BatchAlreadyStored()
    {
        // The loop stops at the first operation that is not already stored. For example, a Delete
        // of an absent document followed by an IncrementField returns false at the increment.
        foreach (LorrovexWriteOperation operation in _operations)
        {
            if (!OperationAlreadyStored(operation))
            {
                return false;
            }
        }

        return true;
    }

    private bool OperationAlreadyStored(LorrovexWriteOperation operation)
    {
        // A delete counts as stored when the document cannot be read. Every kind other than Upsert
        // and Delete counts as not stored, which forces a real commit.
        return operation.Kind switch
        {
            LorrovexWriteOperationKind.Upsert => UpsertAlreadyStored(operation),
            LorrovexWriteOperationKind.Delete => !_database.TryGetUtf8UnderLock(
                operation.CollectionName,
                operation.DocumentId,
                out _),
            _ => false
        };
    }

    private bool UpsertAlreadyStored(LorrovexWriteOperation operation)
    {
        // A missing document means the upsert would still create it, so it is not yet stored.
        if (!_database.TryGetUtf8UnderLock(operation.CollectionName, operation.DocumentId, out ReadOnlyMemory<byte> stored))
        {
            return false;
        }

        // Raw bytes take priority when present and are compared to the stored bytes through Same.
        if (!operation.Utf8Payload.IsEmpty)
        {
            return LorrovexDocumentUserJson.Same(stored.Span, operation.Utf8Payload.Span);
        }

        // Otherwise a present element is serialized to UTF-8, so both sides reach Same as UTF-8
        // bytes.
        if (operation.Payload is { } payload)
        {
            return LorrovexDocumentUserJson.Same(
                stored.Span,
                JsonSerializer.SerializeToUtf8Bytes(payload));
        }

        // With neither payload there is nothing to compare, so the upsert counts as not stored.
        return false;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(LorrovexWriteBatch));
        }
    }
}
