/*
 * Exposes committed changes to replicas and change-feed readers. Journal lines are read back from
 * the volume's journal. When those lines yield no records, the in-memory change-feed ring fills
 * in; RaiseCommitCallbacks feeds that ring through RecordCommittedChanges.
 */
using Robotico.Result;

namespace DallaBex;

public sealed partial class LorrovexDatabase
{
    /// <summary>Journal replication watermark derived from the on-disk sequence footprint.</summary>
    public LorrovexJournalReplicationWatermark? TryGetJournalSequence()
        => LorrovexJournalReplicationWatermark.From(GetOnDiskSequenceFootprint());

    /// <summary>Reads committed journal lines starting at <paramref name="fromSequenceInclusive"/>; empty once disposed.</summary>
    public IReadOnlyList<LorrovexJournalCommitRecord> TryReadJournalCommits(ulong fromSequenceInclusive, int maxEntries)
    {
        // A disposed instance yields an empty list rather than throwing, unlike ReadChanges.
        if (_disposed)
        {
            return Array.Empty<LorrovexJournalCommitRecord>();
        }

        return LorrovexJournalReplicationReader.ReadCommitsFromJournal(_engine.Volume, fromSequenceInclusive, maxEntries);
    }

    /// <summary>Hot observable of committed durable journal lines, built on <see cref="CommittedDurableWrites"/>.</summary>
    public IObservable<LorrovexJournalReplicationCommitNotice> JournalCommits =>
        new Internal.LorrovexJournalCommitObservationObservable(CommittedDurableWrites);

    public IReadOnlyList<LorrovexChangeRecord> ReadChanges(LorrovexChangeCursor cursor, int maxEntries = 256)
    {
        ThrowIfDisposed();
        if (maxEntries <= 0)
        {
            return Array.Empty<LorrovexChangeRecord>();
        }

        // The cursor is exclusive, so a last-seen value of 10 reads from 11. maxEntries limits
        // journal lines, not records, and one line holding several operations yields several
        // records.
        var fromJournal = TryReadJournalCommits(cursor.LastSeenSequence + 1, maxEntries);
        var records = new List<LorrovexChangeRecord>();
        foreach (var line in fromJournal)
        {
            foreach (var op in LorrovexJournalReplicationReader.ParseOperations(line))
            {
                records.Add(new LorrovexChangeRecord(
                    line.Sequence,
                    op.CollectionName,
                    op.DocumentId,
                    op.Kind));
            }
        }

        if (records.Count == 0)
        {
            // In-memory sequencing survives compaction and can outrun the rewritten journal.
            records.AddRange(_changeFeed.ReadAfter(cursor.LastSeenSequence, maxEntries));
        }

        return records;
    }

    /// <summary>
    /// The state's persisted change feed is passed along with the operations.
    /// </summary>
    internal void RecordCommittedChanges(ulong sequence, IReadOnlyList<LorrovexWriteOperation> operations)
        => _changeFeed.Record(sequence, operations, _engine.Live.State.ChangeFeed);
}
