/*
 * Records which documents and how much header metadata a list of write operations affects.
 * FromOperations walks the operations once. Document-level kinds add their collection-and-id pair
 * to a set, index registration and schema bumps only set a flag, and any other kind is ignored.
 * Callers can add more documents with NoteDocument and then test membership or iterate the set.
 */
using System;
using System.Collections.Generic;

namespace DallaBex;

/// <summary>
/// Documents and metadata affected by a commit (vacuum scope, secondary-index scope).
/// </summary>
internal sealed class LorrovexCommitTouchSet
{
    /// <summary>
    /// Pairs are compared by value, so several operations on one document count once. For example,
    /// Upsert a/1, SetBoolField a/1 and Delete b/2 give a TouchDocumentCount of 2.
    /// </summary>
    private readonly HashSet<(string Collection, string Id)> _touchedDocuments = new();

    public bool HeaderMetadataTouched { get; private set; }

    public int TouchDocumentCount => _touchedDocuments.Count;

    public static LorrovexCommitTouchSet FromOperations(IReadOnlyList<LorrovexWriteOperation> operations)
    {
        ArgumentNullException.ThrowIfNull(operations);

        var touch = new LorrovexCommitTouchSet();
        foreach (LorrovexWriteOperation operation in operations)
        {
            switch (operation.Kind)
            {
                case LorrovexWriteOperationKind.Upsert:
                case LorrovexWriteOperationKind.Delete:
                case LorrovexWriteOperationKind.IncrementInt64Field:
                case LorrovexWriteOperationKind.SetBoolField:
                case LorrovexWriteOperationKind.SetInt64Field:
                case LorrovexWriteOperationKind.SetStringField:
                case LorrovexWriteOperationKind.UnsetField:
                    touch._touchedDocuments.Add((operation.CollectionName, operation.DocumentId));
                    break;
                case LorrovexWriteOperationKind.RegisterSecondaryIndex:
                case LorrovexWriteOperationKind.SchemaVersionBump:
                    touch.HeaderMetadataTouched = true;
                    break;
            }
        }

        return touch;
    }

    internal void NoteDocument(string collectionName, string documentId) =>
        _touchedDocuments.Add((collectionName, documentId));

    public bool IsDocumentTouched(string collectionName, string documentId) =>
        _touchedDocuments.Contains((collectionName, documentId));

    internal void ForEachTouchedDocument(Action<string, string> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Iteration follows HashSet order, not insertion order. Calling NoteDocument from the
        // action during iteration would change the set and make the enumerator throw.
        foreach ((string Collection, string Id) entry in _touchedDocuments)
        {
            action(entry.Collection, entry.Id);
        }
    }
}
