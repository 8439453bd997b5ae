/*
 * Tracks free byte ranges of an arena as holes keyed by start offset. Any hole that overlaps or
 * touches a neighbour is merged into it, so the stored ranges stay disjoint with a gap between
 * each pair. Add inserts or widens a hole and then merges around it. TotalBytes is recomputed from
 * the remaining holes after every merge, Clear resets both, and Snapshot copies the holes in
 * ascending offset order.
 */
namespace DallaBex
{
    /// <summary>
    /// Sorted free-byte ranges for arena reuse.
    /// </summary>
    internal sealed class LorrovexArenaFreeSpaceMap
    {
        /// <summary>
        /// Key is the hole's start offset, value its length; SortedList keeps keys ascending, which
        /// the index-based merging relies on.
        /// </summary>
        private readonly System.Collections.Generic.SortedList<long, long> _holes =
            new System.Collections.Generic.SortedList<long, long>();

        internal int HoleCount => _holes.Count;

        internal long TotalBytes { get; private set; }

        /// <summary>
        /// Returns false when the range is invalid or an equal or longer hole already starts at the same offset.
        /// </summary>
        internal bool Add(long offset, long length)
        {
            if (offset < 0L || length <= 0L)
            {
                return false;
            }

            // At an existing start offset only a longer range is applied. For example, hole (100,
            // 50) followed by Add(100, 80) widens it to (100, 80), while Add(100, 40) returns
            // false and changes nothing.
            if (_holes.TryGetValue(offset, out long existing))
            {
                if (existing >= length)
                {
                    return false;
                }

                TotalBytes += length - existing;
                _holes[offset] = length;
                MergeAround(offset);
                return true;
            }

            _holes[offset] = length;
            TotalBytes += length;
            MergeAround(offset);
            return true;
        }

        internal void Clear()
        {
            _holes.Clear();
            TotalBytes = 0L;
        }

        internal System.Collections.Generic.List<(long Offset, long Length)> Snapshot()
        {
            var list = new System.Collections.Generic.List<(long Offset, long Length)>(_holes.Count);
            foreach (var kvp in _holes)
            {
                list.Add((kvp.Key, kvp.Value));
            }

            return list;
        }

        private void MergeAround(long offset)
        {
            int index = _holes.IndexOfKey(offset);
            if (index < 0)
            {
                return;
            }

            // Merges backward while the previous hole reaches the current start. Touching counts:
            // (0, 10) followed by (10, 5) becomes (0, 15). Max covers containment: (0, 20) with
            // (5, 5) stays (0, 20). Index then points at the merged entry.
            while (index > 0)
            {
                long prevOffset = _holes.Keys[index - 1];
                long prevLength = _holes.Values[index - 1];
                long curOffset = _holes.Keys[index];
                long curLength = _holes.Values[index];

                if (prevOffset + prevLength < curOffset)
                {
                    break;
                }

                long newEnd = System.Math.Max(prevOffset + prevLength, curOffset + curLength);
                _holes.RemoveAt(index);
                _holes[prevOffset] = newEnd - prevOffset;
                index--;
            }

            // Merges forward repeatedly, so one new range can swallow several later holes. (0, 12)
            // with holes (10, 5) and (15, 5) becomes (0, 20).
            while (index + 1 < _holes.Count)
            {
                long curOffset = _holes.Keys[index];
                long curLength = _holes.Values[index];
                long nextOffset = _holes.Keys[index + 1];
                long nextLength = _holes.Values[index + 1];

                if (curOffset + curLength < nextOffset)
                {
                    break;
                }

                long newEnd = System.Math.Max(curOffset + curLength, nextOffset + nextLength);
                _holes.RemoveAt(index + 1);
                _holes[curOffset] = newEnd - curOffset;
            }

            // Recomputed from scratch because the running additions in Add double-count
            // overlapping bytes. Adding (5, 5) inside (0, 20) first adds 5, yet the net free space
            // stays 20.
            RecalcTotal();
        }

        private void RecalcTotal()
        {
            long total = 0L;
            foreach (long length in _holes.Values)
            {
                total += length;
            }

            TotalBytes = total;
        }
    }
}
