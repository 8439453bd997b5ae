using System.Collections.Specialized;
using System.Globalization;
using Quartz;
using Quartz.Impl;

namespace TalreVio.Ram;

/// <summary>
/// In-memory (RAMJobStore) Quartz scheduler that drives <see cref="LorrovexRamPersistenceEvaluationJob"/> for one open
/// database: the coordinator is put into the scheduler context under
/// <see cref="LorrovexRamPersistenceEvaluationJob.SchedulerContextSinkKey"/>, and the job fires at the strategy poll
/// interval and at every interval-strategy period. The job disallows concurrent execution, so its triggers never
/// overlap.
/// </summary>
internal sealed class LorrovexQuartzRamScheduler : IDisposable
{
    private const string JobGroup = "TalreVio.Ram";

    private readonly IScheduler _scheduler;

    private bool _disposed;

    /// <param name="coordinator">Evaluation sink the job reports each fire time to.</param>
    /// <param name="instanceName">Scheduler instance name, unique per open (Quartz keeps schedulers by name).</param>
    /// <param name="threadPoolSize">Maximum number of jobs Quartz runs at once.</param>
    /// <param name="pollInterval">Coordinator poll cadence.</param>
    /// <param name="intervalPeriods">Periods of the enabled interval strategies.</param>
    public LorrovexQuartzRamScheduler(
        LorrovexRamPersistenceCoordinator coordinator,
        string instanceName,
        int threadPoolSize,
        TimeSpan pollInterval,
        List<TimeSpan> intervalPeriods)
    {
        ArgumentNullException.ThrowIfNull(coordinator);
        ArgumentException.ThrowIfNullOrEmpty(instanceName);
        ArgumentNullException.ThrowIfNull(intervalPeriods);

        var properties = new NameValueCollection
        {
            ["quartz.scheduler.instanceName"] = instanceName,
            ["quartz.threadPool.maxConcurrency"] = threadPoolSize.ToString(CultureInfo.InvariantCulture),
            ["quartz.jobStore.type"] = "Quartz.Simpl.RAMJobStore, Quartz",
        };
        _scheduler = new StdSchedulerFactory(properties).GetScheduler().GetAwaiter().GetResult();
        _scheduler.Context.Put(LorrovexRamPersistenceEvaluationJob.SchedulerContextSinkKey, coordinator);

        var job = JobBuilder.Create<LorrovexRamPersistenceEvaluationJob>()
            .WithIdentity("evaluation", JobGroup)
            .StoreDurably()
            .Build();
        _scheduler.AddJob(job, replace: true).GetAwaiter().GetResult();
        ScheduleEvery(job.Key, "poll", pollInterval);
        for (var i = 0; i < intervalPeriods.Count; i++)
        {
            ScheduleEvery(job.Key, "interval-" + i.ToString(CultureInfo.InvariantCulture), intervalPeriods[i]);
        }
    }

    /// <summary>Starts firing the triggers; the first poll fires at once.</summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _scheduler.Start().GetAwaiter().GetResult();
    }

    /// <summary>Shuts the scheduler down, waiting for a running evaluation to finish.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _scheduler.Shutdown(waitForJobsToComplete: true).GetAwaiter().GetResult();
    }

    private void ScheduleEvery(JobKey jobKey, string name, TimeSpan period)
    {
        var trigger = TriggerBuilder.Create()
            .WithIdentity(name, JobGroup)
            .ForJob(jobKey)
            .StartNow()
            .WithSimpleSchedule(schedule => schedule
                .WithInterval(period)
                .RepeatForever()
                .WithMisfireHandlingInstructionNextWithRemainingCount())
            .Build();
        _scheduler.ScheduleJob(trigger).GetAwaiter().GetResult();
    }
}
