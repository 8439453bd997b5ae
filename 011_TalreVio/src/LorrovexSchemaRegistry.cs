using System.Collections.Immutable;

namespace TalreVio;

/// <summary>
/// Ordered set of logical types (for example the <c>Db</c> reference assembly authoring surface).
/// </summary>
public sealed record LorrovexSchemaRegistry(ImmutableArray<LorrovexTypeDescriptor> Types);
