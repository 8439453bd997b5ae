/*
 * Keeps string ids with 2D boxes in an R-tree and answers which ids' boxes intersect a query
 * rectangle. Single inserts descend by least area growth and split any node that exceeds
 * MaxEntries. Removes delete the entry, prune emptied nodes and refresh boxes up the parent chain.
 * After enough inserts, the whole tree is rebuilt bottom-up by sort-tile packing. _byId holds each
 * id's current box and _leafById points to the leaf holding it. Every path that moves entries
 * (split, rebuild) updates _leafById, so Remove can go straight to the right leaf.
 */
namespace DallaBex;

/// <summary>
/// STR-packed R-tree over document AABBs for rect range queries.
/// Incremental insert splits nodes when they hold more than MaxEntries (8).
/// </summary>
internal sealed class LorrovexRTree
{
    /// <summary>
    /// Fan-out limit for leaves and branches; a node may briefly hold MaxEntries + 1 items until it
    /// is split.
    /// </summary>
    internal const int MaxEntries = 8;

    private Node? _root;
    /// <summary>
    /// Current box per id; used to detect unchanged re-inserts and to test membership before
    /// removal.
    /// </summary>
    private readonly Dictionary<string, LorrovexBoundingBox> _byId = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each id to the leaf that currently holds its entry, so Remove does not have to search
    /// the tree.
    /// </summary>
    private readonly Dictionary<string, Node> _leafById = new(StringComparer.Ordinal);
    /// <summary>
    /// Counts inserts since the last packed rebuild; MaybePackStr compares it with a threshold.
    /// </summary>
    private int _mutationsSinceStr;

    internal int Count { get; private set; }

    internal void Clear()
    {
        _root = null;
        Count = 0;
        _mutationsSinceStr = 0;
        _byId.Clear();
        _leafById.Clear();
    }

    internal void Insert(string id, LorrovexBoundingBox box)
    {
        // Re-inserting an id with an identical box is a no-op and does not count as a mutation.
        if (_byId.TryGetValue(id, out var existing)
            && existing.MinX == box.MinX
            && existing.MinY == box.MinY
            && existing.MaxX == box.MaxX
            && existing.MaxY == box.MaxY)
        {
            return;
        }

        // An id already present with a different box is removed first, so each id appears in
        // exactly one leaf.
        if (_byId.ContainsKey(id))
        {
            Remove(id);
        }

        var entry = new Entry(id, box);
        if (_root is null)
        {
            _root = Node.Leaf([entry]);
            Count = 1;
            _byId[id] = box;
            _leafById[id] = _root;
            return;
        }

        // The recursive Insert reports which leaf ended up holding the entry, since a split may
        // have moved it into the new sibling.
        var split = Insert(_root, entry, out var leaf);
        if (split is not null)
        {
            // The root itself split, so the tree grows one level: a new branch holds the old root
            // and its sibling.
            _root = Node.Branch([_root, split]);
        }

        _leafById[id] = leaf;
        Count++;
        _byId[id] = box;
        _mutationsSinceStr++;
        // May rebuild the whole tree, so it must run after the maps and Count are up to date.
        MaybePackStr();
    }

    internal void Remove(string id)
    {
        if (!_byId.ContainsKey(id) || _root is null)
        {
            return;
        }

        // Stops silently if the leaf map and the leaf's entries disagree; in that case _byId and
        // Count are left unchanged.
        if (!_leafById.TryGetValue(id, out var leaf) || !TryRemoveEntry(leaf, id))
        {
            return;
        }

        _byId.Remove(id);
        _leafById.Remove(id);
        Count--;
        // An emptied leaf is detached from its parent instead of being kept with a zero box.
        if (leaf.Entries.Count == 0)
        {
            PruneEmpty(leaf);
            return;
        }

        RefreshAncestors(leaf);
    }

    private static bool TryRemoveEntry(Node leaf, string id)
    {
        for (var i = 0; i < leaf.Entries.Count; i++)
        {
            if (string.Equals(leaf.Entries[i].Id, id, StringComparison.Ordinal))
            {
                leaf.Entries.RemoveAt(i);
                return true;
            }
        }

        return false;
    }

