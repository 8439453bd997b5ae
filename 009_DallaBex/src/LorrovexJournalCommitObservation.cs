namespace DallaBex;

/// <summary>
/// Fired after a write batch has been appended to the journal. Treat Operations as immutable.
/// </summary>
public sealed record LorrovexJournalCommitObservation(
    ulong Sequence,
    IReadOnlyList<LorrovexWriteOperation> Operations);
