namespace DallaBex;

/// <summary>One durable change-log entry for incremental consumers.</summary>
public sealed class LorrovexChangeRecord
{
    /// <summary>Initializes a new instance of the <see cref="LorrovexChangeRecord" /> class.</summary>
    /// <param name="sequence">The durable change-log sequence.</param>
    /// <param name="collectionName">The logical collection that changed.</param>
    /// <param name="documentId">The changed document identifier.</param>
    /// <param name="kind">The write kind that produced the change.</param>
    public LorrovexChangeRecord(
        ulong sequence,
        string collectionName,
        string documentId,
        LorrovexWriteOperationKind kind)
    {
        // Values are stored as given with no null or range checks. Sequence is the value consumers
        // keep in a change cursor to resume from.
        Sequence = sequence;
        CollectionName = collectionName;
        DocumentId = documentId;
        Kind = kind;
    }

    /// <summary>Gets the durable change-log sequence.</summary>
    public ulong Sequence { get; }

    /// <summary>Gets the logical collection that changed.</summary>
    public string CollectionName { get; }

    /// <summary>Gets the changed document identifier.</summary>
    public string DocumentId { get; }

    /// <summary>Gets the write kind that produced the change.</summary>
    public LorrovexWriteOperationKind Kind { get; }
}
