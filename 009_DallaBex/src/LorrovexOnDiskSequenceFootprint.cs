#nullable enable

namespace DallaBex;

/// <summary>Committed-sequence lineage for operators after checkpoint / dispose (uses in-memory counters only).</summary>
/// <param name="PrimarySnapshotLastCommittedSequence">Last committed MPERS sequence embedded in the primary <c>.lorrovex</c> snapshot footer.</param>
/// <param name="JournalSidecarLastCommittedSequence">Last fully decoded commit on disk in the journal sidecar, or <c>null</c> when there are no committed journal lines after the snapshot baseline.</param>
/// <param name="LiveLastCommittedSequence">Live engine <see cref="LorrovexEngine.LastCommittedSequence"/> mirrored from resident state immediately before this snapshot was captured.</param>
public readonly record struct LorrovexOnDiskSequenceFootprint(
    ulong PrimarySnapshotLastCommittedSequence,
    ulong? JournalSidecarLastCommittedSequence,
    ulong LiveLastCommittedSequence)
{
    /// <summary>Gap between the journal tail sequence on disk and the committed sequence stamped into the primary snapshot (<c>0</c> when aligned or when there is no journal tail).</summary>
    public ulong JournalSequenceAheadOfPrimarySnapshot =>
        JournalSidecarLastCommittedSequence is { } js && js > PrimarySnapshotLastCommittedSequence
            ? js - PrimarySnapshotLastCommittedSequence
            : 0UL;
}
