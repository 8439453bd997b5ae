/*
 * Resolves index keys from a row's cells, optionally by following a JSON path into a JSON UTF-8
 * cell, and checks whether an equality seek's bindings line up with the leading fields of an
 * index.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using ValmeDor;
using Robotico.Result;

namespace TalreVio.Index;

internal static class LorrovexIndexKeyResolver
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool TryResolve(
        ImmutableArray<LorrovexCellValue> cells,
        int cellIndex,
        string? jsonPath,
        out LorrovexCellValue key)
    {
        key = default;
        // The unsigned cast also rejects negative indices.
        if ((uint)cellIndex >= (uint)cells.Length)
        {
            return false;
        }

        LorrovexCellValue rootCell = cells[cellIndex];
        // A null or empty path means the whole cell is the key.
        if (string.IsNullOrEmpty(jsonPath))
        {
            key = rootCell;
            return true;
        }

        if (rootCell.IsNull || rootCell.WireType != ValmeDorType.JsonUtf8)
        {
            return false;
        }

        // The path is compiled on every call, and a path that fails to compile yields no key.
        Result<string[]> compiled = LorrovexJsonPathKeyExtractor.TryCompile(jsonPath);
        if (!compiled.IsSuccess(out string[]? pathSegments, out _))
        {
            return false;
        }

        return LorrovexJsonPathKeyExtractor.TryExtract(rootCell.GetJsonUtf8String(), pathSegments!, out key);
    }

    /// <summary>
    /// Null and empty count as the same path; anything else is compared ordinally.
    /// </summary>
    internal static bool PathsEqual(string? left, string? right)
    {
        if (string.IsNullOrEmpty(left))
        {
            return string.IsNullOrEmpty(right);
        }

        return string.Equals(left, right, StringComparison.Ordinal);
    }

    /// <summary>
    /// True only if there are at least as many fields as bindings and each binding matches the
    /// index field at the same position by ordinal; a binding without a path matches any field
    /// path. Empty or default arrays give false.
    /// </summary>
    internal static bool IndexPrefixMatchesSeek(
        ImmutableArray<LorrovexIndexSortField> indexFields,
        ImmutableArray<LorrovexIndexEqualityBinding> equalityPrefix)
    {
        if (indexFields.IsDefaultOrEmpty
            || equalityPrefix.IsDefaultOrEmpty
            || indexFields.Length < equalityPrefix.Length)
        {
            return false;
        }

        for (int i = 0; i < equalityPrefix.Length; i++)
        {
            LorrovexIndexSortField field = indexFields[i];
            LorrovexIndexEqualityBinding binding = equalityPrefix[i];
            if (field.FieldOrdinal != binding.FieldOrdinal)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(binding.JsonPath) && !PathsEqual(field.JsonPath, binding.JsonPath))
            {
                return false;
            }
        }

        return true;
    }
}
