/*
 * Enums naming projected field types and query plan identifiers; each zero member is the default.
 */
using System;

namespace DallaBex;

public enum LorrovexProjectedFieldKind
{
    Int64 = 0,

    Boolean,

    String,
}

public enum LorrovexQueryPlanId
{
    LegacyMaterializeSort = 0,

    TypedInt64OrderedScan,

    CompoundOrderedScan,

    EqualityIndexScan,
}
