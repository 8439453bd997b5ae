namespace TalreVio.Ram;

/// <summary>
/// Hook for Quartz evaluation cadence and writer idle observations; <see cref="LorrovexRamPersistenceEvaluationJob"/> calls <see cref="OnEvaluationTick"/>.
/// </summary>
internal interface ILorrovexRamPersistenceEvaluationSink
{
    /// <summary>
    /// Receives the trigger's scheduled fire time in UTC, not the wall-clock time of execution.
    /// </summary>
    void OnEvaluationTick(DateTimeOffset utcNow);

    void NotifyVolatileCommitted();

    void NotifyWriterActivityUtc(DateTimeOffset utcNow);
}
