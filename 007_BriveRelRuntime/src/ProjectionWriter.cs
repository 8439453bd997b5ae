using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using BriveRel.Persistence;

namespace BriveRel.Runtime;

// The engine writes `ProjectionWrite`, this service upserts the `Task` record.
// Kept on a separate service so the engine command path does not wait on projection I/O.
public sealed record ProjectionWrite(WorkflowTaskRecord TaskRecord);

/// <summary>
/// Only one of these should read a given channel; each message is consumed by a single reader.
/// </summary>
public sealed class ProjectionWriterService : BackgroundService
{
    private readonly ChannelReader<ProjectionWrite> _reader;
    private readonly ITaskStore _taskStore;

    public ProjectionWriterService(ChannelReader<ProjectionWrite> reader, ITaskStore taskStore)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(taskStore);
        _reader = reader;
        _taskStore = taskStore;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Ends when the channel completes or the stopping token is cancelled; an upsert that
        // throws ends the loop and later writes stay queued.
        await foreach (var msg in _reader.ReadAllAsync(stoppingToken).ConfigureAwait(false))
        {
            await _taskStore.UpsertAsync(msg.TaskRecord, stoppingToken).ConfigureAwait(false);
        }
    }

    // Drain on shutdown so writes already queued in the channel are not lost to the race
    // with cancellation of the read loop.
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Waits for the read loop to stop first, so the drain below never competes with it for
        // messages.
        await base.StopAsync(cancellationToken).ConfigureAwait(false);

        // TryRead takes only what is already buffered and never waits for more writers.
        while (_reader.TryRead(out var msg))
        {
            // Uses the shutdown token, so a hard shutdown deadline can abandon the rest of the
            // drain.
            await _taskStore.UpsertAsync(msg.TaskRecord, cancellationToken).ConfigureAwait(false);
        }
    }
}
