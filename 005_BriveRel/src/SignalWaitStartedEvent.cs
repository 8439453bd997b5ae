namespace BriveRel;

/// <summary>Emitted when entering a signal wait.</summary>
public sealed record SignalWaitStartedEvent : HistoryEvent
{
    /// <summary>
    /// Matched by name against a later SignalReceivedEvent for the same signal.
    /// </summary>
    public required string SignalName { get; init; }
}
