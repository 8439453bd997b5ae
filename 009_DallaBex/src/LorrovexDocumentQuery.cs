/*
 * Collects AND-ed field clauses, an optional id range and id prefix, and skip/limit values; ToIds
 * then resolves them against the database. Each field clause yields ids from FindDocuments, or
 * from a nested OR/NOR group. The first clause's list keeps its order while later lists, turned
 * into ordinal hash sets, filter it down. The id range and prefix come from collection scans and
 * filter the result the same way, and skip/limit slice the final list. Builder methods mutate and
 * return this instance.
 */
using System.Text.Json;

namespace DallaBex;

/// <summary>Fluent indexed query builder over secondary field indexes.</summary>
public sealed class LorrovexDocumentQuery
{
    private readonly ILorrovexDatabase _database;
    private readonly string _collectionName;
    /// <summary>
    /// Clauses in the order they were added. All are AND-ed, and the first one fixes the result
    /// order.
    /// </summary>
    private readonly List<(string FieldName, LorrovexIndexedFieldQuery Query)> _clauses = [];
    private string? _keyMinInclusive;
    private string? _keyMaxExclusive;
    private string? _keyPrefix;
    /// <summary>
    /// Set by WhereKeyBetween even when both bounds are null, so a key range can be active with no
    /// bound; a null bound leaves that side open.
    /// </summary>
    private bool _hasKeyRange;
    private int _skip;
    /// <summary>
    /// int.MaxValue means no cap. Limit clamps negative counts to 0, and a limit of 0 gives an
    /// empty result.
    /// </summary>
    private int _limit = int.MaxValue;

    internal LorrovexDocumentQuery(ILorrovexDatabase database, string collectionName)
    {
        _database = database;
        _collectionName = collectionName;
    }

