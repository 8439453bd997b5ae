/*
 * Applies a batch of write operations to the in-memory state so that, if any step throws, the
 * state is put back. Before each operation runs, PushUndo captures what that operation is about to
 * change and appends a restoring action. If anything throws, Rollback replays the captured actions
 * newest first and the exception is rethrown. Document operations capture the prior UTF-8 payload.
 * Index registration captures a cloned definition list, and a schema bump captures the old version
 * number.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace DallaBex;

internal static class LorrovexBatchCommitUndo
{
    internal static void ApplyOperationsWithUndo(
        LorrovexInMemoryDatabaseState state,
        IReadOnlyList<LorrovexWriteOperation> operations)
    {
        // Capacity matches the operation count, since each operation that gets through PushUndo
        // without error adds exactly one entry, even when that entry does nothing.
        var undo = new List<Action<LorrovexInMemoryDatabaseState>>(operations.Count);
        try
        {
            foreach (LorrovexWriteOperation operation in operations)
            {
                // The undo entry is captured before Apply, so it reflects the state before the
                // operation. It also means an operation that throws partway through already has
                // its entry in the list and is undone along with the earlier ones.
                PushUndo(state, operation, undo);
                LorrovexWriteOperationApplier.Apply(operation, state);
            }
        }
        catch
        {
            // Any exception, including one from PushUndo itself, restores the state. The bare
            // throw then rethrows the original exception with its stack trace.
            Rollback(state, undo);
            throw;
        }
    }

    private static void Rollback(LorrovexInMemoryDatabaseState state, List<Action<LorrovexInMemoryDatabaseState>> undo)
    {
        // Undo runs newest first so that each entry restores the state the next entry saw. For
        // example, an Upsert that creates id x followed by a Delete of x rolls back by
        // re-inserting the upserted bytes and then deleting x.
        for (int i = undo.Count - 1; i >= 0; i--)
        {
            undo[i](state);
        }
    }

    private static void PushUndo(
        LorrovexInMemoryDatabaseState state,
        LorrovexWriteOperation op,
        List<Action<LorrovexInMemoryDatabaseState>> undo)
    {
        // The patch-style kinds share one undo path because each rewrites an existing document's
        // bytes. An unknown kind throws here, before Apply runs for it.
        switch (op.Kind)
        {
            case LorrovexWriteOperationKind.Upsert:
                PushUndoUpsert(state, op, undo);
                break;
            case LorrovexWriteOperationKind.Delete:
                PushUndoDelete(state, op, undo);
                break;
            case LorrovexWriteOperationKind.RegisterSecondaryIndex:
                PushUndoRegisterSecondaryIndex(state, undo);
                break;
            case LorrovexWriteOperationKind.SchemaVersionBump:
                PushUndoSchemaVersionBump(state, undo);
                break;
            case LorrovexWriteOperationKind.IncrementInt64Field:
            case LorrovexWriteOperationKind.SetBoolField:
            case LorrovexWriteOperationKind.SetInt64Field:
            case LorrovexWriteOperationKind.SetStringField:
            case LorrovexWriteOperationKind.UnsetField:
                PushUndoPatch(state, op, undo);
                break;
            default:
                throw new LorrovexPersistenceException(
                    LorrovexPersistenceErrorCode.InternalInvariant,
                    $"Unknown operation kind for batch undo: {op.Kind}.");
        }
    }

    private static void PushUndoPatch(
        LorrovexInMemoryDatabaseState state,
        LorrovexWriteOperation op,
        List<Action<LorrovexInMemoryDatabaseState>> undo)
    {
        string collection = op.CollectionName;
        string id = op.DocumentId;
        LorrovexStoredDocument? before = state.TryGetDocument(collection, id);
        // A patch on a missing document has nothing to restore, so it gets a no-op entry that
        // keeps one entry per operation.
        if (before is null)
        {
            undo.Add(_ => { });
            return;
        }

        byte[] priorUtf8 = before.Utf8Payload;
        // Restoring the prior bytes refreshes indexes; the bytes carry their own revision and
        // TTL.
        undo.Add(st => LorrovexDocumentPlaceMutations.UpsertUtf8(st, collection, id, priorUtf8, updateSecondaryIndexes: true));
    }

    private static void PushUndoUpsert(
        LorrovexInMemoryDatabaseState state,
        LorrovexWriteOperation op,
        List<Action<LorrovexInMemoryDatabaseState>> undo)
    {
        string collection = op.CollectionName;
        string id = op.DocumentId;
        LorrovexStoredDocument? before = state.TryGetDocument(collection, id);
        // An upsert that creates the document is undone by deleting it. One that overwrites a
        // document is undone by re-upserting the prior bytes.
        if (before is null)
        {
            undo.Add(st => LorrovexDocumentDeleteMutations.Delete(st, collection, id));
            return;
        }

        byte[] priorUtf8 = before.Utf8Payload;
        undo.Add(st => LorrovexDocumentPlaceMutations.UpsertUtf8(st, collection, id, priorUtf8, updateSecondaryIndexes: true));
    }

    private static void PushUndoDelete(
        LorrovexInMemoryDatabaseState state,
        LorrovexWriteOperation op,
        List<Action<LorrovexInMemoryDatabaseState>> undo)
    {
        string collection = op.CollectionName;
        string id = op.DocumentId;
        LorrovexStoredDocument? before = state.TryGetDocument(collection, id);
        // Deleting an absent document leaves nothing to restore, so it gets a no-op entry.
        if (before is null)
        {
            undo.Add(_ => { });
            return;
        }

        byte[] priorUtf8 = before.Utf8Payload;
        undo.Add(st => LorrovexDocumentPlaceMutations.UpsertUtf8(st, collection, id, priorUtf8, updateSecondaryIndexes: true));
    }

    private static void PushUndoRegisterSecondaryIndex(
        LorrovexInMemoryDatabaseState state,
        List<Action<LorrovexInMemoryDatabaseState>> undo)
    {
        // Each definition is cloned into a new list, so the snapshot does not share the live list
        // object.
        List<LorrovexSecondaryIndexDefinitionWire> snapshot = CloneDefinitionList(state.SecondaryIndexDefinitions);
        undo.Add(st =>
        {
            // The undo refills the live list with fresh clones, leaving the snapshot untouched. It
            // then rebuilds every index so the index contents match the restored definitions.
            st.SecondaryIndexDefinitions.Clear();
            foreach (LorrovexSecondaryIndexDefinitionWire definition in snapshot)
            {
                st.SecondaryIndexDefinitions.Add(definition.Clone());
            }

            st.RebuildAllIndexes();
        });
    }

    private static void PushUndoSchemaVersionBump(
        LorrovexInMemoryDatabaseState state,
        List<Action<LorrovexInMemoryDatabaseState>> undo)
    {
        // Only the version number is captured. Restoring it does not rebuild anything.
        uint prior = state.SchemaVersion;
        undo.Add(st => st.SchemaVersion = prior);
    }

    private static List<LorrovexSecondaryIndexDefinitionWire> CloneDefinitionList(
        List<LorrovexSecondaryIndexDefinitionWire> src)
    {
        var clone = new List<LorrovexSecondaryIndexDefinitionWire>(src.Count);
        foreach (LorrovexSecondaryIndexDefinitionWire definition in src)
        {
            clone.Add(definition.Clone());
        }

        return clone;
    }
}
