/*
 * Checks that the engine's observables report every state change and activity phase of a run, and
 * that OpenTelemetryWorkflowInstrumentation turns those notices into spans on the "BriveRel"
 * ActivitySource and long measurements on the "BriveRel" meter. Each test registers its listeners
 * before creating the instrumentation and before starting a workflow, so the first tick's spans
 * and measurements are not missed. Recorder, defined with the runtime job tests, collects the
 * observable notices.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using BriveRel.Sdk.CSharp;
using static BriveRel.Runtime.Tests.RuntimeHost;

namespace BriveRel.Runtime.Tests;

public class ObservationTests
{
    [Fact]
    public async Task Observables_report_each_step_and_feed_the_open_telemetry_instrumentation()
    {
        var host = new RuntimeHost();
        var states = new Recorder<InstanceStateChanged>();
        var activities = new Recorder<ActivityLifecycle>();
        using var stateSubscription = host.Engine.Observables.InstanceStateChanged.Subscribe(states);
        using var activitySubscription = host.Engine.Observables.ActivityLifecycle.Subscribe(activities);
        var spans = new List<Activity>();
        // Sampling every span with AllData makes the source create and record spans, and tags
        // become readable. Spans are collected on stop under a lock because they may stop on other
        // threads.
        using var spanListener = new ActivityListener
        {
            ShouldListenTo = source => source.Name == "BriveRel",
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllData,
            ActivityStopped = span => { lock (spans) spans.Add(span); },
        };
        ActivitySource.AddActivityListener(spanListener);
        var statuses = new List<string?>();
        using var meterListener = new MeterListener
        {
            InstrumentPublished = (instrument, listener) =>
            {
                // Only instruments from the "BriveRel" meter are turned on, so measurements from
                // other meters in the process never reach the callbacks.
                if (instrument.Meter.Name == "BriveRel") listener.EnableMeasurementEvents(instrument);
            },
        };
        // Only the first tag of each measurement is kept, read as the status string.
        meterListener.SetMeasurementEventCallback<long>((_, _, tags, _) => { lock (statuses) statuses.Add(tags[0].Value as string); });
        meterListener.Start();
        // The instrumentation subscribes to the same observables as the recorders, so both see one
        // run.
        using var instrumentation = new OpenTelemetryWorkflowInstrumentation(host.Engine.Observables);

        var id = await host.StartAsync(Workflow.Define("single", 1).Sequence(s => s.Activity<Charge>()).Build());
        Ok(await host.Engine.CompleteActivityAsync(Tenant, id, host.NextDispatch().InvocationId, "{}"));

        // One activity gives three Running notices before Completed, one for each revision from 1
        // to 4.
        Assert.Equal([WorkflowInstanceStatus.Running, WorkflowInstanceStatus.Running, WorkflowInstanceStatus.Running, WorkflowInstanceStatus.Completed],
            states.Items.Select(s => s.Status));
        Assert.Equal([1L, 2L, 3L, 4L], states.Items.Select(s => s.Revision));
        Assert.Equal(["Scheduled", "Completed"], activities.Items.Select(a => a.Phase));
        // The test expects exactly two tick spans tagged with this instance's id, matching its two
        // engine calls: the start and the completion.
        lock (spans)
            Assert.Equal(2, spans.Count(s => s.OperationName == "briverel.tick" && (string?)s.GetTagItem("briverel.instance_id") == id.Value));
        lock (statuses)
            Assert.Contains("Completed", statuses);
    }

    [Fact]
    public async Task The_active_instance_count_stays_at_the_count_however_often_health_is_reported()
    {
        var host = new RuntimeHost();
        long active = 0;
        using var meterListener = new MeterListener
        {
            InstrumentPublished = (instrument, listener) =>
            {
                if (instrument.Meter.Name == "BriveRel") listener.EnableMeasurementEvents(instrument);
            },
        };
        // Values whose first tag is "active" are summed, so increments and decrements cancel and
        // the total is the net count.
        meterListener.SetMeasurementEventCallback<long>((_, value, tags, _) => { if (tags[0].Value as string == "active") Interlocked.Add(ref active, value); });
        meterListener.Start();
        using var instrumentation = new OpenTelemetryWorkflowInstrumentation(host.Engine.Observables);

        var id = await host.StartAsync(Workflow.Define("pair", 1).Sequence(s => s.Activity<Charge>().Activity<Ship>()).Build());
        Ok(await host.Engine.CompleteActivityAsync(Tenant, id, host.NextDispatch().InvocationId, "{}"));

        // After Charge completes, Ship is still pending, so one instance is active and the net sum
        // must be 1.
        Assert.Equal(1L, Interlocked.Read(ref active));
    }
}
