namespace DallaBex;

/// <summary>Last replication watermark: high point present on disk plus live in-memory commit.</summary>
public readonly record struct LorrovexJournalReplicationWatermark(
    ulong PrimarySnapshotLastCommittedSequence,
    ulong? JournalSidecarLastCommittedSequence,
    ulong LiveLastCommittedSequence)
{
    /// <summary>Capture a replication watermark from an inspected on-disk footprint.</summary>
    public static LorrovexJournalReplicationWatermark From(LorrovexOnDiskSequenceFootprint footprint) =>
        new(
            footprint.PrimarySnapshotLastCommittedSequence,
            footprint.JournalSidecarLastCommittedSequence,
            footprint.LiveLastCommittedSequence);
}
