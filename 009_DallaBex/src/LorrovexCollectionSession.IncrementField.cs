/*
 * Edits one top-level field of a stored document. Each public method first rejects a blank field
 * name and may return early when a database check reports the write as already applied. It then
 * checks that the stored document holds the field with the expected JSON type and commits a patch.
 * The commit pairs a mutator, wrapped by WrapPatchMutatorWithMetadataStamp, with a separate
 * operation record built from the same arguments. Very long string values leave the patch path and
 * go through ReplaceUtf8 instead.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DallaBex;

public sealed partial class LorrovexCollectionSession
{
    /// <summary>
    /// Adds <paramref name="delta"/> to a top-level integer field.
    /// </summary>
    public void IncrementField(string documentId, string fieldName, long delta = 1)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);

        // Only a zero delta consults this database shortcut, and a true result ends the call with
        // no type check and no commit. Any nonzero delta always goes on to validation.
        if (delta == 0 && _database.TryIsZeroInt64IncrementAlreadyApplied(_collectionName, documentId, fieldName))
        {
            return;
        }

        // This runs before the operation is built, so the int64 check on the stored bytes comes
        // ahead of any commit.
        RequireInt64Field(documentId, fieldName);

        var operation = LorrovexUtf8JsonFieldAccess.BuildIncrementOperation(
            _collectionName,
            documentId,
            fieldName,
            delta);

        // The same collection, id, field and delta go both into the mutator run against the commit
        // state and into the operation record, so the two describe one change.
        _database.CommitImmediate(
            _database.WrapPatchMutatorWithMetadataStamp(
                state =>
                {
                    LorrovexDocumentFieldMutations.IncrementField(
                        state,
                        _collectionName,
                        documentId,
                        fieldName,
                        delta);
                },
                _collectionName,
                documentId),
            operation);
    }

    /// <summary>Sets a top-level boolean field.</summary>
    public void SetScalarField(string documentId, string fieldName, bool value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);

        // Unlike IncrementField, this shortcut is consulted for every value, not just one special
        // case.
        if (_database.TryIsIdempotentBoolSetAlreadyApplied(_collectionName, documentId, fieldName, value))
        {
            return;
        }

        // The predicate discards the positions TryLocateBoolToken reports and only answers whether
        // a boolean token exists for the name.
        RequireField(
            documentId,
            fieldName,
            span => LorrovexUtf8JsonFieldAccess.TryLocateBoolToken(span, fieldName, out _, out _, out _),
            "a boolean");

        var operation = LorrovexUtf8JsonFieldAccess.BuildSetBoolOperation(_collectionName, documentId, fieldName, value);

        _database.CommitImmediate(
            _database.WrapPatchMutatorWithMetadataStamp(
                state =>
                {
                    LorrovexDocumentFieldMutations.SetBoolField(
                        state,
                        _collectionName,
                        documentId,
                        fieldName,
                        value);
                },
                _collectionName,
                documentId),
            operation);
    }

    /// <summary>Sets a top-level Int64 field.</summary>
    public void SetInt64Field(string documentId, string fieldName, long value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);

        if (_database.TryIsIdempotentInt64SetAlreadyApplied(_collectionName, documentId, fieldName, value))
        {
            return;
        }

        RequireInt64Field(documentId, fieldName);

        var operation = LorrovexUtf8JsonFieldAccess.BuildSetInt64Operation(_collectionName, documentId, fieldName, value);

        _database.CommitImmediate(
            _database.WrapPatchMutatorWithMetadataStamp(
                state =>
                {
                    LorrovexDocumentFieldMutations.SetInt64Field(
                        state,
                        _collectionName,
                        documentId,
                        fieldName,
                        value);
                },
                _collectionName,
                documentId),
            operation);
    }

    /// <summary>
    /// Sets a top-level string field to <paramref name="value"/>.
    /// </summary>
    public void SetStringField(string documentId, string fieldName, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        ArgumentNullException.ThrowIfNull(value);

        if (_database.TryIsIdempotentStringSetAlreadyApplied(_collectionName, documentId, fieldName, value))
        {
            return;
        }

        RequireField(
            documentId,
            fieldName,
            span => LorrovexUtf8JsonFieldAccess.TryLocateStringToken(span, fieldName, out _, out _, out _),
            "a string");

        // A field patch holds at most 65535 value bytes, so a longer value is written as a
        // whole-document replace; the stored updatedAt is dropped so the replace stamps a new one.
        if (Encoding.UTF8.GetByteCount(value) > ushort.MaxValue && TryGetUtf8ById(documentId, out var storedUtf8))
        {
            // The null-forgiving operator and AsObject assume the stored document is a JSON
            // object. For example, a value of 21,846 three-byte characters is 65,538 UTF-8 bytes,
            // over the 65,535 limit, so it comes here although its length is below it. If the
            // document is not found, the condition fails and the patch path below runs instead.
            var replacement = JsonNode.Parse(storedUtf8.Span)!.AsObject();
            replacement[fieldName] = value;
            replacement.Remove("_lorrovex_updatedAtUtc");
            // ReplaceUtf8 repeats the Same comparison and the existence check inside its own
            // commit. Returning here keeps a second, patch-based commit from also happening.
            ReplaceUtf8(documentId, JsonSerializer.SerializeToUtf8Bytes(replacement));
            return;
        }

        var operation = LorrovexUtf8JsonFieldAccess.BuildSetStringOperation(
            _collectionName,
            documentId,
            fieldName,
            value);

        _database.CommitImmediate(
            _database.WrapPatchMutatorWithMetadataStamp(
                state =>
                {
                    LorrovexDocumentFieldMutations.SetStringField(
                        state,
                        _collectionName,
                        documentId,
                        fieldName,
                        value);
                },
                _collectionName,
                documentId),
            operation);
    }

    /// <summary>
    /// Removes a top-level member from the document JSON object.
    /// </summary>
    public void UnsetField(string documentId, string fieldName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);

        // The lookup result and the bytes go to ThrowIfUnsetWouldFail together. When the document
        // is missing, the bytes are the default empty memory, so only the presence flag tells the
        // cases apart.
        LorrovexStoredField.ThrowIfUnsetWouldFail(
            TryGetUtf8ById(documentId, out var existingDocumentUtf8),
            existingDocumentUtf8.Span,
            documentId,
            fieldName);

        // Unset has no already-applied shortcut, so each call that gets past the check commits.
        var operation = LorrovexUtf8JsonFieldAccess.BuildUnsetOperation(_collectionName, documentId, fieldName);

        _database.CommitImmediate(
            _database.WrapPatchMutatorWithMetadataStamp(
                state =>
                {
                    LorrovexDocumentFieldMutations.UnsetField(
                        state,
                        _collectionName,
                        documentId,
                        fieldName);
                },
                _collectionName,
                documentId),
            operation);
    }

    /// <summary>
    /// Shared by IncrementField and SetInt64Field, so both check for an existing int64 token before
    /// they write.
    /// </summary>
    private void RequireInt64Field(string documentId, string fieldName)
    {
        RequireField(
            documentId,
            fieldName,
            span => LorrovexUtf8JsonFieldAccess.TryLocateInt64Token(span, fieldName, out _, out _, out _),
            "an int64");
    }

    /// <summary>
    /// Loads the document once and gives ThrowUnlessField the found flag, its bytes and the type
    /// predicate. The expectation text, such as "a boolean" or "an int64", is passed along with
    /// them.
    /// </summary>
    private void RequireField(
        string documentId,
        string fieldName,
        Func<ReadOnlySpan<byte>, bool> located,
        string expectation)
    {
        LorrovexStoredField.ThrowUnlessField(
            TryGetUtf8ById(documentId, out var documentUtf8),
            documentUtf8.Span,
            documentId,
            fieldName,
            located,
            expectation);
    }
}
