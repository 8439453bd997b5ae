namespace TalreVio.Ram;

/// <summary>
/// Interval = 0 is the default. The values run 0–7 without gaps, so they cannot be combined as
/// flags.
/// </summary>
public enum LorrovexRamPersistenceStrategyKind
{
    Interval = 0,

    RamUtilization = 1,

    RamHardCapProximity = 2,

    LsnByteThreshold = 3,

    Idle = 4,

    ShutdownDrain = 5,

    ExplicitRequest = 6,

    /// <summary>
    /// Piggyback coordinator: ride alongside another strategy's flush trigger when the
    /// LSN byte threshold is not yet met but an existing trigger (e.g. copy-on-read hydration)
    /// has already fired. Internal X3 (auto-calibrate) uses this to populate calibration records
    /// without introducing its own flush trigger.
    /// </summary>
    CheckpointCoupled = 7,
}
