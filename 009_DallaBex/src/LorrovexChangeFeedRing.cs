/*
 * Keeps a bounded, lock-guarded list of change records, one per write operation, tagged with its
 * commit sequence. Hydrate reloads saved records, Record appends a commit's records to the ring
 * and to the caller's persisted list, and ReadAfter returns records newer than a sequence;
 * trimming drops the oldest.
 */
using System.Collections.Concurrent;

namespace DallaBex;

internal sealed class LorrovexChangeFeedRing
{
    /// <summary>
    /// Limit applied both to the ring and to the persisted list.
    /// </summary>
    internal const int Capacity = 4096;

    private readonly List<LorrovexChangeRecord> _ring = new();
    private readonly Lock _gate = new();

    internal void Hydrate(IReadOnlyList<LorrovexChangeRecord> persisted)
    {
        if (persisted.Count == 0)
            return;

        using var _ = _gate.EnterScope();
        _ring.AddRange(persisted);
        Trim(_ring);
    }

    internal void Record(
        ulong sequence,
        IReadOnlyList<LorrovexWriteOperation> operations,
        List<LorrovexChangeRecord> persisted)
    {
        if (operations.Count == 0)
            return;

        using var _ = _gate.EnterScope();
        foreach (var op in operations)
        {
            var entry = new LorrovexChangeRecord(sequence, op.CollectionName, op.DocumentId, op.Kind);
            _ring.Add(entry);
            // Each record also goes to the caller's list, which is trimmed here under the ring's
            // lock.
            persisted.Add(entry);
        }

        Trim(_ring);
        Trim(persisted);
    }

    internal IReadOnlyList<LorrovexChangeRecord> ReadAfter(ulong lastSeenSequence, int maxEntries)
    {
        using var _ = _gate.EnterScope();
        var entries = new List<LorrovexChangeRecord>();
        foreach (var entry in _ring)
        {
            if (entry.Sequence <= lastSeenSequence)
                continue;
            // The check runs only between sequences, so a commit is returned whole, and a maxEntries
            // of 0 or less still returns the first commit when there is one.
            if (entries.Count >= maxEntries && entries.Count > 0 && entries[^1].Sequence != entry.Sequence)
                break;
            entries.Add(entry);
        }

        return entries;
    }

    /// <summary>
    /// Removes from the front so the newest remain: 4,100 records lose their first 4.
    /// </summary>
    private static void Trim(List<LorrovexChangeRecord> list)
    {
        if (list.Count > Capacity)
            list.RemoveRange(0, list.Count - Capacity);
    }
}
