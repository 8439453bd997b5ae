/*
 * Read paths for one document: whole-object fetch, existence test, raw bytes and top-level field
 * projections, each through the database's under-lock lookups for this collection.
 */
using System.Text.Json;

namespace DallaBex;

public sealed partial class LorrovexCollectionSession
{
    /// <summary>Parses the stored UTF-8 JSON object into a <see cref="JsonElement"/>.</summary>
    public JsonElement? TryGetById(string documentId)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        // Both the found flag and the bytes go to TryParseObject, which decides the result for a
        // missing document.
        var found = _database.TryGetUtf8UnderLock(_collectionName, documentId, out var utf8);

        return LorrovexUtf8JsonDocuments.TryParseObject(found, utf8);
    }

    public bool Exists(string documentId)
    {
        ArgumentNullException.ThrowIfNull(documentId);

        return _database.TryGetStoredUnderLock(_collectionName, documentId) is not null;
    }

    public bool TryGetUtf8ById(string documentId, out ReadOnlyMemory<byte> utf8JsonObject)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        return _database.TryGetUtf8UnderLock(_collectionName, documentId, out utf8JsonObject);
    }

    /// <summary>
    /// Reads several top-level <see cref="Int64" /> fields from one document.
    /// Returns false if the document is missing or no requested field has an int64 token.
    /// </summary>
    public bool TryGetInt64FieldsById(
        string documentId,
        IReadOnlyList<string> fieldNames,
        out IReadOnlyDictionary<string, long> values)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        ArgumentNullException.ThrowIfNull(fieldNames);

        // The out parameter gets an empty dictionary first, so callers receive a non-null value
        // even when false is returned.
        values = new Dictionary<string, long>(StringComparer.Ordinal);
        var stored = _database.TryGetStoredUnderLock(_collectionName, documentId);
        if (stored is null)
        {
            return false;
        }

        var scratch = new Dictionary<string, long>(StringComparer.Ordinal);
        // A repeated name just overwrites its own entry.
        foreach (var name in fieldNames)
        {
            // A value from TryGetHotInt64 wins over the stored payload, and only names it lacks
            // are read from the stored bytes. For example, names [a, b] with a hot value 5 for a
            // and no int64 b give {a: 5} and true.
            if (_database.TryGetHotInt64(_collectionName, documentId, name, out var hot))
            {
                scratch[name] = hot;
                continue;
            }

            if (LorrovexUtf8JsonFieldAccess.TryReadInt64(stored.Utf8Payload, name, out var cold))
            {
                scratch[name] = cold;
            }
        }

        values = scratch;
        return scratch.Count > 0;
    }

    public bool TryGetFieldsById(
        string documentId,
        IReadOnlyList<string> fieldNames,
        out IReadOnlyDictionary<string, LorrovexProjectedFieldValue> values)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        ArgumentNullException.ThrowIfNull(fieldNames);

        values = new Dictionary<string, LorrovexProjectedFieldValue>(StringComparer.Ordinal);
        var stored = _database.TryGetStoredUnderLock(_collectionName, documentId);
        if (stored is null)
        {
            return false;
        }

        return LorrovexUtf8JsonFieldAccess.TryReadProjectedFields(stored.Utf8Payload, fieldNames, out values);
    }
}
