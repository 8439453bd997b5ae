/*
 * Keeps an in-memory set of fixed-length float vectors for each collection and field, keyed by
 * document id, and answers cosine-similarity nearest-neighbour queries over them. Documents enter
 * through IndexDocument, which reads the vector out of the document's UTF-8 JSON, and leave
 * through RemoveDocument; both optionally mirror the change into a LorrovexDocumentDirectory. Once
 * a lane holds more than 48 vectors, it builds a navigable small-world graph with about 8 links
 * per node and keeps it current, and FindNearest then walks that graph instead of scoring every
 * vector. Lanes are saved and restored with Export and Import or reloaded with
 * HydrateFromDirectory, and a restored lane with no saved neighbour lists has its graph rebuilt.
 */
using System.Buffers.Binary;

namespace DallaBex;

internal sealed class LorrovexVectorIndexCatalog
{
    /// <summary>
    /// One lane per collection and field pair, keyed by LaneKey; every method that needs the names
    /// back splits the key at its first U+001F separator.
    /// </summary>
    private readonly Dictionary<string, VectorLane> _lanes = new(StringComparer.Ordinal);

    internal static string LaneKey(string collectionName, string fieldName) =>
        $"{collectionName}\u001F{fieldName}";

    /// <summary>
    /// Counts only the vectors held in memory across all lanes; vectors that exist only in the
    /// directory are not counted.
    /// </summary>
    internal int RamVectorCount
    {
        get
        {
            var n = 0;
            foreach (var lane in _lanes.Values)
                n += lane.ById.Count;
            return n;
        }
    }

    /// <summary>
    /// Validates 1..4096 and then replaces any lane already under this key with an empty one, so
    /// registering again drops that lane's vectors and graph until they are indexed, imported or
    /// hydrated again.
    /// </summary>
    internal void Register(string collectionName, string fieldName, int dimensions)
    {
        if (dimensions is <= 0 or > 4096)
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "Vector dimensions must be between 1 and 4096.");

