/*
 * Finds the document ids in a collection whose stored bounding box intersects a query box.
 * CollectCandidates gathers key/value pairs from the B+ tree, either per grid cell plus the
 * overflow range, or the whole spatial range when the grid cannot list cells. QueryIntersects then
 * tests each candidate's packed box in parallel and merges the hits sequentially. The merge drops
 * duplicate ids and keeps candidate order.
 */
namespace DallaBex;

using System.Collections.Concurrent;
using System.Threading.Tasks;

/// <summary>Parallel directory bbox search: grid prefixes → filter by decoded box in packed value.</summary>
internal static class LorrovexDirectorySpatialSearch
{
    internal static IReadOnlyList<string> QueryIntersects(LorrovexPagedBPlusTree tree, string collection, LorrovexBoundingBox query)
    {
        ArgumentNullException.ThrowIfNull(tree);

        // A document can appear under several cells and under overflow, so candidates may repeat
        // ids.
        List<(string Key, byte[] Value)> candidates = CollectCandidates(tree, collection, query);
        if (candidates.Count == 0)
            return Array.Empty<string>();

        var hits = new string[candidates.Count];
        var take = new int[candidates.Count];
        // Each iteration writes only its own index in hits and take, so no locking is needed.
        // Parallel.For returns only after every iteration ends, so the loop below sees complete
        // arrays.
        Parallel.For(0, candidates.Count, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount) }, i =>
        {
            (string key, byte[] value) = candidates[i];
            // The document id is the text after the last unit-separator character. Keys without
            // one, and values that are not exactly 32 bytes, are skipped.
            int cut = key.LastIndexOf('\u001F');
            if (cut < 0 || value == null || value.Length != 32)
                return;
            if (!LorrovexDocumentDirectory.UnpackBox(value).Intersects(query))
                return;
            hits[i] = key[(cut + 1)..];
            take[i] = 1;
        });

        // Dedupe document ids while retaining first occurrence order from candidate layout order.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var ordered = new List<string>();
        for (int i = 0; i < candidates.Count; i++)
        {
            // A candidate is kept only if it passed the box test and its id has not been seen, so
            // the first candidate position wins.
            if (take[i] != 1 || !seen.Add(hits[i]!))
                continue;
            ordered.Add(hits[i]!);
        }

        return ordered;
    }

    private static List<(string Key, byte[] Value)> CollectCandidates(LorrovexPagedBPlusTree tree, string collection, LorrovexBoundingBox query)
    {
        var cells = new List<(ushort, ushort)>();
        // When the query cannot be split into grid cells, every spatial row in the collection is
        // scanned instead.
        if (!LorrovexSpatialGrid.TryListCells(query, cells))
        {
            string dirPrefix = LorrovexDocumentDirectory.SpatialKey(collection, string.Empty);
            return tree.RangePairs(dirPrefix, LorrovexDocumentDirectory.SuccessorPrefix(dirPrefix), int.MaxValue);
        }

        var list = new List<(string Key, byte[] Value)>();
        foreach ((ushort row, ushort col) in cells)
        {
            string keyPrefix = "g" + '\u001F' + collection + '\u001F'
                + LorrovexSpatialGrid.CellToken(row, col) + '\u001F';
            // SuccessorPrefix gives the exclusive upper bound, so the range covers exactly the
            // keys that start with keyPrefix.
            list.AddRange(tree.RangePairs(keyPrefix, LorrovexDocumentDirectory.SuccessorPrefix(keyPrefix), int.MaxValue));
        }

        // Overflow rows are always scanned in the cell path, because they sit outside any per-cell
        // range.
        string overflowPrefix = LorrovexDocumentDirectory.SpatialOverflowKey(collection, string.Empty);
        list.AddRange(tree.RangePairs(overflowPrefix, LorrovexDocumentDirectory.SuccessorPrefix(overflowPrefix), int.MaxValue));
        return list;
    }
}