    internal List<string> QueryIntersects(LorrovexBoundingBox query)
    {
        var hits = new List<string>();
        if (_root is not null)
        {
            Query(_root, query, hits);
        }

        // Ordinal sort makes the result order independent of tree shape, so repeated queries over
        // the same data return identical lists.
        hits.Sort(StringComparer.Ordinal);
        return hits;
    }

    internal void Rebuild(IReadOnlyList<(string Id, LorrovexBoundingBox Box)> items)
    {
        // Clear empties both maps, so WireLeaves below must rebuild _leafById from the new leaves.
        Clear();
        if (items.Count == 0)
        {
            return;
        }

        var entries = new Entry[items.Count];
        for (var i = 0; i < items.Count; i++)
        {
            entries[i] = new Entry(items[i].Id, items[i].Box);
        }

        _root = PackStrLeaves(entries);
        Count = items.Count;
        foreach (var item in items)
        {
            _byId[item.Id] = item.Box;
        }

        // Sets parent links on every node and fills _leafById by walking the packed tree.
        WireLeaves(_root, null);
        _mutationsSinceStr = 0;
    }

    private void MaybePackStr()
    {
        // Rebuild after max(64, Count / 4) inserts, for example 250 inserts when Count is 1000,
        // and never while fewer than 64 ids are held.
        var threshold = Math.Max(64, Count / 4);
        if (_mutationsSinceStr < threshold || Count < 64)
        {
            return;
        }

        // Entries are copied out first because Rebuild begins by clearing the tree they come from.
        var items = new List<(string Id, double MinX, double MinY, double MaxX, double MaxY)>();
        Export(items);
        var rebuild = new List<(string, LorrovexBoundingBox)>(items.Count);
        foreach (var item in items)
        {
            rebuild.Add((item.Id, new LorrovexBoundingBox(item.MinX, item.MinY, item.MaxX, item.MaxY)));
        }

        Rebuild(rebuild);
    }

    internal void Export(List<(string Id, double MinX, double MinY, double MaxX, double MaxY)> dest)
    {
        if (_root is not null)
        {
            Collect(_root, dest);
        }
    }

    /// <summary>
    /// Returns the new sibling when this node split, otherwise null; the caller must add that
    /// sibling to its own children.
    /// </summary>
    private Node Insert(Node node, Entry entry, out Node leaf)
    {
        if (node.IsLeaf)
        {
            node.Entries.Add(entry);
            node.RefreshMbr();
            if (node.Entries.Count <= MaxEntries)
            {
                leaf = node;
                return null;
            }

            var sibling = SplitLeaf(node);
            // A leaf of 9 entries keeps the 4 with the smallest MinX and moves 5, so the new entry
            // may now be in either half.
            leaf = LeafContains(sibling, entry.Id) ? sibling : node;
            return sibling;
        }

        var child = ChooseSubtree(node, entry.Box);
        var childSplit = Insert(child, entry, out leaf);
        if (childSplit is not null)
        {
            // The sibling from a lower split is attached here, which can push this branch over
            // MaxEntries and split it in turn.
            childSplit.Parent = node;
            node.Children.Add(childSplit);
        }

        node.RefreshMbr();
        if (node.Children.Count <= MaxEntries)
        {
            return null;
        }

        return SplitBranch(node);
    }

    /// <summary>
    /// Picks the child whose box grows least in area to cover the new box; on ties the earliest
    /// child wins.
    /// </summary>
    private static Node ChooseSubtree(Node node, LorrovexBoundingBox box)
    {
        var best = node.Children[0];
        var bestEnlargement = Enlargement(best.Mbr, box);
        for (var i = 1; i < node.Children.Count; i++)
        {
            var candidate = node.Children[i];
            var enlargement = Enlargement(candidate.Mbr, box);
            if (enlargement < bestEnlargement)
            {
                best = candidate;
                bestEnlargement = enlargement;
            }
        }

        return best;
    }

