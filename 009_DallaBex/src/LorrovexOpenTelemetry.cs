#nullable enable

namespace DallaBex;

/// <summary>Structured summary of the most recent successful engine open (facts already known to the in-memory state; pair with <see cref="LorrovexPersistenceInstrumentingView"/> for chain byte footprints).</summary>
/// <param name="DatabaseFilePath">Path that was successfully opened (not necessarily the resolved absolute path).</param>
/// <param name="JournalSidecarPresentAtOpen">True when a non-empty <c>.lorrovexj</c> sidecar contributed at least one fully decoded commit during recovery (proxy for crash / interrupted-write recovery).</param>
/// <param name="JournalCommitsReplayed">Count of committed journal lines applied from the on-disk sidecar during recovery (0 when not applicable).</param>
/// <param name="SnapshotRewrittenAfterJournalReplay">True when at least one committed journal line was replayed and the snapshot file was rewritten to durable bytes.</param>
/// <param name="JournalSequenceAheadOfPrimaryBeforeReplay">Committed sequence on the primary snapshot before replaying the journal tail.</param>
/// <param name="IndexMaterialization">How the secondary-index structure was obtained during open (<see cref="LorrovexIndexMaterializationKind.NotApplicable"/> when indexes are disabled).</param>
public readonly record struct LorrovexOpenTelemetry(
    string DatabaseFilePath,
    bool JournalSidecarPresentAtOpen,
    int JournalCommitsReplayed,
    bool SnapshotRewrittenAfterJournalReplay,
    ulong JournalSequenceAheadOfPrimaryBeforeReplay,
    LorrovexIndexMaterializationKind IndexMaterialization = LorrovexIndexMaterializationKind.NotApplicable);
