using System.Text.Json;

namespace DallaBex;

/// <summary>A read view pinned at one generation; dispose to release it.</summary>
public interface ILorrovexReadEpoch : IDisposable
{
    LorrovexIsolationLevel Isolation { get; }

    /// <summary>The state generation the epoch was taken at.</summary>
    ulong Generation { get; }

    /// <summary>
    /// <see langword="true"/> while the epoch can still be read as taken: the lock-based epoch turns
    /// false once a later commit publishes or on dispose, the pinned MVCC epoch only on dispose.
    /// </summary>
    bool IsCurrent { get; }

    ILorrovexReadEpochCollection GetCollection(string collectionName);
}

/// <summary>One collection as seen by an <see cref="ILorrovexReadEpoch"/>.</summary>
public interface ILorrovexReadEpochCollection
{
    bool TryGetUtf8ById(string documentId, out ReadOnlyMemory<byte> utf8JsonObject);

    JsonElement? TryGetById(string documentId);

    IReadOnlyList<string> EnumerateDocumentIds();
}