    /// <summary>
    /// For a = (0,0,2,2) and b = (3,0,4,1) the merged box is 4 by 2, area 8, minus the original 4,
    /// giving 4.
    /// </summary>
    private static double Enlargement(LorrovexBoundingBox a, LorrovexBoundingBox b)
    {
        var minX = Math.Min(a.MinX, b.MinX);
        var minY = Math.Min(a.MinY, b.MinY);
        var maxX = Math.Max(a.MaxX, b.MaxX);
        var maxY = Math.Max(a.MaxY, b.MaxY);
        var merged = (maxX - minX) * (maxY - minY);
        var original = (a.MaxX - a.MinX) * (a.MaxY - a.MinY);
        return merged - original;
    }

    private static bool LeafContains(Node leaf, string id)
    {
        for (var i = 0; i < leaf.Entries.Count; i++)
        {
            if (string.Equals(leaf.Entries[i].Id, id, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private Node SplitLeaf(Node node)
    {
        // Sorting by MinX makes the two halves roughly separated along the x axis.
        node.Entries.Sort((x, y) => x.Box.MinX.CompareTo(y.Box.MinX));
        var half = node.Entries.Count / 2;
        var moved = node.Entries.GetRange(half, node.Entries.Count - half);
        node.Entries.RemoveRange(half, node.Entries.Count - half);
        node.RefreshMbr();
        var sibling = Node.Leaf(moved);
        foreach (var entry in moved)
        {
            // Entries that moved now live in the sibling, so their leaf pointers are redirected.
            _leafById[entry.Id] = sibling;
        }

        return sibling;
    }

    private static Node SplitBranch(Node node)
    {
        // Moved children get their parent link reset to the new branch inside Node.Branch.
        node.Children.Sort((x, y) => x.Mbr.MinX.CompareTo(y.Mbr.MinX));
        var half = node.Children.Count / 2;
        var moved = node.Children.GetRange(half, node.Children.Count - half);
        node.Children.RemoveRange(half, node.Children.Count - half);
        node.RefreshMbr();
        return Node.Branch(moved);
    }

    private void RefreshAncestors(Node? node)
    {
        for (var cursor = node; cursor is not null; cursor = cursor.Parent)
        {
            cursor.RefreshMbr();
        }
    }

    /// <summary>
    /// Walks upward, removing each node left with no children; the root becomes null when the whole
    /// tree empties.
    /// </summary>
    private void PruneEmpty(Node empty)
    {
        if (ReferenceEquals(empty, _root))
        {
            _root = null;
            return;
        }

        var parent = empty.Parent;
        if (parent is null)
        {
            _root = null;
            return;
        }

        parent.Children.Remove(empty);
        if (parent.Children.Count == 0)
        {
            PruneEmpty(parent);
            return;
        }

        // A root left with one child is replaced by that child, shrinking the tree by one level.
        if (ReferenceEquals(parent, _root) && parent.Children.Count == 1)
        {
            _root = parent.Children[0];
            _root.Parent = null;
            return;
        }

        RefreshAncestors(parent);
    }

    private void WireLeaves(Node node, Node? parent)
    {
        node.Parent = parent;
        if (node.IsLeaf)
        {
            foreach (var entry in node.Entries)
            {
                _leafById[entry.Id] = node;
            }

            return;
        }

        foreach (var child in node.Children)
        {
            WireLeaves(child, node);
        }
    }

    private readonly struct Entry(string id, LorrovexBoundingBox box)
    {
        internal string Id { get; } = id;

        internal LorrovexBoundingBox Box { get; } = box;
    }

    private static void Query(Node node, LorrovexBoundingBox query, List<string> hits)
    {
        if (!node.Mbr.Intersects(query))
        {
            return;
        }

        if (node.IsLeaf)
        {
            foreach (var entry in node.Entries)
            {
                if (entry.Box.Intersects(query))
                {
                    hits.Add(entry.Id);
                }
            }

            return;
        }

        foreach (var child in node.Children)
        {
            Query(child, query, hits);
        }
    }

    private static void Collect(Node node, List<(string Id, double MinX, double MinY, double MaxX, double MaxY)> dest)
    {
        if (node.IsLeaf)
        {
            foreach (var entry in node.Entries)
            {
                dest.Add((entry.Id, entry.Box.MinX, entry.Box.MinY, entry.Box.MaxX, entry.Box.MaxY));
            }

            return;
        }

        foreach (var child in node.Children)
        {
            Collect(child, dest);
        }
    }

    /// <summary>
    /// Sort-tile packing: sort by x centroid, cut into about sqrt(leafCount) vertical stripes, sort
    /// each stripe by y centroid and cut it into leaves of MaxEntries. For 100 entries: leafCount
    /// 13, stripeCount 4, sliceSize 25, each stripe gives leaves of 8, 8, 8 and 1, so 16 leaves.
    /// </summary>
    private static Node PackStrLeaves(Entry[] entries)
    {
        if (entries.Length <= MaxEntries)
        {
            return Node.Leaf(entries.ToList());
        }

        Array.Sort(entries, (a, b) => CentroidX(a.Box).CompareTo(CentroidX(b.Box)));
        var leafCount = (entries.Length + MaxEntries - 1) / MaxEntries;
        var stripeCount = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(leafCount)));
        var sliceSize = (entries.Length + stripeCount - 1) / stripeCount;
        var packed = new Node[stripeCount][];
        // Each stripe works on its own copied slice and writes only its own slot of packed, so the
        // stripes do not share mutable state.
        Parallel.For(0, stripeCount, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount) }, stripe =>
        {
            var sliceStart = stripe * sliceSize;
            var remaining = Math.Min(sliceSize, entries.Length - sliceStart);
            if (remaining <= 0)
            {
                packed[stripe] = Array.Empty<Node>();
                return;
            }

            var slice = new Entry[remaining];
            Array.Copy(entries, sliceStart, slice, 0, remaining);
            Array.Sort(slice, (a, b) => CentroidY(a.Box).CompareTo(CentroidY(b.Box)));
            var localNodes = new Node[(remaining + MaxEntries - 1) / MaxEntries];
            var localCount = 0;
            for (var i = 0; i < remaining; i += MaxEntries)
            {
                var run = Math.Min(MaxEntries, remaining - i);
                var leafEntries = new List<Entry>(run);
                for (var j = 0; j < run; j++)
                {
                    leafEntries.Add(slice[i + j]);
                }

                localNodes[localCount++] = Node.Leaf(leafEntries);
            }

            packed[stripe] = localNodes;
        });

        // Stripes are concatenated in stripe order, so the leaf order does not depend on thread
        // scheduling.
        var level = new List<Node>(leafCount);
        foreach (var stripe in packed)
        {
            level.AddRange(stripe);
        }

        return PackStrBranches(level);
    }

