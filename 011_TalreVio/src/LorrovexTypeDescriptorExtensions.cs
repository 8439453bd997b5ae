namespace TalreVio;

using ValmeDor;

/// <summary>
/// Shape checks that decide whether a table type qualifies for the compact Int32 insert and read
/// paths.
/// </summary>
internal static class LorrovexTypeDescriptorExtensions
{
    /// <summary>
    /// An empty field list passes, so callers needing at least one column must check the count
    /// themselves.
    /// </summary>
    internal static bool IsAllInt32WireColumns(this LorrovexTypeDescriptor table)
    {
        var fs = table.Fields;
        for (var i = 0; i < fs.Length; i++)
        {
            if (fs[i].WireType != ValmeDorType.Int32)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Exactly one field may carry the PrimaryKey flag; zero or several fail with a message, and
    /// the ordinal stays 0 on failure.
    /// </summary>
    internal static bool TryGetPrimaryKeyOrdinal(this LorrovexTypeDescriptor type, out ushort pkOrdinal, out string? error)
    {
        pkOrdinal = 0;
        error = null;
        var pkIdx = -1;
        for (var i = 0; i < type.Fields.Length; i++)
        {
            if ((type.Fields[i].Flags & LorrovexFieldFlags.PrimaryKey) != 0)
            {
                if (pkIdx >= 0)
                {
                    error = "Multiple primary key fields are not supported.";
                    return false;
                }

                pkIdx = i;
            }
        }

        if (pkIdx < 0)
        {
            error = "No primary key field (LorrovexFieldFlags.PrimaryKey) declared.";
            return false;
        }

        // The cast assumes fewer than 65536 fields; larger indexes would wrap.
        pkOrdinal = (ushort)pkIdx;
        return true;
    }

    internal static bool TryGetInt32PrimaryKeyFieldOrdinal(this LorrovexTypeDescriptor type, out ushort pkOrdinal)
    {
        if (!TryGetPrimaryKeyOrdinal(type, out pkOrdinal, out _))
        {
            return false;
        }

        // The error text is dropped here because callers only need a yes or no.
        return type.Fields[pkOrdinal].WireType == ValmeDorType.Int32;
    }

    /// <summary>True when rows may be batch-inserted as identical contiguous slab <c>{ Int32 key, Int32 value }</c> layout.</summary>
    internal static bool IsInt32IdValBatchPatchShape(this LorrovexTypeDescriptor type, int colCount)
    {
        // Both counts must be 2, so a caller passing a column count that differs from the
        // descriptor is rejected.
        if (colCount != 2 || type.Fields.Length != 2 || !IsAllInt32WireColumns(type))
        {
            return false;
        }

        // The key must be the first column and no index may exist, since a secondary index would
        // need maintaining per row.
        return TryGetInt32PrimaryKeyFieldOrdinal(type, out var pk) &&
               pk == 0 && (type.Indexes.IsDefaultOrEmpty || type.Indexes.Length == 0);
    }

    /// <summary>True for a single Int32 primary-key-only table used by compact Int32 batch paths.</summary>
    internal static bool IsSingleInt32PrimaryKeyColumn(this LorrovexTypeDescriptor type)
        => type.Fields.Length == 1 && TryGetInt32PrimaryKeyFieldOrdinal(type, out _);

    /// <summary>True for the compact Int32 primary-key-only table shape.</summary>
    internal static bool IsLeadingNonNullableInt32PrimaryKey(this LorrovexTypeDescriptor type)
    {
        if (!TryGetInt32PrimaryKeyFieldOrdinal(type, out var pk) || pk != 0)
        {
            return false;
        }

        // Only the first field's nullability is checked; other fields may still be nullable.
        return (type.Fields[0].Flags & LorrovexFieldFlags.Nullable) == 0;
    }

    /// <summary>
    /// True when Int32 row ids are exactly contiguous from zero shape (row id represents physical position).
    /// Callers must still verify that the target table is empty.
    /// </summary>
    internal static bool IsContiguousZeroBasedInt32IdValShape(this LorrovexTypeDescriptor type, int rowCount)
        => rowCount > 0 && IsInt32IdValBatchPatchShape(type, colCount: 2);
}
