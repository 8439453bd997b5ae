using System;
using ValmeDor;

namespace TalreVio;

/// <summary>
/// Range predicate on the first indexed key component (Stream C2). Secondary key components are not range-bounded in v1.
/// </summary>
public readonly record struct LorrovexIndexRangeBound(
    ushort FieldOrdinal,
    LorrovexCellValue? MinInclusive,
    LorrovexCellValue? MaxExclusive);