    /// <summary>
    /// Packs each level the same way until at most MaxEntries nodes remain. Continuing the
    /// 100-entry example, 16 leaves give groupCount 2, stripeCount 2 and sliceSize 8, so two
    /// branches of 8 leaves, which then become the two children of a new root.
    /// </summary>
    private static Node PackStrBranches(List<Node> nodes)
    {
        while (nodes.Count > MaxEntries)
        {
            nodes.Sort((a, b) => CentroidX(a.Mbr).CompareTo(CentroidX(b.Mbr)));
            var groupCount = (nodes.Count + MaxEntries - 1) / MaxEntries;
            var stripeCount = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(groupCount)));
            var sliceSize = (nodes.Count + stripeCount - 1) / stripeCount;
            var packed = new Node[stripeCount][];
            Parallel.For(0, stripeCount, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount) }, stripe =>
            {
                var sliceStart = stripe * sliceSize;
                var remaining = Math.Min(sliceSize, nodes.Count - sliceStart);
                if (remaining <= 0)
                {
                    packed[stripe] = Array.Empty<Node>();
                    return;
                }

                var slice = new Node[remaining];
                nodes.CopyTo(sliceStart, slice, 0, remaining);
                Array.Sort(slice, (a, b) => CentroidY(a.Mbr).CompareTo(CentroidY(b.Mbr)));
                var localNodes = new Node[(remaining + MaxEntries - 1) / MaxEntries];
                var localCount = 0;
                for (var i = 0; i < remaining; i += MaxEntries)
                {
                    var run = Math.Min(MaxEntries, remaining - i);
                    var children = new List<Node>(run);
                    for (var j = 0; j < run; j++)
                    {
                        children.Add(slice[i + j]);
                    }

                    localNodes[localCount++] = Node.Branch(children);
                }

                packed[stripe] = localNodes;
            });

            var next = new List<Node>(groupCount);
            foreach (var stripe in packed)
            {
                next.AddRange(stripe);
            }

            nodes = next;
        }

        // A single remaining node becomes the root itself rather than being wrapped in a one-child
        // branch.
        return nodes.Count == 1 ? nodes[0] : Node.Branch(nodes);
    }

    private static double CentroidX(LorrovexBoundingBox box)
        => (box.MinX + box.MaxX) * 0.5;

    private static double CentroidY(LorrovexBoundingBox box)
        => (box.MinY + box.MaxY) * 0.5;

    private sealed class Node
    {
        internal bool IsLeaf { get; init; }

        internal Node? Parent { get; set; }

        internal List<Entry> Entries { get; } = [];

        internal List<Node> Children { get; } = [];

        /// <summary>
        /// Smallest box covering all entries or children; it must be refreshed after any change to
        /// them, or queries may prune subtrees that do contain hits.
        /// </summary>
        internal LorrovexBoundingBox Mbr { get; private set; }

        internal static Node Leaf(List<Entry> entries)
        {
            var node = new Node { IsLeaf = true };
            node.Entries.AddRange(entries);
            node.RefreshMbr();
            return node;
        }

        internal static Node Branch(List<Node> children)
        {
            var node = new Node { IsLeaf = false };
            node.Children.AddRange(children);
            foreach (var child in children)
            {
                child.Parent = node;
            }

            node.RefreshMbr();
            return node;
        }

        internal void RefreshMbr()
        {
            var any = false;
            double minX = 0, minY = 0, maxX = 0, maxY = 0;
            if (IsLeaf)
            {
                foreach (var entry in Entries)
                {
                    Stretch(entry.Box, ref any, ref minX, ref minY, ref maxX, ref maxY);
                }
            }
            else
            {
                foreach (var child in Children)
                {
                    Stretch(child.Mbr, ref any, ref minX, ref minY, ref maxX, ref maxY);
                }
            }

            // A node with nothing in it gets the box (0,0,0,0).
            Mbr = any
                ? new LorrovexBoundingBox(minX, minY, maxX, maxY)
                : new LorrovexBoundingBox(0, 0, 0, 0);
        }

        private static void Stretch(LorrovexBoundingBox box, ref bool any, ref double minX, ref double minY, ref double maxX, ref double maxY)
        {
            // The first box seeds the bounds so the initial zeros never take part in Min or Max.
            if (!any)
            {
                minX = box.MinX;
                minY = box.MinY;
                maxX = box.MaxX;
                maxY = box.MaxY;
                any = true;
                return;
            }

            minX = Math.Min(minX, box.MinX);
            minY = Math.Min(minY, box.MinY);
            maxX = Math.Max(maxX, box.MaxX);
            maxY = Math.Max(maxY, box.MaxY);
        }
    }

    private sealed class NodeYComparer : IComparer<Node>
    {
        internal static readonly NodeYComparer Instance = new();

        /// <summary>
        /// Orders nodes by the y centroid of their boxes, with null before any node.
        /// </summary>
        public int Compare(Node? x, Node? y)
        {
            if (x is null)
            {
                return y is null ? 0 : -1;
            }

            if (y is null)
            {
                return 1;
            }

            return CentroidY(x.Mbr).CompareTo(CentroidY(y.Mbr));
        }
    }
}
