using System.Threading.Channels;

namespace BriveRel.Runtime;

public static class WorkflowChannelFactory
{
    // 256 default: enough to absorb a burst without unbounded growth. Used for the
    // engine-owned projection-write channel; the activity dispatch channel is supplied by the caller.
    public const int DefaultCapacity = 256;

    /// <summary>
    /// Wait mode makes writers await free space instead of dropping items, so a stalled reader
    /// back-pressures the command path once 256 items are buffered.
    /// </summary>
    public static Channel<T> CreateBounded<T>() => Channel.CreateBounded<T>(new BoundedChannelOptions(DefaultCapacity)
    {
        FullMode = BoundedChannelFullMode.Wait,
        SingleReader = false,
        SingleWriter = false,
    });
}
