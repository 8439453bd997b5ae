/*
 * Runs a vacuum callback on a fixed interval from a background loop until disposed. Start creates
 * a PeriodicTimer and launches the loop without awaiting it. Dispose sets a stop flag and disposes
 * the timer, which ends any pending wait.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DallaBex;

/// <summary>
/// Optional periodic TTL vacuum driven by a background timer.
/// </summary>
internal sealed class LorrovexTtlBackgroundSweep : IDisposable
{
    private PeriodicTimer? _timer;
    private int _stop;

    internal void Start(TimeSpan interval, Func<int> vacuum)
    {
        ArgumentNullException.ThrowIfNull(vacuum);

        // A zero or negative interval leaves the sweep off and creates no timer.
        if (interval <= TimeSpan.Zero)
        {
            return;
        }

        _timer = new PeriodicTimer(interval);
        _ = RunAsync(vacuum);
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref _stop, 1);
        _timer?.Dispose();
        _timer = null;
    }

    private async Task RunAsync(Func<int> vacuum)
    {
        try
        {
            // The loop ends when the stop flag is set, when the timer field is cleared, or when
            // WaitForNextTickAsync returns false after the timer is disposed. The vacuum's return
            // value is ignored.
            while (Volatile.Read(ref _stop) == 0 && _timer is { } timer && await timer.WaitForNextTickAsync().ConfigureAwait(false))
            {
                vacuum();
            }
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
