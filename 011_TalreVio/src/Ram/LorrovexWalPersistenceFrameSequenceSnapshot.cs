namespace TalreVio.Ram;

/// <summary>
/// Immutable snapshot of WAL frame cursors.
/// <para>
/// <b>VolatileCommitFrameHighWaterInclusive</b> — last WAL frame sequence committed in RAM,
/// equal to <c>walNextFrameSequenceExclusive - 1</c> at snapshot time (0 when nothing exists).
/// </para>
/// <para>
/// <b>DurableOsFlushedFrameInclusive</b> — last WAL frame sequence whose bytes were confirmed OS-durable.
/// </para>
/// <para>
/// <b>UnpersistedWalFrameCount</b> — saturating difference between the high-water cursor and durable floor; ZERO means nothing
/// is awaiting OS-durable WAL.
/// </para>
/// </summary>
public readonly record struct LorrovexWalPersistenceFrameSequenceSnapshot(
    ulong VolatileCommitFrameHighWaterInclusive,
    ulong DurableOsFlushedFrameInclusive)
{
    /// <summary>
    /// Count of committed WAL frames that have not yet been covered by the durable OS flush cursor.
    /// </summary>
    public ulong UnpersistedWalFrameCount =>
        VolatileCommitFrameHighWaterInclusive > DurableOsFlushedFrameInclusive
            ? VolatileCommitFrameHighWaterInclusive - DurableOsFlushedFrameInclusive
            : 0UL;

    /// <summary>
    /// Conservative lower bound on bytes pinned by unflushed WAL headers — frame lag multiplied by the minimum header width.
    /// </summary>
    public long UnpersistedWalFrameHeaderByteFloor =>
        UnpersistedWalFrameHeaderByteFloorFromWalFrameLag(UnpersistedWalFrameCount);

    /// <summary>
    /// Converts appender cursor fields (<c>NextWalFrameSequenceExclusive</c> / <c>LastOsFlushedWalFrameSequenceInclusive</c>) into
    /// high-water minus durable floor.
    /// </summary>
    public static ulong UnpersistedWalFrameCountFromAppenderState(
        ulong walNextFrameSequenceExclusive,
        ulong walLastOsFlushedWalFrameSequenceInclusive)
    {
        // The next-frame cursor is exclusive, so the last committed frame is one less; a cursor of
        // 0 means nothing was written and maps to 0 rather than wrapping.
        ulong highWater = walNextFrameSequenceExclusive > 0UL
            ? walNextFrameSequenceExclusive - 1UL
            : 0UL;

        // Saturates at zero when the durable cursor has reached or passed the high-water mark;
        // e.g. next=11, flushed=7 gives high-water 10 and a lag of 3.
        return highWater <= walLastOsFlushedWalFrameSequenceInclusive
            ? 0UL
            : highWater - walLastOsFlushedWalFrameSequenceInclusive;
    }

    /// <summary>
    /// Calls <see cref="UnpersistedWalFrameCountFromAppenderState" /> and applies the same saturating header floor as
    /// <see cref="UnpersistedWalFrameHeaderByteFloorFromWalFrameLag" />.
    /// </summary>
    public static long UnpersistedWalFrameHeaderByteFloorFromAppenderState(
        ulong walNextFrameSequenceExclusive,
        ulong walLastOsFlushedWalFrameSequenceInclusive)
    {
        // Shares the same saturating floor, so both entry points agree for the same lag.
        return UnpersistedWalFrameHeaderByteFloorFromWalFrameLag(
            UnpersistedWalFrameCountFromAppenderState(walNextFrameSequenceExclusive, walLastOsFlushedWalFrameSequenceInclusive));
    }

    /// <summary>
    /// Multiplies frame lag by the minimum WAL header width with saturating arithmetic so the result
    /// never wraps.
    /// </summary>
    public static long UnpersistedWalFrameHeaderByteFloorFromWalFrameLag(ulong unpersistedWalFrameCount)
    {
        // No lag means nothing is pinned, so the floor is 0.
        if (unpersistedWalFrameCount == 0UL)
        {
            return 0L;
        }

        // Minimum header width per frame, so the result is a lower bound and not an exact size.
        const long perFrameLowerBound = 24L;
        // Caps the frame lag so lag times 24 stays within long.MaxValue; any larger lag saturates
        // instead of overflowing.
        ulong maxFrameLagSaturated = (ulong)(long.MaxValue / Math.Max(1L, perFrameLowerBound));

        ulong saturatedFrameLag = Math.Min(unpersistedWalFrameCount, maxFrameLagSaturated);

        // The cap keeps this multiplication in range, so the checked conversion never throws; e.g.
        // a lag of 3 gives 72 bytes.
        return checked((long)saturatedFrameLag * perFrameLowerBound);
    }
}
