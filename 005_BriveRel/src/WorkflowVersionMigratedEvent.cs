using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriveRel;

/// <summary>
/// Records that a live instance was rebound from one workflow template version to another.
/// </summary>
public sealed record WorkflowVersionMigratedEvent : HistoryEvent
{
    /// <summary>The previous workflow template version.</summary>
    public required int FromVersion { get; init; }

    /// <summary>The new workflow template version.</summary>
    public required int ToVersion { get; init; }
}
