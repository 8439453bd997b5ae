using System;

namespace TalreVio.Ram
{
    /// <summary>
    /// Bundle published from <see cref="LorrovexRamPersistenceCoordinator"/> to RAM persistence workers: reason bits, merge priority, WAL pressure snapshot, unpersisted volatile frame span, and optional merge deadline. <see cref="ReasonMask"/> may be zero. <see cref="MinContributingPriority"/> is <see cref="ushort.MaxValue"/> when no contributing strategy established priority.
    /// </summary>
    public readonly record struct LorrovexRamPersistenceFlushPlan(
        ulong ReasonMask,
        ushort MinContributingPriority,
        long WalUnpersistedByteSpanMinInclusive,
        long WalUnpersistedByteSpanMaxInclusive,
        // WAL volatile frame sequence range inclusive; 0/0 when no frame is unpersisted.
        ulong WalVolatileFrameSequenceMinInclusive,
        ulong WalVolatileFrameSequenceMaxInclusive,
        DateTimeOffset? DeadlineUtc)
    {
        /// <summary>Plan with no reason bits and no contributing priority.</summary>
        public static LorrovexRamPersistenceFlushPlan Empty { get; } = new(
            ReasonMask: 0UL,
            MinContributingPriority: ushort.MaxValue,
            WalUnpersistedByteSpanMinInclusive: 0L,
            WalUnpersistedByteSpanMaxInclusive: 0L,
            WalVolatileFrameSequenceMinInclusive: 0UL,
            WalVolatileFrameSequenceMaxInclusive: 0UL,
            DeadlineUtc: null);

        /// <summary>Convenience predicate equivalent to any non-zero reason bit.</summary>
        public bool HasWork => ReasonMask != 0UL;
    }

    /// <summary>Bit assignment matching <see cref="LorrovexRamPersistenceStrategyKind"/> ordinals.</summary>
    public static class LorrovexRamPersistenceFlushReasonMask
    {
        /// <summary>Returns <c>1UL &lt;&lt; (int)kind</c> assuming storage kind ordinals align with <see cref="LorrovexRamPersistenceStrategyKind"/>.</summary>
        public static ulong ForKind(LorrovexRamPersistenceStrategyKind kind)
        {
            // For example, a kind with ordinal 3 maps to bit value 8.
            return 1UL << (int)kind;
        }
    }
}
