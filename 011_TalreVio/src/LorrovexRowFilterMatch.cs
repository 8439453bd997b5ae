/*
 * Checks an equality filter against a logical type's fields and then tests it against one row's
 * cells. Both methods find the field by a linear scan for the first entry whose Ordinal equals the
 * filter's ordinal. Matching then indexes the cells by that field's position in Fields, not by the
 * ordinal value. Validation reports errors as Result codes, while matching just returns false for
 * an unknown ordinal or a short row.
 */
using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;
using ValmeDor;

namespace TalreVio;

internal static class LorrovexRowFilterMatch
{
    internal static Result TryValidateFilterAgainstSchema(LorrovexTypeDescriptor type, LorrovexRowFilterSpec filter)
    {
        LorrovexFieldDescriptor? field = null;
        for (int i = 0; i < type.Fields.Length; i++)
        {
            if (type.Fields[i].Ordinal != filter.FieldOrdinal)
            {
                continue;
            }

            field = type.Fields[i];
            break;
        }

        if (field is null)
        {
            return Result.Error(new SimpleError("Unknown field ordinal for logical type.", "MDB_FIELD_ORDINAL"));
        }

        if (filter.Value.WireType != field.WireType)
        {
            return Result.Error(new SimpleError("Filter value wire kind does not match the field.", "MDB_PREDICATE_WIRE"));
        }

        // The wire-type check runs first, so a NULL filter value must still carry the field's wire
        // type or it fails with MDB_PREDICATE_WIRE.
        if (filter.Value.IsNull && !field.Flags.HasFlag(LorrovexFieldFlags.Nullable))
        {
            return Result.Error(new SimpleError("Filter compares SQL NULL to a non-nullable column.", "MDB_PREDICATE_NULL"));
        }

        return Result.Success();
    }

    internal static bool MatchesFieldEquality(
        LorrovexTypeDescriptor type,
        ImmutableArray<LorrovexCellValue> cells,
        LorrovexRowFilterSpec filter)
    {
        int fieldIndex = -1;
        for (int i = 0; i < type.Fields.Length; i++)
        {
            if (type.Fields[i].Ordinal != filter.FieldOrdinal)
            {
                continue;
            }

            fieldIndex = i;
            break;
        }

        // For example, with three fields and a two-element cells array, a match on the third field
        // has index 2, which is out of range, so this returns false.
        if (fieldIndex < 0 || fieldIndex >= cells.Length)
        {
            return false;
        }

        return cells[fieldIndex].Equals(filter.Value);
    }
}
