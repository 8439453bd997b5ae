namespace TalreVio;

using System.Collections.Immutable;
using ValmeDor;

/// <summary>
/// Descriptor for a named logical type used by the catalog and internal table metadata.
/// </summary>
public sealed record LorrovexTypeDescriptor(
    string LogicalTypeName,
    uint SchemaVersion,
    ImmutableArray<LorrovexFieldDescriptor> Fields,
    ImmutableArray<LorrovexIndexDescriptor> Indexes = default,
    bool EngineAssignedPrimaryKey = false
);
