using System.Text.Json;

namespace DallaBex;

/// <summary>Snapshot batch of matching document ids starting at <see cref="OrdinalInclusiveStart"/>.</summary>
public readonly record struct LorrovexDocumentQueryBatch(
    int OrdinalInclusiveStart,
    IReadOnlyList<string> DocumentIds,
    IReadOnlyList<JsonElement>? DocumentBodies = null)
{
    /// <summary>Count of ids in this batch.</summary>
    public int Count => DocumentIds.Count;
}