        _lanes[LaneKey(collectionName, fieldName)] = new VectorLane(dimensions);
    }

    /// <summary>
    /// True only when the lane exists and was registered with exactly this dimension count; a lane
    /// of another size reports false.
    /// </summary>
    internal bool HasLane(string collectionName, string fieldName, int dimensions)
    {
        return _lanes.TryGetValue(LaneKey(collectionName, fieldName), out var lane) &&
               lane.Dimensions == dimensions;
    }

    /// <summary>
    /// Visits every lane whose collection part equals collectionName ordinally, so the document is
    /// removed from all of its vector fields in one call.
    /// </summary>
    internal void RemoveDocument(string collectionName, string documentId,
        LorrovexDocumentDirectory? directory = null)
    {
        foreach (var (key, lane) in _lanes)
        {
            var collectionEnd = key.IndexOf('\u001F');
            if (collectionEnd < 0) continue;
            if (!key.AsSpan(0, collectionEnd).SequenceEqual(collectionName.AsSpan()))
                continue;

            var fieldName = key[(collectionEnd + 1)..];
            directory?.UnindexVector(collectionName, fieldName, documentId);
            lane.ById.Remove(documentId);
            // Removes the document's own adjacency list, then strips the document from the lists
            // of the nodes it pointed to. A document that was never linked, for example while the
            // lane was below the threshold, stops here.
            if (!lane.Neighbors.Remove(documentId, out var outEdges)) continue;
            foreach (var neighbor in outEdges)
            {
                if (!lane.Neighbors.TryGetValue(neighbor, out var backLinks))
                    continue;
                backLinks.Remove(documentId);
            }
        }
    }

    /// <summary>
    /// Indexes into every lane of the collection whose field holds a float array of exactly the
    /// lane's dimension count. Lanes where the field is absent or does not parse are skipped, so a
    /// document can land in only some lanes. An id that is already present has its vector
    /// overwritten.
    /// </summary>
    internal void IndexDocument(string collectionName, string documentId,
        ReadOnlySpan<byte> utf8, LorrovexDocumentDirectory? directory = null)
    {
        foreach (var (key, lane) in _lanes)
        {
            var collectionEnd = key.IndexOf('\u001F');
            if (collectionEnd < 0) continue;
            if (!key.AsSpan(0, collectionEnd).SequenceEqual(collectionName.AsSpan()))
                continue;

            var fieldName = key[(collectionEnd + 1)..];
            if (!LorrovexUtf8JsonFieldAccess.TryReadFloatArray(
                    utf8, fieldName, lane.Dimensions, out var vector) || vector is null)
                continue;

            directory?.IndexVector(collectionName, fieldName, documentId, vector);

            // Captured before linking: if the graph was empty before and is non-empty afterwards,
            // LinkNsw has just rebuilt the whole graph.
            var graphWasEmpty = lane.Neighbors.Count == 0;
            lane.ById[documentId] = vector;
            LinkNsw(lane, documentId, vector);
            if (directory is not null && lane.Neighbors.Count > 0)
            {
                // Example: the 49th vector pushes the lane past the threshold of 48, RebuildNsw
                // links all 49 nodes, and every node's list is persisted because all of them are
                // new.
                if (graphWasEmpty)
                {
                    foreach (var id in lane.Neighbors.Keys)
                        PersistDocumentNeighbors(directory, collectionName, fieldName, lane, id);
                }
                else
                {
                    // In the incremental case only the new node's list and the lists of its chosen
                    // neighbours changed, because ConnectToNearest added back-links to those.
                    PersistDocumentNeighbors(directory, collectionName, fieldName, lane, documentId);
                    if (lane.Neighbors.TryGetValue(documentId, out var linked))
                        foreach (var nbr in linked)
                            PersistDocumentNeighbors(directory, collectionName, fieldName, lane, nbr);
                }
            }
        }
    }

    internal IReadOnlyList<(string DocumentId, float Score)> FindNearest(
        string collectionName,
        string fieldName,
        ReadOnlySpan<float> query,
        int k,
        LorrovexDocumentDirectory? directory = null)
    {
        var key = LaneKey(collectionName, fieldName);
        if (!_lanes.TryGetValue(key, out var lane))
        {
            // An unregistered lane is answered only by the directory. When k is zero or less, or
            // there is no directory, the result is empty.
            if (k > 0 && directory is not null)
                return directory.FindNearestVectors(collectionName, fieldName, query, k);
            return Array.Empty<(string, float)>();
        }

        // This check comes before the k check, so a wrong-length query throws even when k would
        // make the result empty.
        if (query.Length != lane.Dimensions)
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "Query vector length must match the registered dimensions.");

        var queryArray = query.ToArray();
        if (k <= 0)
            return Array.Empty<(string, float)>();

        // With 48 or fewer vectors every vector is scored, and above that the graph walk is used.
        // An empty RAM lane, such as one that was registered but never hydrated, defers to the
        // directory.
        if (lane.ById.Count > 0)
        {
            if (lane.ById.Count > VectorLane.NswThreshold)
                return NswNearest(lane, queryArray, k);

            return BruteForceNearest(lane, queryArray, k);
        }

        if (directory is not null)
            return directory.FindNearestVectors(collectionName, fieldName, query, k);

        return Array.Empty<(string, float)>();
    }

    /// <summary>
    /// Reloads each registered lane from the directory, replacing its in-memory vectors and graph.
    /// Lanes that were not registered beforehand are not created.
    /// </summary>
    internal void HydrateFromDirectory(LorrovexDocumentDirectory directory)
    {
        ArgumentNullException.ThrowIfNull(directory);
        foreach (var (key, lane) in _lanes)
        {
            var collectionEnd = key.IndexOf('\u001F');
            if (collectionEnd < 0)
                continue;
            var collectionName = key[..collectionEnd];
            var fieldName = key[(collectionEnd + 1)..];
            var ramOnly = directory.CollectVectorPostings(
                collectionName,
                fieldName,
                lane.Dimensions);
            lane.ById.Clear();
            lane.Neighbors.Clear();
            var anyPersistedNeighbors = false;
            foreach (var (docId, vector, neighborIds) in ramOnly)
            {
                lane.ById[docId] = vector;
                if (neighborIds.Length > 0)
                {
                    lane.Neighbors[docId] = neighborIds.ToList();
                    anyPersistedNeighbors = true;
                }
            }

            // Saved neighbour lists are used as they are. The graph is rebuilt only when none were
            // saved, and the rebuild does nothing at 48 vectors or fewer.
            if (!anyPersistedNeighbors)
                RebuildNsw(lane);
        }
    }

    internal static float Cosine(float[] a, float[] b) =>
        Cosine(a.AsSpan(), b.AsSpan());

    /// <summary>
    /// Returns 0 for mismatched lengths or a zero-norm vector instead of dividing by zero. Products
    /// are float and are summed in double. Example: [1,0] against [1,1] gives 1 / (1 × √2) ≈
    /// 0.7071.
    /// </summary>
    internal static float Cosine(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        if (a.Length != b.Length)
            return 0f;

        double dot = 0, normA = 0, normB = 0;
        for (var i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            normA += a[i] * a[i];
            normB += b[i] * b[i];
        }

        if (normA == 0 || normB == 0)
            return 0f;

        return (float)(dot / (Math.Sqrt(normA) * Math.Sqrt(normB)));
    }

    /// <summary>
    /// Works like Cosine, but reads the second vector from raw bytes as consecutive little-endian
    /// floats. The byte length must be exactly four per query element, e.g. 12 bytes for a
    /// 3-dimension query, or the score is 0.
    /// </summary>
    internal static float CosinePacked(ReadOnlySpan<float> query, ReadOnlySpan<byte> packed)
    {
        if (packed.Length != query.Length * sizeof(float))
            return 0f;

        double dot = 0, normA = 0, normB = 0;
        for (var i = 0; i < query.Length; i++)
        {
            var b = BinaryPrimitives.ReadSingleLittleEndian(
                packed[(i * sizeof(float))..]);
            var a = query[i];
            dot += a * b;
            normA += a * a;
            normB += b * b;
        }

        if (normA == 0 || normB == 0)
            return 0f;

        return (float)(dot / (Math.Sqrt(normA) * Math.Sqrt(normB)));
    }

    /// <summary>
    /// Appends one wire lane per registered lane. Each posting carries its vector and, when
    /// present, its neighbour list, so Import can restore the graph without rebuilding it.
    /// </summary>
    internal void Export(List<LorrovexIndexCatalogSidecarWire.VectorLane> dest)
    {
        foreach (var (key, lane) in _lanes)
        {
            var collectionEnd = key.IndexOf('\u001F');
            if (collectionEnd < 0)
                continue;
            var vectorLane = new LorrovexIndexCatalogSidecarWire.VectorLane
            {
                CollectionName = key[..collectionEnd],
                FieldName = key[(collectionEnd + 1)..],
                Dimensions = lane.Dimensions
            };
            foreach (var (documentId, values) in lane.ById)
            {
                var posting = new LorrovexIndexCatalogSidecarWire.VectorPosting
                {
                    DocumentId = documentId,
                    Values = values
                };
                if (lane.Neighbors.TryGetValue(documentId, out var nbr))
                    posting.NeighborIds.AddRange(nbr);
                vectorLane.Postings.Add(posting);
            }

            dest.Add(vectorLane);
        }
    }

    /// <summary>
    /// Clears all lanes first, so the input fully replaces the catalog. Lanes with empty names or
    /// non-positive dimensions are skipped. A lane over 4096 dimensions makes Register throw, and
    /// the lanes before it stay loaded.
    /// </summary>
    internal void Import(IReadOnlyList<LorrovexIndexCatalogSidecarWire.VectorLane> lanes)
    {
        _lanes.Clear();
        foreach (var vectorLane in lanes)
        {
            if (string.IsNullOrEmpty(vectorLane.CollectionName) ||
                string.IsNullOrEmpty(vectorLane.FieldName) ||
                vectorLane.Dimensions <= 0)
                continue;
            Register(vectorLane.CollectionName, vectorLane.FieldName, vectorLane.Dimensions);
            var lane = _lanes[LaneKey(vectorLane.CollectionName, vectorLane.FieldName)];
            var anyPersistedNeighbors = false;
            foreach (var posting in vectorLane.Postings)
            {
                // Postings whose vector length does not match the lane are dropped instead of
                // failing the import.
                if (string.IsNullOrEmpty(posting.DocumentId) ||
                    posting.Values.Length != lane.Dimensions)
                    continue;
                lane.ById[posting.DocumentId] = posting.Values;
                if (posting.NeighborIds.Count > 0)
                {
                    lane.Neighbors[posting.DocumentId] = posting.NeighborIds.ToList();
                    anyPersistedNeighbors = true;
                }
            }

            if (!anyPersistedNeighbors)
                RebuildNsw(lane);
        }
    }

    internal IReadOnlyList<(string CollectionName, string FieldName, int Dimensions)>
        RegisteredLanes()
    {
        var dest = new List<(string, string, int)>();
        foreach (var (key, lane) in _lanes)
        {
            var collectionEnd = key.IndexOf('\u001F');
            if (collectionEnd < 0)
                continue;
            dest.Add((
                key[..collectionEnd],
                key[(collectionEnd + 1)..],
                lane.Dimensions));
        }

        return dest;
    }

    /// <summary>
    /// Scores a snapshot of the lane in parallel, with each task writing only its own slot of the
    /// array. It then sorts by descending score and keeps the first k; equal scores come out in no
    /// fixed order.
    /// </summary>
    private static IReadOnlyList<(string DocumentId, float Score)> BruteForceNearest(
        VectorLane lane,
        float[] query,
        int k)
    {
        var snapshot = lane.ById.ToList();
        var scored = new (string DocumentId, float Score)[snapshot.Count];
        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = Environment.ProcessorCount
        };
        Parallel.For(0, snapshot.Count, parallelOptions, i =>
        {
            scored[i] = (snapshot[i].Key, Cosine(query, snapshot[i].Value));
        });

        Array.Sort(scored, static (a, b) => b.Score.CompareTo(a.Score));
        var take = Math.Min(k, scored.Length);
        var dest = new List<(string DocumentId, float Score)>(take);
        for (var i = 0; i < take; i++)
            dest.Add(scored[i]);

        return dest;
    }

    /// <summary>
    /// Starts from the first key of the adjacency map, or of the vectors when no node has links,
    /// and explores reachable nodes, scoring each one it visits.
    /// </summary>
    private static IReadOnlyList<(string DocumentId, float Score)> NswNearest(
        VectorLane lane,
        float[] query,
        int k)
    {
        string? seed = null;
        foreach (var id in lane.Neighbors.Keys)
        {
            seed = id;
            break;
        }

        if (seed is null)
            foreach (var id in lane.ById.Keys)
            {
                seed = id;
                break;
            }

        if (seed is null)
            return Array.Empty<(string, float)>();

        // Sets the visit budget to at least 32 nodes or four per requested result, e.g. k=5 gives
        // 32 and k=20 gives 80.
        var ef = Math.Max(k * 4, 32);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var frontier = new PriorityQueue<string, float>();
        // Every entry is queued with priority 0, so visit order is not ranked by score; ranking
        // happens only after the walk.
        frontier.Enqueue(seed, 0f);
        var scored = new List<(string DocumentId, float Score)>();

        while (frontier.Count > 0 && visited.Count < ef)
        {
            if (!frontier.TryDequeue(out var current, out _))
                break;

            if (!visited.Add(current))
                continue;

            if (!lane.ById.TryGetValue(current, out var vector))
                continue;

            var score = Cosine(query, vector);
            scored.Add((current, score));
            if (!lane.Neighbors.TryGetValue(current, out var nbrs))
                continue;
            foreach (var nbr in nbrs)
                if (!visited.Contains(nbr))
                    frontier.Enqueue(nbr, 0f);
        }

        // A walk that scores fewer than k nodes, for example when the seed's component is small,
        // falls back to scoring every vector.
        if (scored.Count < k)
            return BruteForceNearest(lane, query, k);

        scored.Sort(static (a, b) => b.Score.CompareTo(a.Score));
        if (scored.Count > k)
            scored.RemoveRange(k, scored.Count - k);

        return scored;
    }

    private static void PersistDocumentNeighbors(
        LorrovexDocumentDirectory directory,
        string collectionName,
        string field,
        VectorLane lane,
        string documentId)
    {
        // A node without an adjacency list writes nothing.
        if (lane.Neighbors.TryGetValue(documentId, out var ids))
            directory.IndexVectorNeighbors(
                collectionName,
                field,
                documentId,
                ids);
    }

    /// <summary>
    /// No graph exists while the lane holds 48 vectors or fewer. The first insertion past that
    /// builds the graph for all nodes, and later insertions link only the new node.
    /// </summary>
    private static void LinkNsw(VectorLane lane, string documentId, float[] vector)
    {
        if (lane.ById.Count <= VectorLane.NswThreshold)
            return;

        if (lane.Neighbors.Count == 0)
        {
            RebuildNsw(lane);
            return;
        }

        ConnectToNearest(
            lane,
            documentId,
            vector,
            useWalk: true);
    }

    /// <summary>
    /// Links every vector in dictionary order. The first node is scored against all others because
    /// there is no graph to walk yet; after it, the flag switches the remaining nodes to the walk.
    /// </summary>
    private static void RebuildNsw(VectorLane lane)
    {
        lane.Neighbors.Clear();
        if (lane.ById.Count <= VectorLane.NswThreshold)
            return;

        var first = false;
        foreach (var (id, vector) in lane.ById)
        {
            ConnectToNearest(
                lane,
                id,
                vector,
                useWalk: first);
            first = true;
        }
    }

    /// <summary>
    /// Picks up to the 8 most similar nodes as this node's list and adds this node to each of their
    /// lists, so links go both ways. A neighbour list that grows past 8 drops its oldest entry at
    /// index 0. The node's own list is replaced, not merged.
    /// </summary>
    private static void ConnectToNearest(
        VectorLane lane,
        string documentId,
        float[] vector,
        bool useWalk)
    {
        var scored = useWalk
            ? WalkCandidateScores(lane, documentId, vector)
            : BruteCandidateScores(lane, documentId, vector);
        // A walk that finds fewer than 8 candidates, including the empty result when it has no
        // seed, is replaced by scoring every other vector.
        if (useWalk && scored.Count < VectorLane.MaxNeighbors)
            scored = BruteCandidateScores(lane, documentId, vector);

        scored.Sort(static (a, b) => b.Score.CompareTo(a.Score));

        var limit = Math.Min(VectorLane.MaxNeighbors, scored.Count);
        var mine = new List<string>(limit);
        for (var i = 0; i < limit; i++)
        {
            var nbr = scored[i].Id;
            mine.Add(nbr);
            if (!lane.Neighbors.TryGetValue(nbr, out var theirs))
            {
                theirs = new List<string>();
                lane.Neighbors[nbr] = theirs;
            }

            if (theirs.Contains(documentId))
                continue;

            theirs.Add(documentId);
            if (theirs.Count > VectorLane.MaxNeighbors)
                theirs.RemoveAt(0);
        }

        lane.Neighbors[documentId] = mine;
    }

    /// <summary>
    /// Scores every vector except the node itself in parallel, with each task filling its own array
    /// slot.
    /// </summary>
    private static List<(string Id, float Score)> BruteCandidateScores(
        VectorLane lane,
        string documentId,
        float[] vector)
    {
        var snapshot = new List<KeyValuePair<string, float[]>>();
        foreach (var (id, other) in lane.ById)
        {
            if (string.Equals(id, documentId, StringComparison.Ordinal))
                continue;

            snapshot.Add(new KeyValuePair<string, float[]>(id, other));
        }

        var scored = new (string Id, float Score)[snapshot.Count];
        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount)
        };
        Parallel.For(0, snapshot.Count, parallelOptions, i =>
        {
            scored[i] = (snapshot[i].Key, Cosine(vector, snapshot[i].Value));
        });

        return scored.ToList();
    }

    /// <summary>
    /// Seeds at the first adjacency key other than the node itself and visits at most 32 nodes (8 ×
    /// 4), scoring each one except the node.
    /// </summary>
    private static List<(string Id, float Score)> WalkCandidateScores(
        VectorLane lane,
        string documentId,
        float[] vector)
    {
        string? seed = null;
        foreach (var id in lane.Neighbors.Keys)
        {
            if (string.Equals(id, documentId, StringComparison.Ordinal))
                continue;

            seed = id;
            break;
        }

        if (seed is null)
            return new List<(string Id, float Score)>();

        const int maxVisited = VectorLane.MaxNeighbors * 4;
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var frontier = new PriorityQueue<string, float>();
        frontier.Enqueue(seed, 0f);
        var scored = new List<(string Id, float Score)>();

        while (frontier.Count > 0 && visited.Count < maxVisited)
        {
            if (!frontier.TryDequeue(out var current, out _))
                break;

            if (!visited.Add(current))
                continue;

            if (string.Equals(current, documentId, StringComparison.Ordinal))
                continue;

            if (!lane.ById.TryGetValue(current, out var other))
                continue;

            scored.Add((current, Cosine(vector, other)));
            if (!lane.Neighbors.TryGetValue(current, out var nbrs))
                continue;

            foreach (var nbr in nbrs)
                if (!visited.Contains(nbr))
                    frontier.Enqueue(nbr, 0f);
        }

        return scored;
    }

    /// <summary>
    /// Holds one collection and field lane: vectors by document id, plus the small-world adjacency
    /// lists over the same ids.
    /// </summary>
    private sealed class VectorLane
    {
        /// <summary>
        /// Lanes with more vectors than this use the graph. Lanes at or below it are searched by
        /// scoring every vector.
        /// </summary>
        internal const int NswThreshold = 48;
        internal const int MaxNeighbors = 8;

        public VectorLane(int dimensions)
        {
            Dimensions = dimensions;
            ById = new Dictionary<string, float[]>(StringComparer.Ordinal);
            Neighbors = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        }

        internal int Dimensions { get; }
        internal Dictionary<string, float[]> ById { get; }
        internal Dictionary<string, List<string>> Neighbors { get; }
    }
}
