/*
 * Finds the single field flagged as primary key in a type descriptor. It scans the fields in order
 * and fails with a message when no field or more than one field carries the flag.
 */
namespace ValmeDor;

/// <summary>Small helpers for table-shape validation.</summary>
internal static class LorrovexTypeDescriptorExtensions
{
    /// <summary>Resolves the single declared primary-key ordinal.</summary>
    internal static bool TryGetPrimaryKeyOrdinal(
        this LorrovexTypeDescriptor type,
        out ushort pkOrdinal,
        out string error)
    {
        pkOrdinal = 0;
        error = null!;
        var found = -1;

        for (var i = 0; i < type.Fields.Length; i++)
        {
            if ((type.Fields[i].Flags & LorrovexFieldFlags.PrimaryKey) == 0)
                continue;

            // A second flagged field fails at once and leaves pkOrdinal at 0. For example, flags
            // on fields 1 and 3 fail when the scan reaches index 3.
            if (found >= 0)
            {
                error = "Multiple primary key fields are not supported.";
                return false;
            }

            found = i;
        }

        if (found < 0)
        {
            error = "No primary key field (LorrovexFieldFlags.PrimaryKey) declared.";
            return false;
        }

        pkOrdinal = (ushort)found;
        return true;
    }
}
