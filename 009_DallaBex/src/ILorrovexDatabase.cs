namespace DallaBex;

/// <summary>An open DallaBex database; dispose when finished with it.</summary>
public interface ILorrovexDatabase : IDisposable
{
    /// <summary>How reads see concurrent commits.</summary>
    LorrovexIsolationLevel ReadIsolation { get; }

    /// <summary>Generation of the live state; it moves on with every publish.</summary>
    ulong StateGeneration { get; }

    /// <summary>The live schema version.</summary>
    uint SchemaVersion { get; }

    /// <summary>Opens a non-generic handle to a named collection.</summary>
    ILorrovexCollection GetCollection(string collectionName);

    IReadOnlyList<string> EnumerateCollectionNames();

    /// <summary>Commits mixed collection mutations as one journal line.</summary>
    ILorrovexWriteBatch BeginWriteBatch();

    /// <summary>Starts a read epoch over the state current at the call.</summary>
    ILorrovexReadEpoch BeginReadEpoch();

    /// <summary>Starts a single-writer transaction.</summary>
    ILorrovexTransaction BeginTransaction();

    /// <summary>Starts a query over one collection.</summary>
    LorrovexDocumentQuery Query(string collectionName);

    /// <summary>Ids whose indexed field matches <paramref name="query"/>.</summary>
    IReadOnlyList<string> FindDocuments(string collectionName, string fieldName, LorrovexIndexedFieldQuery query);

    /// <summary>Registers a dotted-path secondary index and backfills it.</summary>
    void RegisterSecondaryIndex(string collectionName, string fieldName, LorrovexSecondaryIndexOptions options);

    /// <summary>Moves the schema version forward.</summary>
    void AdvanceSchemaVersion(uint newVersion);
}
