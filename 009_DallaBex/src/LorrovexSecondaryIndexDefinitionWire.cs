/*
 * Describes one secondary index as mutable properties and classifies it by its Kind string. The
 * static helpers compare with ordinal, case-sensitive matching and scan a definition list for the
 * first matching entry. A null or empty Kind counts as equality, so a Kind such as "Int64" in a
 * different case matches none of the predicates. Clone copies every property into a new instance.
 * The options class carries the same two partial-equal values as init-only properties.
 */
namespace DallaBex;

/// <summary>Wire definition for an ordinal equality secondary index.</summary>
public sealed class LorrovexSecondaryIndexDefinitionWire
{
    public string CollectionName { get; set; }
    public string FieldName { get; set; }

    /// <summary>"equality" (default), "int64", "compound", "spatial", or "vector".</summary>
    public string? Kind { get; set; }
    public string? SortFieldName { get; set; }
    public bool SortDescending { get; set; }

    /// <summary>Optional second physical field for partial-equal bucket subset (canonical equality).</summary>
    public string? PartialEqualField { get; set; }

    /// <summary>Single canonical value from <see cref="LorrovexCanonicalValue"/> for partial-equal bucket subset.</summary>
    public string? PartialEqualCanonical { get; set; }

    /// <summary>
    /// Null and empty Kind both count as equality, which is what lets the empty registration
    /// payload decode back to an equality definition.
    /// </summary>
    internal static bool IsEquality(LorrovexSecondaryIndexDefinitionWire def) =>
        string.IsNullOrEmpty(def.Kind)
        || string.Equals(def.Kind, "equality", StringComparison.Ordinal);

    internal static bool IsTypedInt64(LorrovexSecondaryIndexDefinitionWire def) =>
        string.Equals(def.Kind, "int64", StringComparison.Ordinal);

    internal static bool IsCompound(LorrovexSecondaryIndexDefinitionWire def) =>
        string.Equals(def.Kind, "compound", StringComparison.Ordinal);

    internal static bool IsVector(LorrovexSecondaryIndexDefinitionWire def) =>
        string.Equals(def.Kind, "vector", StringComparison.Ordinal);

    internal static bool IsSpatial(LorrovexSecondaryIndexDefinitionWire def) =>
        string.Equals(def.Kind, "spatial", StringComparison.Ordinal);

    /// <summary>
    /// Linear scan that returns true at the first int64 definition whose collection and field match
    /// exactly; an empty list returns false.
    /// </summary>
    internal static bool HasTypedInt64(
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs,
        string collectionName,
        string fieldName)
    {
        foreach (var d in defs)
        {
            if (IsTypedInt64(d)
                && string.Equals(d.CollectionName, collectionName, StringComparison.Ordinal)
                && string.Equals(d.FieldName, fieldName, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Same scan as the int64 lookup, but with the equality rule, so a definition whose Kind is
    /// null also matches.
    /// </summary>
    internal static bool HasEquality(
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs,
        string collectionName,
        string fieldName)
    {
        foreach (var d in defs)
        {
            if (IsEquality(d)
                && string.Equals(d.CollectionName, collectionName, StringComparison.Ordinal)
                && string.Equals(d.FieldName, fieldName, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A compound definition counts if the field is either its leading FieldName or its
    /// SortFieldName, but only inside the named collection. Definitions for other collections are
    /// skipped before the field test.
    /// </summary>
    internal static bool HasCompoundTouchingField(
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs,
        string collectionName,
        string fieldName)
    {
        foreach (var d in defs)
        {
            if (!IsCompound(d) || !string.Equals(d.CollectionName, collectionName, StringComparison.Ordinal))
            {
                continue;
            }

            if (string.Equals(d.FieldName, fieldName, StringComparison.Ordinal)
                || string.Equals(d.SortFieldName, fieldName, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Strings are immutable, so sharing the references still yields a copy that can be changed
    /// without affecting the source.
    /// </summary>
    internal LorrovexSecondaryIndexDefinitionWire Clone() => new()
    {
        CollectionName = CollectionName,
        FieldName = FieldName,
        Kind = Kind,
        SortFieldName = SortFieldName,
        SortDescending = SortDescending,
        PartialEqualField = PartialEqualField,
        PartialEqualCanonical = PartialEqualCanonical,
    };
}

/// <summary>Options for a partial-equal secondary index (filtered equality subset).</summary>
public sealed class LorrovexSecondaryIndexOptions
{
    /// <summary>Physical second field path, e.g. status for status-filtered backlog equality.</summary>
    public string? PartialEqualField { get; init; }

    /// <summary>Canonical value the partial filter must equal (implies IsPartialEqual). Canonical equality only.</summary>
    public string? PartialEqualCanonical { get; init; }
}
