using System.Runtime.CompilerServices;
using ValmeDor;
using Robotico.Result;

namespace TalreVio;

/// <summary>Ordering for committed rows inside a logical type (hot materialized cell mode).</summary>
public static class LorrovexCellSort
{
    /// <summary>
    /// Compares two cells of the same supported primitive wire type.
    /// Callers should ensure neither operand is null. Returns an error for unsupported wire types.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Result<int> TryCompareNonNullKey(
        ValmeDorType wireType,
        in LorrovexCellValue a,
        in LorrovexCellValue b)
    {
        // Forwards to the wire-layer comparer of the same name, so engine-side sorting and
        // wire-level ordering always agree; unsupported types surface as an error result.
        return ValmeDor.LorrovexCellSort.TryCompareNonNullKey(wireType, in a, in b);
    }
}
