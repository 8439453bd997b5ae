namespace DallaBex;

/// <summary>Timing of a completed checkpoint.</summary>
/// <param name="Duration">Total checkpoint duration.</param>
public readonly record struct LorrovexCheckpointTelemetry(TimeSpan Duration);
