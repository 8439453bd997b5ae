using System.Diagnostics;
using System.Diagnostics.Metrics;
using BriveRel.Runtime.Internal;

namespace BriveRel.Runtime;

// Subscribes to the runtime observables and exposes instance counts and tick activity
// through a Meter and an ActivitySource.
public sealed class OpenTelemetryWorkflowInstrumentation : IDisposable
{
    /// <summary>
    /// Shared with any listener that subscribes by the source name "BriveRel"; the Meter below uses
    /// the same name so tracing and metrics can be enabled together.
    /// </summary>
    public static readonly ActivitySource ActivitySource = new ActivitySource("BriveRel");

    private readonly Meter _meter;
    private readonly UpDownCounter<long> _instancesByStatus;
    private readonly Histogram<double> _tickDurationMs;
    private readonly List<IDisposable> _subscriptions = new();
    private long _reportedActiveInstances;
    private bool _disposed;

    public OpenTelemetryWorkflowInstrumentation(IWorkflowRuntimeObservables observables)
    {
        ArgumentNullException.ThrowIfNull(observables);
        _meter = new Meter("BriveRel");
        // Every state change adds one to its status; health reports move the "active" series to
        // the reported active count.
        _instancesByStatus = _meter.CreateUpDownCounter<long>("briverel.instances");
        _tickDurationMs = _meter.CreateHistogram<double>("briverel.tick.duration_ms");

        // Each subscription is kept so Dispose can detach it; without that the observables would
        // keep this instance and its Meter reachable.
        _subscriptions.Add(observables.InstanceStateChanged.Subscribe(new ActionObserver<InstanceStateChanged>(OnInstanceStateChanged)));
        _subscriptions.Add(observables.CommandAccepted.Subscribe(new ActionObserver<CommandAccepted>(OnCommandAccepted)));
        _subscriptions.Add(observables.EngineHealth.Subscribe(new ActionObserver<EngineHealth>(OnEngineHealth)));
    }

    /// <summary>
    /// Idempotent: a second call returns before touching already disposed subscriptions or the
    /// Meter.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        foreach (var subscription in _subscriptions)
        {
            subscription.Dispose();
        }

        // Disposed after the subscriptions so no callback records into a Meter that is already
        // gone.
        _meter.Dispose();
    }

    private void OnInstanceStateChanged(InstanceStateChanged notice)
    {
        // One increment per transition, tagged with the new status, so the series reads as
        // transitions into each status.
        _instancesByStatus.Add(1, new KeyValuePair<string, object?>("status", notice.Status.ToString()));
    }

    // Only Tick commands get an activity span.
    private void OnCommandAccepted(CommandAccepted notice)
    {
        // Ordinal match on the kind name; any other casing or spelling produces no span and no
        // duration sample.
        if (!string.Equals(notice.CommandKind, "Tick", StringComparison.Ordinal))
        {
            return;
        }

        // Returns null when nothing listens to the source, hence the null-conditional tag calls.
        using var activity = ActivitySource.StartActivity("briverel.tick", ActivityKind.Internal);
        activity?.SetTag("briverel.instance_id", notice.InstanceId.Value);
        activity?.SetTag("briverel.revision", notice.Revision);

        // Always records zero: the span starts and ends inside this callback, so no real tick
        // duration is available here.
        _tickDurationMs.Record(0d);
    }

    private void OnEngineHealth(EngineHealth health)
    {
        // Adds the change since the last report, tagged "active", so the series shows the latest
        // active count rather than the sum of all reports.
        _instancesByStatus.Add(health.ActiveInstanceCount - Interlocked.Exchange(ref _reportedActiveInstances, health.ActiveInstanceCount), new KeyValuePair<string, object?>("status", "active"));
    }
}
