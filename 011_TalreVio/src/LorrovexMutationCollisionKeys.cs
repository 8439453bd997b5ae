/*
 * Tracks (logical type name, primary key bytes) pairs for detecting mutation collisions, matching
 * keys by content so separately allocated arrays with equal bytes collide. Create builds the set
 * with the private comparer that Add and Contains depend on.
 */
namespace TalreVio;

/// <summary>
/// Composite key for mutation collision detection: logical type name and root logical-type primary key.
/// </summary>
internal static class LorrovexMutationCollisionKeys
{
    internal static HashSet<(string LogicalTypeName, byte[] PrimaryKeyBytes)> Create(int capacity)
    {
        return new HashSet<(string, byte[])>(capacity, Comparer.Instance);
    }

    internal static void Add(HashSet<(string LogicalTypeName, byte[] PrimaryKeyBytes)> set, string logicalTypeName,
        byte[] primaryKeyBytes)
    {
        set.Add((logicalTypeName, primaryKeyBytes));
    }

    internal static bool Contains(HashSet<(string LogicalTypeName, byte[] PrimaryKeyBytes)> set, string logicalTypeName,
        byte[] primaryKeyBytes)
    {
        return set.Contains((logicalTypeName, primaryKeyBytes));
    }

    /// <summary>
    /// Names compare ordinally and key arrays byte by byte. The hash combines an ordinal name hash
    /// with every key byte, so equal pairs hash equally. A key array must not change while in a
    /// set, or its stored hash no longer matches.
    /// </summary>
    private sealed class Comparer : IEqualityComparer<(string LogicalTypeName, byte[] PrimaryKeyBytes)>
    {
        internal static readonly Comparer Instance = new();

        public bool Equals((string LogicalTypeName, byte[] PrimaryKeyBytes) x,
            (string LogicalTypeName, byte[] PrimaryKeyBytes) y)
        {
            return string.Equals(x.LogicalTypeName, y.LogicalTypeName, StringComparison.Ordinal) &&
                   x.PrimaryKeyBytes.AsSpan().SequenceEqual(y.PrimaryKeyBytes);
        }

        public int GetHashCode((string LogicalTypeName, byte[] PrimaryKeyBytes) obj)
        {
            var hash = new HashCode();
            hash.Add(obj.LogicalTypeName, StringComparer.Ordinal);
            hash.AddBytes(obj.PrimaryKeyBytes);
            return hash.ToHashCode();
        }
    }
}
