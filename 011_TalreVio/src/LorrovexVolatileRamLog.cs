/*
 * Tracks appended WAL payload entries in memory. Each entry gets a rising sequence and adds to a
 * byte total, until AcknowledgeThrough drops every entry up to a given sequence and subtracts
 * their bytes.
 */
using System;
using System.Collections.Generic;
using TalreVio.Wal;

namespace TalreVio;

internal sealed class LorrovexVolatileRamLog
{
    internal readonly record struct Entry(ulong Sequence, LorrovexWalPayloadKind Kind, int PayloadBytes);

    private readonly List<Entry> _entries = new();
    /// <summary>
    /// Sequences start at 1, so a HighWaterInclusive of 0 means nothing has been appended.
    /// </summary>
    private ulong _nextSequence = 1;
    private long _accountedBytes;

    internal ulong HighWaterInclusive { get; private set; }

    internal long AccountedBytes => _accountedBytes;

    internal int PendingEntryCount => _entries.Count;

    internal ulong Append(LorrovexWalPayloadKind kind, int payloadBytes)
    {
        var seq = _nextSequence++;
        HighWaterInclusive = seq;
        _entries.Add(new Entry(seq, kind, payloadBytes));
        // Each entry costs 24 bytes plus its payload, so a 100-byte payload adds 124.
        _accountedBytes += 24L + payloadBytes;
        return seq;
    }

    internal void AcknowledgeThrough(ulong throughInclusive)
    {
        var removed = 0;
        // Entries are stored in ascending sequence order, so the scan stops at the first one
        // beyond the bound.
        for (var i = 0; i < _entries.Count; i++)
        {
            if (_entries[i].Sequence > throughInclusive)
                break;
            removed++;
        }

        if (removed == 0)
            return;

        long ackBytes = 0;
        for (var i = 0; i < removed; i++)
            ackBytes += 24L + _entries[i].PayloadBytes;

        _entries.RemoveRange(0, removed);
        _accountedBytes = Math.Max(0, _accountedBytes - ackBytes);
    }
}
