/*
 * Checks a collection name before use. Null throws ArgumentNullException and an empty string
 * throws an InvalidArgument persistence error, while whitespace-only names pass.
 */
using System;

namespace DallaBex;

internal static class LorrovexCollectionName
{
    internal static void Validate(string collectionName)
    {
        ArgumentNullException.ThrowIfNull(collectionName);
        if (collectionName.Length == 0)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "Collection name must not be empty.");
        }
    }
}