    /// <summary>Adds an equality clause against a JSON string field value.</summary>
    public LorrovexDocumentQuery WhereEq(string fieldName, string jsonStringValue)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        _clauses.Add((fieldName, LorrovexIndexedFieldQuery.EqualToJsonString(jsonStringValue)));
        return this;
    }

    /// <summary>
    /// Adds an inclusive integer range clause. The range query takes an exclusive maximum, so it gets
    /// max + 1; at long.MaxValue it keeps long.MaxValue, as LessThanOrEqualInt64 does.
    /// </summary>
    public LorrovexDocumentQuery WhereInt64Range(string fieldName, long minInclusive, long maxInclusive)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        // For example, WhereInt64Range("age", 18, 65) builds RangeInt64(18, 66). When maxInclusive
        // is long.MaxValue, adding 1 would wrap to long.MinValue, so the bound is kept unchanged.
        _clauses.Add((fieldName, LorrovexIndexedFieldQuery.RangeInt64(minInclusive, maxInclusive == long.MaxValue ? maxInclusive : maxInclusive + 1L)));
        return this;
    }

    /// <summary>Adds a Mongo-style <c>$in</c> clause over JSON string field values.</summary>
    public LorrovexDocumentQuery WhereIn(string fieldName, params string[] values)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        _clauses.Add((fieldName, LorrovexIndexedFieldQuery.InJsonStrings(values)));
        return this;
    }

    /// <summary>Adds an exclusive greater-than clause over int64 field values.</summary>
    public LorrovexDocumentQuery WhereGt(string fieldName, long value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        _clauses.Add((fieldName, LorrovexIndexedFieldQuery.GreaterThanInt64(value)));
        return this;
    }

    /// <summary>Adds an exclusive less-than clause over int64 field values.</summary>
    public LorrovexDocumentQuery WhereLt(string fieldName, long value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        _clauses.Add((fieldName, LorrovexIndexedFieldQuery.LessThanInt64(value)));
        return this;
    }

    /// <summary>Adds an inclusive greater-than-or-equal clause over int64 field values.</summary>
    public LorrovexDocumentQuery WhereGte(string fieldName, long value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        _clauses.Add((fieldName, LorrovexIndexedFieldQuery.GreaterThanOrEqualInt64(value)));
        return this;
    }

    /// <summary>Adds an inclusive less-than-or-equal clause over int64 field values.</summary>
    public LorrovexDocumentQuery WhereLte(string fieldName, long value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        _clauses.Add((fieldName, LorrovexIndexedFieldQuery.LessThanOrEqualInt64(value)));
        return this;
    }

    /// <summary>Adds a Mongo-style <c>$exists</c> clause on a top-level field.</summary>
    public LorrovexDocumentQuery WhereExists(string fieldName, bool mustExist = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        _clauses.Add((fieldName, LorrovexIndexedFieldQuery.Exists(mustExist)));
        return this;
    }

    /// <summary>Adds a Mongo-style <c>$regex</c> clause on JSON string field values.</summary>
    public LorrovexDocumentQuery WhereRegex(string fieldName, string pattern)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        _clauses.Add((fieldName, LorrovexIndexedFieldQuery.Regex(pattern)));
        return this;
    }

    /// <summary>Parses a Mongo-style filter JSON object (UTF-8) into indexed field queries (AND only).</summary>
    public LorrovexDocumentQuery Where(ReadOnlySpan<byte> mongoFilterUtf8)
    {
        _clauses.AddRange(LorrovexMongoFilter.ParseAll(mongoFilterUtf8));
        return this;
    }

    /// <summary>Parses a Mongo-style filter JSON object into indexed field queries (AND only).</summary>
    public LorrovexDocumentQuery Where(JsonElement mongoFilter)
    {
        _clauses.AddRange(LorrovexMongoFilter.ParseAll(mongoFilter));
        return this;
    }

    /// <summary>Filters document ids by lexicographic order using <c>[minInclusive, maxExclusive)</c>.</summary>
    public LorrovexDocumentQuery WhereKeyBetween(string minInclusive, string maxExclusive)
    {
        _keyMinInclusive = minInclusive;
        _keyMaxExclusive = maxExclusive;
        _hasKeyRange = true;
        return this;
    }

    /// <summary>Filters document ids by Mongo-style prefix without per-id JSON probe.</summary>
    public LorrovexDocumentQuery WhereKeyStartsWith(string prefix)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        // A second call replaces the earlier prefix. ResolveKeyFilter combines the prefix with any
        // WhereKeyBetween range.
        _keyPrefix = prefix;
        return this;
    }

    /// <summary>Skips leading matching ids (Mongo-style pagination).</summary>
    public LorrovexDocumentQuery Skip(int count)
    {
        // Negative counts become 0, so Skip(-5) skips nothing.
        _skip = count < 0 ? 0 : count;
        return this;
    }

    /// <summary>Caps returned matching ids (Mongo-style pagination).</summary>
    public LorrovexDocumentQuery Limit(int count)
    {
        _limit = count < 0 ? 0 : count;
        return this;
    }

    /// <summary>Materializes matching document ids in ordinal order (after <see cref="Skip"/> / <see cref="Limit"/>).</summary>
    public IReadOnlyList<string> ToIds()
    {
        // Rejects a query that has nothing to filter on: no clause, no key range and no prefix.
        if (_clauses.Count == 0 && !_hasKeyRange && _keyPrefix is null)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "Query requires Where, WhereEq, WhereIn, WhereGt, WhereGte, WhereLt, WhereLte, WhereExists, WhereRegex, WhereInt64Range, WhereKeyBetween, or WhereKeyStartsWith.");
        }

        IReadOnlyList<string> matchingIds;
        // With only key filters, the scan result is the whole answer before paging.
        if (_clauses.Count == 0)
        {
            matchingIds = ResolveKeyFilter();
        }
        else
        {
            // The first clause's list is the starting set and keeps its order; each later clause
            // is hashed and used to filter it. For example, [c, a, b] intersected with {b, c}
            // gives [c, b]. Once the list is empty, it stays empty.
            matchingIds = ResolveClause(_clauses[0]);
            for (int i = 1; i < _clauses.Count; i++)
            {
                HashSet<string> next = new(StringComparer.Ordinal);
                foreach (string id in ResolveClause(_clauses[i]))
                {
                    next.Add(id);
                }

                List<string> intersection = new(matchingIds.Count);
                foreach (string id in matchingIds)
                {
                    if (next.Contains(id))
                    {
                        intersection.Add(id);
                    }
                }

                matchingIds = intersection;
            }

            if (_hasKeyRange || _keyPrefix is not null)
            {
                HashSet<string> keyAllowed = new(StringComparer.Ordinal);
                foreach (string id in ResolveKeyFilter())
                {
                    keyAllowed.Add(id);
                }

                // An empty key scan makes the result empty outright.
                if (keyAllowed.Count > 0)
                {
                    List<string> intersected = new(matchingIds.Count);
                    foreach (string id in matchingIds)
                    {
                        if (keyAllowed.Contains(id))
                        {
                            intersected.Add(id);
                        }
                    }

                    matchingIds = intersected;
                }
                else
                {
                    matchingIds = [];
                }
            }
        }

        // Fast path: with no skip and a list within the limit, the list is returned unchanged.
        if (_skip == 0 && matchingIds.Count <= _limit)
        {
            return matchingIds;
        }

        // Skipping to or past the end, or a limit of 0, gives no ids.
        if (_skip >= matchingIds.Count || _limit == 0)
        {
            return [];
        }

        // For example, with 10 ids, skip 3 and limit 5, take = min(5, 7) = 5, returning ids at
        // positions 3 through 7. With limit 100, take = 7.
        int take = Math.Min(_limit, matchingIds.Count - _skip);
        string[] result = new string[take];
        for (int i = 0; i < take; i++)
        {
            result[i] = matchingIds[_skip + i];
        }

        return result;
    }

    /// <summary>
    /// A prefix is the scan source when set, and any range is applied to its keys with ordinal
    /// comparison. Without a prefix, the range goes to Scan. ToIds calls this only when a range or
    /// a prefix is set.
    /// </summary>
    private IReadOnlyList<string> ResolveKeyFilter()
    {
        ILorrovexCollection collection = _database.GetCollection(_collectionName);
        if (_keyPrefix is not null)
        {
            IReadOnlyList<string> prefixKeys = collection.PrefixScan(_keyPrefix);
            if (!_hasKeyRange)
            {
                return prefixKeys;
            }

            List<string> rangeFiltered = new(prefixKeys.Count);
            foreach (string key in prefixKeys)
            {
                // For example, prefix "user:" with range ["user:100", "user:200") keeps "user:150"
                // and drops "user:050" and "user:250".
                if (_keyMinInclusive is not null && string.CompareOrdinal(key, _keyMinInclusive) < 0)
                {
                    continue;
                }

                if (_keyMaxExclusive is not null && string.CompareOrdinal(key, _keyMaxExclusive) >= 0)
                {
                    continue;
                }

                rangeFiltered.Add(key);
            }

            return rangeFiltered;
        }

        // Either bound may be null here, since WhereKeyBetween does not check them.
        return collection.Scan(_keyMinInclusive, _keyMaxExclusive);
    }

    /// <summary>
    /// An OR group returns the union of its groups, and a NOR group returns each collection id that
    /// no group matches. Any other query goes to FindDocuments with its field name. Group clauses
    /// come back through here, so groups can nest.
    /// </summary>
    private IReadOnlyList<string> ResolveClause((string FieldName, LorrovexIndexedFieldQuery Query) clause)
    {
        if (clause.Query is LorrovexIndexedFieldOrGroupQuery orGroup)
        {
            return UnionGroups(orGroup.Groups);
        }

        if (clause.Query is LorrovexIndexedFieldNorGroupQuery norGroup)
        {
            HashSet<string> excluded = new(StringComparer.Ordinal);
            foreach (string id in UnionGroups(norGroup.Groups))
            {
                excluded.Add(id);
            }

            // Survivors keep the order of EnumerateDocumentIds. A NOR whose groups match nothing
            // returns every id.
            IReadOnlyList<string> all = _database.GetCollection(_collectionName).EnumerateDocumentIds();
            List<string> survivors = new(all.Count);
            foreach (string id in all)
            {
                if (!excluded.Contains(id))
                {
                    survivors.Add(id);
                }
            }

            return survivors;
        }

        return _database.FindDocuments(_collectionName, clause.FieldName, clause.Query);
    }

    /// <summary>
    /// Each group is an AND of clauses, intersected the same way ToIds does it, and empty groups
    /// add nothing. The results of all groups are merged without duplicates.
    /// </summary>
    private IReadOnlyList<string> UnionGroups(
        IReadOnlyList<IReadOnlyList<(string FieldName, LorrovexIndexedFieldQuery Query)>> groups)
    {
        HashSet<string> union = new(StringComparer.Ordinal);
        foreach (IReadOnlyList<(string FieldName, LorrovexIndexedFieldQuery Query)> group in groups)
        {
            if (group.Count == 0)
            {
                continue;
            }

            IReadOnlyList<string> acc = ResolveClause(group[0]);
            for (int i = 1; i < group.Count; i++)
            {
                HashSet<string> next = new(StringComparer.Ordinal);
                foreach (string id in ResolveClause(group[i]))
                {
                    next.Add(id);
                }

                List<string> inter = new(acc.Count);
                foreach (string id in acc)
                {
                    if (next.Contains(id))
                    {
                        inter.Add(id);
                    }
                }

                acc = inter;
            }

            foreach (string id in acc)
            {
                union.Add(id);
            }
        }

        // The union comes from a HashSet, so it is sorted ordinally to keep a stable order.
        List<string> ordered = [.. union];
        ordered.Sort(StringComparer.Ordinal);
        return ordered;
    }
}
