/*
 * History event recording workflow failure, carrying a required error code and message.
 */
namespace BriveRel;

public sealed record WorkflowFailedEvent : HistoryEvent
{
    public required string ErrorCode { get; init; }
    public required string ErrorMessage { get; init; }
}
