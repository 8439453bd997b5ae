namespace TalreVio.Ram;

/// <summary>
/// In-memory carrier of a RAM persistence-strategy row.
/// </summary>
public sealed record LorrovexRamPersistenceStrategy(
    LorrovexRamPersistenceStrategyKind Kind,
    ushort Priority,
    bool Enabled,
    LorrovexRamPersistenceStrategyParameters Parameters);

/// <summary>
/// Nullable scalar trigger knobs of a persistence strategy.
/// </summary>
public sealed record LorrovexRamPersistenceStrategyParameters(
    TimeSpan? IntervalPeriod = null,
    double? RamUtilizationTriggerFraction = null,
    long? UnpersistedBytesThreshold = null,
    TimeSpan? IdleQuietPeriod = null,
    double? HardCapProximityFraction = null);
