/*
 * Immutable workflow definition: schema version, metadata, string-keyed activities and a root
 * control-flow node.
 */
using System.Collections.Generic;

namespace BriveRel;

public sealed record WorkflowDefinition(
    string SchemaVersion,
    WorkflowMetadata Metadata,
    IReadOnlyDictionary<string, ActivityDefinition> Activities,
    ControlFlowNode Root)
{
    public const string CurrentSchemaVersion = "1.0.0";
}
