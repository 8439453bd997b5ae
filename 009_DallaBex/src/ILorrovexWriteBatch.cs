using System.Text.Json;

namespace DallaBex;

/// <summary>Stages mutations across collections and commits them as one journal line.</summary>
public interface ILorrovexWriteBatch : IDisposable
{
    void Upsert(string collectionName, string documentId, JsonElement document);

    void UpsertUtf8(string collectionName, string documentId, ReadOnlyMemory<byte> utf8JsonObject);

    void Delete(string collectionName, string documentId);

    void IncrementField(string collectionName, string documentId, string fieldName, long delta = 1);

    void Commit();

    Task CommitAsync(CancellationToken cancellationToken = default);
}

/// <summary>A write batch paired with a read epoch; one writer at a time per database.</summary>
public interface ILorrovexTransaction : ILorrovexWriteBatch
{
    /// <summary>The read view taken when the transaction began.</summary>
    ILorrovexReadEpoch Snapshot { get; }

    /// <summary>Reads through the snapshot.</summary>
    JsonElement? TryGet(string collectionName, string documentId);

    bool IsCommitted { get; }

    /// <summary>Drops the staged mutations.</summary>
    void Rollback();
}
