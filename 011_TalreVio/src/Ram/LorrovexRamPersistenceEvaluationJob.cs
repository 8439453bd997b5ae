using Quartz;

namespace TalreVio.Ram;

/// <summary>
/// Quartz job that passes each fire time to the evaluation sink registered in the scheduler context.
/// </summary>
[DisallowConcurrentExecution]
public sealed class LorrovexRamPersistenceEvaluationJob : IJob
{
    /// <summary>
    /// Whoever registers the sink must use this exact key in the scheduler context.
    /// </summary>
    public const string SchedulerContextSinkKey = "TalreVio.Ram.ILorrovexRamPersistenceEvaluationSink";

    public Task Execute(IJobExecutionContext context)
    {
        // A missing key or a value of another type skips the tick silently rather than failing the
        // job.
        if (context.Scheduler.Context[SchedulerContextSinkKey] is ILorrovexRamPersistenceEvaluationSink sink)
        {
            sink.OnEvaluationTick(context.FireTimeUtc);
        }

        return Task.CompletedTask;
    }
}
