namespace TalreVio;

/// <summary>
/// Bounds the work of an incremental vacuum pass.
/// </summary>
public sealed record LorrovexIncrementalVacuumOptions(
    int MaxRowsPerCall = 256);
