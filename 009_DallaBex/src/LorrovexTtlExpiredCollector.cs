/*
 * Builds a list of delete operations for expired documents while holding only a read lock, so
 * state is never changed here. Candidates come first from the hot-column expiry data and are
 * deduplicated by a collection-plus-id key. When scanUnindexedBodies is set, every document body
 * in every collection is also checked, and ids found in the first step are skipped. Applying the
 * returned operations is left to the caller.
 */
using System.Text.Json;

namespace DallaBex;

/// <summary>Scans for expired TTL rows without mutating the database.</summary>
internal static class LorrovexTtlExpiredCollector
{
    internal static List<LorrovexWriteOperation> Collect(
        LorrovexLiveStore live,
        DateTimeOffset now,
        bool scanUnindexedBodies)
    {
        ArgumentNullException.ThrowIfNull(live);

        var ops = new List<LorrovexWriteOperation>();
        // The lambda returns a dummy 0 because Read expects a result; the operations reach the
        // caller through the captured list.
        live.Read(
            state =>
            {
                CollectAssumingReadLock(state, now, scanUnindexedBodies, ops);
                return 0;
            });

        return ops;
    }

    private static void CollectAssumingReadLock(
        LorrovexInMemoryDatabaseState state,
        DateTimeOffset now,
        bool scanUnindexedBodies,
        List<LorrovexWriteOperation> ops)
    {
        var fromHot = new List<(string Collection, string DocumentId)>();
        state.HotColumns.CollectExpired(now.UtcTicks, fromHot);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (collection, id) in fromHot)
        {
            var key = collection + '\u001f' + id;
            if (seen.Add(key))
            {
                ops.Add(new LorrovexWriteOperation(LorrovexWriteOperationKind.Delete, collection, id));
            }
        }

        if (!scanUnindexedBodies)
        {
            return;
        }

        // This pass visits every stored document, so its cost grows with the whole database rather
        // than with the number of expired rows.
        foreach (var collectionName in state.EnumerateCollectionNamesMerged())
        {
            state.ForEachDocument(collectionName, (id, stored) =>
            {
                var key = collectionName + '\u001f' + id;
                if (seen.Contains(key))
                {
                    return;
                }

                if (LorrovexTtlConstants.IsExpired(stored.Utf8Payload, now))
                {
                    ops.Add(new LorrovexWriteOperation(LorrovexWriteOperationKind.Delete, collectionName, id));
                }
            });
        }
    }
}
