/*
 * Maps coordinates to a 16-bit grid and keeps per-collection R-trees of document bounding boxes.
 * The grid squashes any real value through arctan into 0..65535 and lists the cells a box covers,
 * giving up beyond 64 cells. The catalog reads four coordinates from a document body, inserts the
 * box into the collection's tree, and mirrors it into the directory when one is given. A body
 * without a readable box removes the document instead. Queries prefer the in-memory tree and fall
 * back to the directory. Rebuild, HydrateFromDirectory and Export/Import refill or serialize the
 * trees.
 */
using System.Globalization;
using System.Text.Json;

namespace DallaBex;

internal static class LorrovexSpatialGrid
{
    /// <summary>
    /// Upper bound on how many cells TryListCells will enumerate for a single box.
    /// </summary>
    internal const int MaxCells = 64;

    /// <summary>
    /// Arctan maps any real into (-π/2, π/2). Scaling by 2/π and adding 1 gives (0, 2), and
    /// multiplying by 32767.5 gives (0, 65535). For example, 0 becomes 32767.5 and rounds away from
    /// zero to 32768, while 1 gives 1.5 × 32767.5 = 49151.25, which becomes 49151. Resolution is
    /// finest near zero and coarse for large magnitudes. The clamps keep the result in ushort
    /// range.
    /// </summary>
    internal static ushort Quantize(double value)
    {
        const double twoOverPi = 2.0 / Math.PI;
        const double scale = 32767.5;
        var unit = Math.Atan(value) * twoOverPi + 1.0;
        var q = (int)Math.Round(unit * scale, MidpointRounding.AwayFromZero);
        if (q < 0)
        {
            return 0;
        }

        return q > 65535 ? (ushort)65535 : (ushort)q;
    }

    internal static bool TryListCells(LorrovexBoundingBox box, List<ValueTuple<ushort, ushort>> dest)
    {
        ArgumentNullException.ThrowIfNull(dest);
        dest.Clear();

        int qMinX = Quantize(box.MinX);
        int qMaxX = Quantize(box.MaxX);
        int qMinY = Quantize(box.MinY);
        int qMaxY = Quantize(box.MaxY);
        // Widths are computed in long so the product cannot overflow. For example, a box from 0 to
        // 1 on both axes spans 32768..49151, which is 16384 cells per axis, and fails at once. If
        // a minimum quantizes above its maximum, the product is not positive, the loops add
        // nothing, and the method returns false.
        if ((qMaxX - qMinX + 1L) * (qMaxY - qMinY + 1L) > MaxCells)
        {
            return false;
        }

        for (var cx = qMinX; cx <= qMaxX; cx++)
        {
            for (var cy = qMinY; cy <= qMaxY; cy++)
            {
                dest.Add(((ushort)cx, (ushort)cy));
            }
        }

        return dest.Count > 0;
    }

    /// <summary>
    /// Each coordinate becomes four lowercase hex digits, x first, so every pair gives a distinct
    /// eight-character token; (255, 16) gives "00ff0010".
    /// </summary>
    internal static string CellToken(ushort x, ushort y) =>
        x.ToString("x4", CultureInfo.InvariantCulture) + y.ToString("x4", CultureInfo.InvariantCulture);
}

/// <summary>
/// Per-collection R-tree over opt-in spatial bounds. Payload must contain numeric minX/minY/maxX/maxY
/// (top-level or first nested one level).
/// </summary>
internal sealed class LorrovexSpatialIndexCatalog
{
    /// <summary>
    /// A tree can exist for a collection that is not registered, because IndexDocument creates
    /// trees on demand. Registration alone drives IndexDocumentIfRegistered, hydration and export.
    /// </summary>
    private readonly Dictionary<string, LorrovexRTree> _trees = new(StringComparer.Ordinal);
    private readonly HashSet<string> _registered = new(StringComparer.Ordinal);

    internal void Clear()
    {
        _trees.Clear();
        _registered.Clear();
    }

    /// <summary>
    /// Sums the entries of every tree, registered or not.
    /// </summary>
    internal int RamIndexedCount
    {
        get
        {
            var n = 0;
            foreach (var tree in _trees.Values)
            {
                n += tree.Count;
            }

            return n;
        }
    }

    /// <summary>
    /// Idempotent: repeating the call neither duplicates the registration nor replaces an existing
    /// tree.
    /// </summary>
    internal void Register(string collectionName)
    {
        _registered.Add(collectionName);
        _trees.TryAdd(collectionName, new LorrovexRTree());
    }

    internal bool IsRegistered(string collectionName) => _registered.Contains(collectionName);

    internal void IndexDocumentIfRegistered(
        string collectionName,
        string documentId,
        ReadOnlySpan<byte> utf8,
        LorrovexDocumentDirectory? directory = null)
    {
        if (_registered.Count == 0 || !_registered.Contains(collectionName))
        {
            return;
        }

        IndexDocument(collectionName, documentId, utf8, directory);
    }

    /// <summary>
    /// Removes the entry from the directory first, then from the RAM tree; an unknown collection or
    /// id leaves both untouched.
    /// </summary>
    internal void RemoveDocument(string collectionName, string documentId, LorrovexDocumentDirectory? directory = null)
    {
        directory?.UnindexSpatial(collectionName, documentId);
        if (_trees.TryGetValue(collectionName, out var tree))
        {
            tree.Remove(documentId);
        }
    }

