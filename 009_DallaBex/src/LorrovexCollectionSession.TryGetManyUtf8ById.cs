namespace DallaBex;

public sealed partial class LorrovexCollectionSession
{
    /// <summary>Returns found ids and UTF-8 JSON objects under one lock.</summary>
    public IReadOnlyList<LorrovexCollectionUtf8Entry> TryGetManyUtf8ById(IReadOnlyList<string> documentIds)
    {
        // Missing ids are left out of the result, so it can be shorter than documentIds and is not
        // lined up with it by position.
        ArgumentNullException.ThrowIfNull(documentIds);
        return _database.TryGetManyUtf8UnderLock(_collectionName, documentIds);
    }
}
