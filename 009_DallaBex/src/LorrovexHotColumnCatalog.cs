/*
 * Keeps in-memory int64 values keyed by the triple (collection, document id, field name). Set
 * overwrites and RemoveField drops a single triple. RemoveDocument drops every field of one
 * document. CollectExpired scans all values for those stored under the expiry field name. Export
 * and Import convert the map to and from sidecar wire rows, and Import replaces the whole
 * contents.
 */
using System;
using System.Collections.Generic;

namespace DallaBex;

/// <summary>
/// Fixed-width int64 values for hot expiry-style metrics.
/// </summary>
internal sealed class LorrovexHotColumnCatalog
{
    /// <summary>
    /// Tuple keys compare their string parts with default string equality, which is ordinal and
    /// case-sensitive.
    /// </summary>
    private readonly Dictionary<(string Collection, string Id, string Field), long> _values = [];

    internal void Set(string collectionName, string documentId, string fieldName, long value)
    {
        // Assigning through the indexer replaces any earlier value for the same triple instead of
        // throwing.
        _values[(collectionName, documentId, fieldName)] = value;
    }

    internal void RemoveField(string collectionName, string documentId, string fieldName)
    {
        _values.Remove((collectionName, documentId, fieldName));
    }

    internal bool TryGet(string collectionName, string documentId, string fieldName, out long value)
    {
        return _values.TryGetValue((collectionName, documentId, fieldName), out value);
    }

    /// <summary>
    /// Appends matches to dest without clearing it first, so repeated calls into the same list can
    /// add the same document more than once.
    /// </summary>
    internal void CollectExpired(long nowUtcTicks, List<(string Collection, string Id)> dest)
    {
        ArgumentNullException.ThrowIfNull(dest);

        foreach (KeyValuePair<(string Collection, string Id, string Field), long> entry in _values)
        {
            // The comparison is strict: with nowUtcTicks = 100, a stored 99 is collected but a
            // stored 100 is not. Values under any other field name are never collected.
            if (entry.Value < nowUtcTicks &&
                string.Equals(entry.Key.Field, "_lorrovex_expiresAtUtcTicks", StringComparison.Ordinal))
            {
                dest.Add((entry.Key.Collection, entry.Key.Id));
            }
        }
    }

    internal void RemoveDocument(string collectionName, string documentId)
    {
        // Keys are gathered first and removed afterwards, because removing entries while
        // enumerating the dictionary's keys would throw.
        List<(string Collection, string Id, string Field)> stale = [];
        foreach ((string Collection, string Id, string Field) key in _values.Keys)
        {
            if (string.Equals(key.Collection, collectionName, StringComparison.Ordinal) &&
                string.Equals(key.Id, documentId, StringComparison.Ordinal))
            {
                stale.Add(key);
            }
        }

        foreach ((string Collection, string Id, string Field) key in stale)
        {
            _values.Remove(key);
        }
    }

    internal void Clear()
    {
        _values.Clear();
    }

    /// <summary>
    /// Appends one row per entry to dest without clearing it.
    /// </summary>
    internal void Export(List<LorrovexIndexCatalogSidecarWire.HotColumn> dest)
    {
        foreach (KeyValuePair<(string Collection, string Id, string Field), long> entry in _values)
        {
            dest.Add(new LorrovexIndexCatalogSidecarWire.HotColumn
            {
                CollectionName = entry.Key.Collection,
                DocumentId = entry.Key.Id,
                FieldName = entry.Key.Field,
                Value = entry.Value,
            });
        }
    }

    internal void Import(IReadOnlyList<LorrovexIndexCatalogSidecarWire.HotColumn> rows)
    {
        // Anything held before the import is discarded, even if every row turns out to be skipped.
        Clear();
        foreach (LorrovexIndexCatalogSidecarWire.HotColumn row in rows)
        {
            // Rows lacking any part of the key are skipped silently instead of failing the import.
            if (string.IsNullOrEmpty(row.CollectionName) || string.IsNullOrEmpty(row.DocumentId)
                || string.IsNullOrEmpty(row.FieldName))
            {
                continue;
            }

            Set(row.CollectionName, row.DocumentId, row.FieldName, row.Value);
        }
    }
}
