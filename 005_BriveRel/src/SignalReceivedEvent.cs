namespace BriveRel;

/// <summary>Signal delivered to a running instance.</summary>
public sealed record SignalReceivedEvent : HistoryEvent
{
    public required string SignalName { get; init; }
    /// <summary>
    /// Payload travels as a JSON string, left unparsed inside the event.
    /// </summary>
    public required string PayloadJson { get; init; }
}
