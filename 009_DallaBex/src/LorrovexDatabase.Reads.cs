/*
 * Internal pass-throughs that expose read kernel lookups to other types in the assembly. None of
 * them checks disposal or arguments at this level.
 */
using DallaBex.IO;
using DallaBex.Internal;
using DallaBex.Security;

namespace DallaBex;

public sealed partial class LorrovexDatabase
{
    internal LorrovexReadKernel Reads => _readKernel;

    internal bool TryGetUtf8UnderLock(string collectionName, string documentId, out ReadOnlyMemory<byte> utf8JsonObject)
        => _readKernel.TryGetUtf8UnderLock(collectionName, documentId, out utf8JsonObject);

    internal bool ContainsStoredDocument(string collectionName, string documentId)
        => _readKernel.ContainsStoredDocument(collectionName, documentId);

    internal IReadOnlyList<LorrovexCollectionUtf8Entry> TryGetManyUtf8UnderLock(
        string collectionName,
        IReadOnlyList<string> documentIds)
        => _readKernel.TryGetManyUtf8UnderLock(collectionName, documentIds);

    internal bool TryPeekStoredUtf8(string collectionName, string documentId, out ReadOnlyMemory<byte> utf8JsonObject)
        => _readKernel.TryPeekStoredUtf8(collectionName, documentId, out utf8JsonObject);
}
