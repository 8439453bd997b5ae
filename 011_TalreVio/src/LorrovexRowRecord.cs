using System.Collections.Immutable;
using ValmeDor;

namespace TalreVio;

/// <summary>
/// Logical row materialized from <c>SlabV1</c> storage (logical type name + cell values).
/// </summary>
public sealed record LorrovexRowRecord(
    string LogicalTypeName,
    ImmutableArray<LorrovexCellValue> Cells)
{
    /// <summary>
    /// Builds a row from an Int32-only assembly (must match the number of fields in the logical type when used with a registry).
    /// </summary>
    public static LorrovexRowRecord FromInt32Columns(string logicalTypeName, ImmutableArray<int> int32Values)
    {
        // One Int32 cell per input value in the same order; the count is not checked against any
        // logical type here.
        ImmutableArray<LorrovexCellValue>.Builder builder = ImmutableArray.CreateBuilder<LorrovexCellValue>(int32Values.Length);
        foreach (int v in int32Values)
        {
            builder.Add(LorrovexCellValue.Int32(v));
        }

        return new LorrovexRowRecord(logicalTypeName, builder.ToImmutable());
    }
}
