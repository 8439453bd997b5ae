/*
 * Maps byte-sequence keys to integer row indices through buckets keyed by a length-seeded hash,
 * and compares full bytes inside each bucket to resolve collisions. Set copies a new key into its
 * own array or overwrites the row index of an equal key, so each distinct key appears at most
 * once. Lookup and single-key removal hash the key the same way, while bulk removal scans every
 * bucket by row index.
 */
using System.Runtime.CompilerServices;

namespace TalreVio;

/// <summary>
/// Hash bucket map from encoded block-sized primary key slots to append-only row indices.
/// </summary>
internal sealed class LorrovexPrimaryKeyRowIndexMap
{
    private readonly struct Entry
    {
        public readonly byte[] Key;
        public readonly int RowIndex;
        public Entry(byte[] key, int rowIndex)
        {
            Key = key;
            RowIndex = rowIndex;
        }
    }

    private readonly Dictionary<int, List<Entry>> _buckets = new();

    public void Clear() => _buckets.Clear();

    public void Set(ReadOnlySpan<byte> key, int rowIndex)
    {
        var hash = ComputeHash(key);
        if (!_buckets.TryGetValue(hash, out var bucket))
        {
            bucket = new List<Entry>();
            _buckets[hash] = bucket;
        }

        for (var i = 0; i < bucket.Count; i++)
        {
            if (key.SequenceEqual(bucket[i].Key))
            {
                // Keeps the stored key and replaces only the index: setting one key to 3, then 7,
                // leaves a single entry holding 7.
                bucket[i] = new Entry(bucket[i].Key, rowIndex);
                return;
            }
        }

        // ToArray copies the span, so the stored key no longer depends on the caller's buffer.
        bucket.Add(new Entry(key.ToArray(), rowIndex));
    }

    public bool TryGetValue(ReadOnlySpan<byte> key, out int rowIndex)
    {
        // The output is -1 whenever the key is absent.
        rowIndex = -1;
        if (!_buckets.TryGetValue(ComputeHash(key), out var bucket))
            return false;
        for (var i = 0; i < bucket.Count; i++)
        {
            if (key.SequenceEqual(bucket[i].Key))
            {
                rowIndex = bucket[i].RowIndex;
                return true;
            }
        }
        return false;
    }

    public void Remove(ReadOnlySpan<byte> key)
    {
        if (!_buckets.TryGetValue(ComputeHash(key), out var bucket))
            return;
        for (var i = bucket.Count - 1; i >= 0; i--)
        {
            if (key.SequenceEqual(bucket[i].Key))
            {
                bucket.RemoveAt(i);
                break;
            }
        }

        // Empty buckets are dropped so that only hashes with at least one key remain stored.
        if (bucket.Count == 0)
            _buckets.Remove(ComputeHash(key));
    }

    public void RemoveByRowIndices(HashSet<int> rowIndicesToRemove)
    {
        if (rowIndicesToRemove.Count == 0)
            return;

        // Hashes are removed after the loop because changing a Dictionary during enumeration
        // invalidates its enumerator.
        var emptyHashes = new List<int>();
        foreach (var kvp in _buckets)
        {
            var bucket = kvp.Value;
            // Walking backwards keeps indices valid after RemoveAt, and every matching entry is
            // removed.
            for (var i = bucket.Count - 1; i >= 0; i--)
            {
                if (rowIndicesToRemove.Contains(bucket[i].RowIndex))
                    bucket.RemoveAt(i);
            }

            if (bucket.Count == 0)
                emptyHashes.Add(kvp.Key);
        }

        foreach (var hash in emptyHashes)
            _buckets.Remove(hash);
    }

    public void RemoveByContiguousRowIndexRange(int rangeStart, int rangeCount)
    {
        if (rangeCount <= 0)
            return;

        // The end is exclusive: start 10 with count 3 removes indices 10, 11 and 12.
        var rangeEndExclusive = rangeStart + rangeCount;
        var emptyHashes = new List<int>();
        foreach (var kvp in _buckets)
        {
            var bucket = kvp.Value;
            for (var i = bucket.Count - 1; i >= 0; i--)
            {
                var rowIndex = bucket[i].RowIndex;
                if (rowIndex >= rangeStart && rowIndex < rangeEndExclusive)
                    bucket.RemoveAt(i);
            }

            if (bucket.Count == 0)
                emptyHashes.Add(kvp.Key);
        }

        foreach (var hash in emptyHashes)
            _buckets.Remove(hash);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int ComputeHash(ReadOnlySpan<byte> key)
    {
        // HashCode.Combine is seeded randomly per process, so these hashes are not stable across
        // runs.
        var hash = key.Length;
        for (var i = 0; i < key.Length; i++)
            hash = HashCode.Combine(hash, key[i]);
        return hash;
    }
}
