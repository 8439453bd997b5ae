/*
 * Returns the k documents whose stored vector for a collection field has the highest cosine
 * similarity to a query. FindNearest tries a greedy walk over stored neighbour lists when more
 * than NswWalkThreshold of them exist. It keeps the walk's answer only if the walk is full and its
 * best score is at least 0.95. In every other case it falls back to ScanPostings, which scores
 * every posting of matching length in parallel. Both paths return results sorted by descending
 * score and cut to k.
 */
namespace DallaBex;

using System.Collections.Concurrent;
using System.Text;
using System.Threading.Tasks;

/// <summary>Nearest-neighbour search over directory vector postings: walk over stored neighbour lists, parallel brute-force cosine fallback.</summary>
internal static class LorrovexDirectoryVectorSearch
{
    /// <summary>
    /// With 48 or fewer neighbour lists, the full scan is used directly.
    /// </summary>
    internal const int NswWalkThreshold = 48;

    internal static IReadOnlyList<(string Document, float Score)> FindNearest(
        LorrovexPagedBPlusTree tree,
        string collection,
        string field,
        ReadOnlySpan<float> query,
        int k)
    {
        ArgumentNullException.ThrowIfNull(tree);
        if (k <= 0)
            return Array.Empty<(string, float)>();

        // A ReadOnlySpan cannot be captured by the parallel lambda, so the query is copied to an
        // array first.
        var queryCopy = query.ToArray();
        string prefix = LorrovexDocumentDirectory.VectorKey(collection, field, string.Empty);
        string neighborPrefix = LorrovexDocumentDirectory.VectorNeighborKey(collection, field, string.Empty);
        var neighborPairs = tree.RangePairs(neighborPrefix, LorrovexDocumentDirectory.SuccessorPrefix(neighborPrefix), int.MaxValue);
        // Only the first posting in key order is fetched; it becomes the walk's entry point.
        var firstPosting = tree.RangePairs(prefix, LorrovexDocumentDirectory.SuccessorPrefix(prefix), 1);
        // When there are no neighbour lists, population is at most 1, and the walk branch below is
        // skipped anyway.
        int population = neighborPairs.Count > 0 ? neighborPairs.Count : firstPosting.Count;
        if (neighborPairs.Count > 0 && population > NswWalkThreshold)
        {
            IReadOnlyList<(string Document, float Score)> graph = WalkNsw(tree, collection, field, queryCopy, k, neighborPairs, firstPosting);
            // For example, with k = 5, four results, or a top score of 0.9, the walk is discarded
            // and every posting is scanned.
            if (graph.Count >= k && graph[0].Score >= 0.95f)
                return graph;
        }

        return ScanPostings(tree, prefix, queryCopy, k);
    }

    private static IReadOnlyList<(string Document, float Score)> WalkNsw(
        LorrovexPagedBPlusTree tree,
        string collection,
        string field,
        float[] query,
        int k,
        List<(string Key, byte[] Value)> neighborPairs,
        List<(string Key, byte[] Value)> firstPosting)
    {
        string neighborPrefix = LorrovexDocumentDirectory.VectorNeighborKey(collection, field, string.Empty);
        var adjacency = new Dictionary<string, string[]>(neighborPairs.Count, StringComparer.Ordinal);
        foreach ((string nk, byte[] nv) in neighborPairs)
        {
            // Each neighbour value is UTF-8 text of document ids separated by unit separators.
            // Empty values are ignored.
            if (nk.StartsWith(neighborPrefix, StringComparison.Ordinal) && nv.Length != 0)
                adjacency[nk[neighborPrefix.Length..]] = Encoding.UTF8.GetString(nv).Split('\u001F');
        }

        string? entry = null;
        if (firstPosting.Count > 0)
        {
            string prefix = LorrovexDocumentDirectory.VectorKey(collection, field, string.Empty);
            string firstKey = firstPosting[0].Key;
            if (firstKey.StartsWith(prefix, StringComparison.Ordinal))
                entry = firstKey[prefix.Length..];
        }

        // With no first posting, the walk starts from any document that has a neighbour list.
        if (entry == null)
        {
            foreach (string doc in adjacency.Keys)
            {
                entry = doc;
                break;
            }
        }

        if (entry == null)
            return Array.Empty<(string, float)>();

        // The walk visits at most max(8k, 64) documents. For k = 5 that is 64; for k = 10 it is
        // 80.
        int budget = Math.Max(k * 8, 64);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        // PriorityQueue dequeues the lowest priority first. Neighbours are enqueued with the
        // negated score of the document that led to them, so neighbours of better matches are
        // explored first.
        var frontier = new PriorityQueue<string, float>();
        frontier.Enqueue(entry, 0f);
        var results = new List<(string Doc, float Score)>();
        while (frontier.Count > 0 && visited.Count < budget)
        {
            if (!frontier.TryDequeue(out string? doc, out _))
                break;
            // visited.Add runs first, so documents whose vectors are missing or of the wrong
            // length still use up budget.
            if (!visited.Add(doc)
                || !tree.TryGet(LorrovexDocumentDirectory.VectorKey(collection, field, doc), out byte[]? packed)
                || packed == null
                || packed.Length != query.Length * sizeof(float))
                continue;

            float score = LorrovexVectorIndexCatalog.CosinePacked(query, packed);
            results.Add((doc, score));
            if (!adjacency.TryGetValue(doc, out string[]? neighbors))
                continue;
            foreach (string neighbor in neighbors)
            {
                if (neighbor.Length > 0 && !visited.Contains(neighbor))
                    frontier.Enqueue(neighbor, -score);
            }
        }

        // A walk that found fewer than k scorable documents falls back to the full scan.
        if (results.Count < k)
            return ScanPostings(tree, LorrovexDocumentDirectory.VectorKey(collection, field, string.Empty), query, k);

        results.Sort(static (a, b) => b.Score.CompareTo(a.Score));
        if (results.Count > k)
            results.RemoveRange(k, results.Count - k);
        return results;
    }

    private static IReadOnlyList<(string Document, float Score)> ScanPostings(
        LorrovexPagedBPlusTree tree,
        string prefix,
        float[] queryCopy,
        int k)
    {
        var pairs = tree.RangePairs(prefix, LorrovexDocumentDirectory.SuccessorPrefix(prefix), int.MaxValue);
        if (pairs.Count == 0)
            return Array.Empty<(string, float)>();

        // Slots stay null for rows skipped by the prefix or length check, so each index is written
        // once without locking.
        var scored = new (string Doc, float Score)?[pairs.Count];
        Parallel.For(0, pairs.Count, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount) }, i =>
        {
            (string rk, byte[] rv) = pairs[i];
            if (!rk.StartsWith(prefix, StringComparison.Ordinal) || rv.Length != queryCopy.Length * sizeof(float))
                return;
            string dkey = rk[prefix.Length..];
            scored[i] = (dkey, LorrovexVectorIndexCatalog.CosinePacked(queryCopy, rv));
        });

        var ranked = new List<(string Doc, float Score)>();
        foreach ((string Doc, float Score)? slot in scored)
        {
            if (slot is not null)
                ranked.Add(slot.Value);
        }

        // Scores are sorted in descending order; the order among equal scores is not specified.
        ranked.Sort(static (a, b) => b.Score.CompareTo(a.Score));
        if (ranked.Count > k)
            ranked.RemoveRange(k, ranked.Count - k);
        return ranked;
    }
}
