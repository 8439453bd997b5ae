using System.Collections.Immutable;

namespace ValmeDor;

/// <summary>Canonical introspection shape for a Lorrovex table or record layout.</summary>
public sealed record LorrovexTypeDescriptor(
    string LogicalTypeName,
    uint SchemaVersion,
    ImmutableArray<LorrovexFieldDescriptor> Fields,
    bool EngineAssignedPrimaryKey = false);