    internal void IndexDocument(
        string collectionName,
        string documentId,
        ReadOnlySpan<byte> utf8,
        LorrovexDocumentDirectory? directory = null)
    {
        // A body without all four coordinates drops any previous entry, so an update that removes
        // the bounds also removes the stale box.
        if (!TryReadBox(utf8, out var box))
        {
            RemoveDocument(collectionName, documentId, directory);
            return;
        }

        // The directory is written before the RAM tree, and only when a directory is supplied.
        directory?.IndexSpatial(collectionName, documentId, box);

        if (!_trees.TryGetValue(collectionName, out var tree))
        {
            tree = new LorrovexRTree();
            _trees[collectionName] = tree;
        }

        tree.Insert(documentId, box);
    }

    internal IReadOnlyList<string> QueryIntersects(
        string collectionName,
        LorrovexBoundingBox query,
        LorrovexDocumentDirectory? directory = null)
    {
        // An empty or absent RAM tree, for example before hydration, defers to the directory; with
        // neither available the result is empty.
        if (_trees.TryGetValue(collectionName, out var tree) && tree.Count > 0)
        {
            return tree.QueryIntersects(query);
        }

        if (directory is not null)
        {
            return directory.QuerySpatialIntersects(collectionName, query);
        }

        return Array.Empty<string>();
    }

    /// <summary>Cold-start spatial R-trees from directory cells without payload rescan.</summary>
    internal void HydrateFromDirectory(LorrovexDocumentDirectory directory)
    {
        ArgumentNullException.ThrowIfNull(directory);
        // Only registered collections are hydrated, and each tree is rebuilt from the directory's
        // boxes rather than from document bodies.
        foreach (var collectionName in _registered)
        {
            var boxes = directory.CollectSpatialBoxes(collectionName);
            if (!_trees.TryGetValue(collectionName, out var tree))
            {
                tree = new LorrovexRTree();
                _trees[collectionName] = tree;
            }

            tree.Rebuild(boxes);
        }
    }

    internal void Rebuild(LorrovexInMemoryDatabaseState state, HashSet<string> spatialCollections)
    {
        // Clearing first drops every registration, so collections missing from spatialCollections
        // stop being spatial.
        Clear();
        foreach (var collection in spatialCollections)
        {
            Register(collection);
            state.ForEachDocument(collection, (id, stored) =>
            {
                // Documents whose payload cannot be copied are skipped rather than removed.
                if (!stored.TryCopyUtf8Payload(out var utf8))
                {
                    return;
                }

                IndexDocument(collection, id, utf8, state.Directory);
            });
        }
    }

    internal void Export(List<LorrovexIndexCatalogSidecarWire.SpatialLane> dest)
    {
        // A registered collection with no tree still produces a lane, with an empty box list.
        foreach (var collection in _registered)
        {
            var lane = new LorrovexIndexCatalogSidecarWire.SpatialLane
            {
                CollectionName = collection,
            };
            if (_trees.TryGetValue(collection, out var tree))
            {
                var leaves = new List<(string Document, double MinX, double MinY, double MaxX, double MaxY)>();
                tree.Export(leaves);
                foreach (var (docId, minX, minY, maxX, maxY) in leaves)
                {
                    lane.Boxes.Add(new LorrovexIndexCatalogSidecarWire.SpatialBox
                    {
                        DocumentId = docId,
                        MinX = minX,
                        MinY = minY,
                        MaxX = maxX,
                        MaxY = maxY,
                    });
                }
            }

            dest.Add(lane);
        }
    }

    internal void Import(IReadOnlyList<LorrovexIndexCatalogSidecarWire.SpatialLane> lanes)
    {
        // Import replaces all state. Lanes with no collection name and boxes with no document id
        // are skipped.
        Clear();
        foreach (var lane in lanes)
        {
            if (string.IsNullOrEmpty(lane.CollectionName))
            {
                continue;
            }

            Register(lane.CollectionName);
            // The indexer is safe because Register has just ensured that this key exists.
            var tree = _trees[lane.CollectionName];
            var leaves = new List<(string Document, LorrovexBoundingBox Box)>();
            foreach (var box in lane.Boxes)
            {
                if (string.IsNullOrEmpty(box.DocumentId))
                {
                    continue;
                }

                leaves.Add((box.DocumentId, new LorrovexBoundingBox(box.MinX, box.MinY, box.MaxX, box.MaxY)));
            }

            tree.Rebuild(leaves);
        }
    }

    private static bool TryReadBox(ReadOnlySpan<byte> utf8, out LorrovexBoundingBox box)
    {
        box = default;
        // All four coordinates are required; the first one missing short-circuits to false and
        // leaves box at default.
        if (!TryReadCoord(utf8, "minX", out var minX)
            || !TryReadCoord(utf8, "minY", out var minY)
            || !TryReadCoord(utf8, "maxX", out var maxX)
            || !TryReadCoord(utf8, "maxY", out var maxY))
        {
            return false;
        }

        box = new LorrovexBoundingBox(minX, minY, maxX, maxY);
        return true;
    }

    private static bool TryReadCoord(ReadOnlySpan<byte> utf8, string field, out double value)
    {
        // The nested int64 reader is tried first, then the top-level int64 reader. The third
        // branch accepts a canonical string that begins with "n:d:" and parses the text after
        // those four characters as an invariant-culture double.
        if (LorrovexUtf8JsonFieldAccess.TryReadNestedInt64(utf8, field, out var nested))
        {
            value = nested;
            return true;
        }

        if (LorrovexUtf8JsonFieldAccess.TryReadInt64(utf8, field, out var n))
        {
            value = n;
            return true;
        }

        if (LorrovexUtf8JsonFieldAccess.TryReadCanonicalField(utf8, field, out var canon)
            && canon.StartsWith("n:d:", StringComparison.Ordinal)
            && double.TryParse(
                canon.AsSpan(4),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value))
        {
            return true;
        }

        value = 0;
        return false;
    }
}
