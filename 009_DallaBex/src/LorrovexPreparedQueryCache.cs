/*
 * Keeps prepared query shapes keyed by ordinal name in a concurrent dictionary, so Prepare and
 * TryGet can be called from several threads.
 */
using System.Collections.Concurrent;

namespace DallaBex;

/// <summary>Named indexed-query shapes.</summary>
internal sealed class LorrovexPreparedQueryCache
{
    private readonly ConcurrentDictionary<string, LorrovexPreparedQuery> _byName =
        new(StringComparer.Ordinal);

    internal LorrovexPreparedQuery Prepare(
        string name,
        string collectionName,
        string fieldName,
        LorrovexIndexedFieldQuery query,
        string indexKey)
    {
        var prepared = new LorrovexPreparedQuery(name, collectionName, fieldName, query, indexKey);
        // The indexer overwrites, so preparing an existing name replaces the earlier shape and the
        // last writer wins.
        _byName[name] = prepared;
        return prepared;
    }

    internal bool TryGet(string name, out LorrovexPreparedQuery query)
    {
        return _byName.TryGetValue(name, out query!);
    }
}
