/*
 * Exposes one named collection of an MVCC read epoch. Every read forwards to the epoch together
 * with the stored collection name, so results come from whatever that epoch holds. Unlike the
 * lock-based view, it makes no disposed check of its own.
 */
using System;
using System.Collections.Generic;

namespace DallaBex;

internal sealed class LorrovexMvccReadEpochCollection : ILorrovexReadEpochCollection
{
    private readonly LorrovexMvccReadEpoch _epoch;
    private readonly string _collectionName;

    internal LorrovexMvccReadEpochCollection(LorrovexMvccReadEpoch epoch, string collectionName)
    {
        _epoch = epoch;
        _collectionName = collectionName;
    }

    public bool TryGetUtf8ById(string documentId, out ReadOnlyMemory<byte> utf8JsonObject)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        return _epoch.TryGetUtf8(_collectionName, documentId, out utf8JsonObject);
    }

    public System.Text.Json.JsonElement? TryGetById(string documentId)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        bool found = _epoch.TryGetUtf8(_collectionName, documentId, out ReadOnlyMemory<byte> utf8);
        // The found flag and the bytes are handed to TryParseObject together, which turns them
        // into the nullable JSON element.
        return LorrovexUtf8JsonDocuments.TryParseObject(found, utf8);
    }

    public IReadOnlyList<string> EnumerateDocumentIds() =>
        _epoch.EnumerateIds(_collectionName);
}
