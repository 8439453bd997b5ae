/*
 * Supplies the read kernel's callback for deleting expired documents, committed best effort. It
 * also checks whether a boolean, int64 or string set, or a zero int64 increment, is already
 * reflected in a stored document. Each check hands the read kernel a predicate over the stored
 * UTF-8 body, along with the metadata-stamping flag.
 */
using System.Text.Json;

namespace DallaBex;

public sealed partial class LorrovexDatabase
{
    private void TryDeleteExpiredBestEffort(string collectionName, string documentId)
    {
        try
        {
            // Any exception from the commit, including disposal or a backup quiesce, is swallowed.
            CommitImmediate(
                state => LorrovexDocumentDeleteMutations.TryDelete(state, collectionName, documentId),
                new LorrovexWriteOperation(
                    LorrovexWriteOperationKind.Delete,
                    collectionName,
                    documentId,
                    null));
        }
        catch (Exception)
        {
            // Late expiry signal and cleanup failures are best-effort.
        }
    }

    internal bool TryIsIdempotentBoolSetAlreadyApplied(
        string collectionName,
        string documentId,
        string fieldName,
        bool value)
        => _readKernel.TryIsIdempotentBoolSetAlreadyApplied(collectionName, documentId, fieldName, value, _stampDocumentMetadataUtc);

    /// <summary>
    /// Adding zero changes nothing, so the increment counts as applied whenever the field exists as
    /// an int64 token; the located outputs are discarded.
    /// </summary>
    internal bool TryIsZeroInt64IncrementAlreadyApplied(string collectionName, string documentId, string fieldName)
        => _readKernel.TryIsIdempotentScalarAlreadyApplied(
            collectionName,
            documentId,
            utf8 => LorrovexUtf8JsonFieldAccess.TryLocateInt64Token(utf8, fieldName, out _, out _, out _),
            _stampDocumentMetadataUtc);

    internal bool TryIsIdempotentInt64SetAlreadyApplied(string collectionName, string documentId, string fieldName, long value)
        => _readKernel.TryIsIdempotentScalarAlreadyApplied(
            collectionName,
            documentId,
            utf8 => LorrovexUtf8JsonFieldAccess.TopLevelInt64Equals(utf8, fieldName, value),
            _stampDocumentMetadataUtc);

    internal bool TryIsIdempotentStringSetAlreadyApplied(string collectionName, string documentId, string fieldName, string value)
        => _readKernel.TryIsIdempotentScalarAlreadyApplied(
            collectionName,
            documentId,
            utf8 => LorrovexUtf8JsonFieldAccess.TopLevelStringEquals(utf8, fieldName, value),
            _stampDocumentMetadataUtc);
}
