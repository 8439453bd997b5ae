/*
 * Scans ordered directory keys to answer index queries; each method receives a range-key reader
 * delegate and turns the keys it returns into document ids. Keys are a kind letter, collection,
 * field and value parts joined by U+001F, with the document id after the last separator. Each
 * method therefore derives a prefix, reads keys from a lower bound up to a prefix successor or an
 * encoded upper bound, and stops at the first key outside the prefix. DispatchEquality picks which
 * of three caller-supplied lookups handles a query.
 */
using System.Text.Json;

namespace DallaBex;

/// <summary>
/// Key scanning and query-shape collection for <see cref="LorrovexDocumentDirectory"/>.
/// </summary>
internal static class LorrovexDirectoryIndexScan
{
    internal static IReadOnlyList<string> DispatchEquality(
        LorrovexIndexedFieldQuery query,
        string collection,
        string field,
        Func<string, string, string, List<string>> equals,
        Func<string, string, IReadOnlyCollection<string>, List<string>> inn,
        Func<string, string, string, string, List<string>> range)
    {
        // An unrecognised query type is treated as an internal invariant failure and throws.
        return query switch
        {
            LorrovexIndexedFieldEqualsValueQuery eq =>
                equals(collection, field, eq.Value),
            LorrovexIndexedFieldInValuesQuery inSet =>
                inn(collection, field, inSet.Values),
            LorrovexIndexedFieldRangeQuery rng =>
                range(collection, field, rng.MinInclusive, rng.MaxExclusive),
            _ => throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InternalInvariant,
                "Unknown query."),
        };
    }

    internal static List<string> CollectPrefixedIds(IEnumerable<string> keys, string prefix)
    {
        var ids = new List<string>();
        foreach (var key in keys)
        {
            // Keys are expected in sorted order starting at the prefix, so the first non-matching
            // key ends the run; the id is everything after the prefix.
            if (!key.StartsWith(prefix, StringComparison.Ordinal))
                break;
            ids.Add(key[prefix.Length..]);
        }

        return ids;
    }

    internal static List<string> CollectEqualityRangeIds(
        Func<string, string, List<string>> rangeKeys,
        string collection,
        string field,
        string? minInclusive,
        string? maxExclusive)
    {
        // Equality keys have the form i, collection, field, canonical value, then id, all
        // separated by U+001F.
        var prefix = $"i\u001F{collection}"
            + $"\u001F{field}"
            + "\u001F";
        // A null lower bound starts at the field's first value, and a null upper bound runs to the
        // end of the field.
        var lo = minInclusive is null ? prefix : prefix + minInclusive;
        var hi = maxExclusive is null
            ? LorrovexDocumentDirectory.SuccessorPrefix(prefix)
            : prefix + maxExclusive;
        // Integers compare by number, which key order does not follow ("n:i:5" sorts after
        // "n:i:15"), so two integer bounds read the field's whole integer lane and check each value.
        var integers = minInclusive?.StartsWith("n:i:", StringComparison.Ordinal) == true
            && maxExclusive?.StartsWith("n:i:", StringComparison.Ordinal) == true;
        if (integers)
        {
            lo = prefix + "n:i:";
            hi = LorrovexDocumentDirectory.SuccessorPrefix(lo);
        }

        // A document can appear under several values, so ids are deduplicated.
        var idSet = new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in rangeKeys(lo, hi))
        {
            if (!key.StartsWith(prefix, StringComparison.Ordinal))
                break;
            var lastSep = key.LastIndexOf('\u001F');
            if (integers && (LorrovexCanonicalIndexValue.Compare(key[prefix.Length..lastSep], minInclusive!) < 0
                || LorrovexCanonicalIndexValue.Compare(key[prefix.Length..lastSep], maxExclusive!) >= 0))
                continue;
            // Keys with no separator after the prefix, or with an empty id, are skipped.
            if (lastSep > prefix.Length - 1 && lastSep < key.Length - 1)
                idSet.Add(key[(lastSep + 1)..]);
        }

        // The result is in ordinal id order, not value order.
        var ids = idSet.ToList();
        ids.Sort(StringComparer.Ordinal);
        return ids;
    }

    internal static List<string> CollectTypedWindow(
        Func<string, string, List<string>> rangeKeys,
        string collection,
        string field,
        long minInclusive,
        long maxExclusive,
        bool descending,
        int skip,
        int limit)
    {
        var prefix = $"t\u001F{collection}"
            + $"\u001F{field}"
            + "\u001F";
        // Typed keys use the Int64 order-key encoding, so the scan bounds are the encoded min and
        // max.
        var lo = prefix + LorrovexDocumentDirectory.EncodeInt64OrderKey(minInclusive, false);
        var hi = prefix + LorrovexDocumentDirectory.EncodeInt64OrderKey(maxExclusive, false);
        var ids = new List<string>();
        // Ascending needs only skip + limit keys; descending takes its window from the end, so it
        // reads the whole range. If skip + limit would overflow, the cap becomes int.MaxValue;
        // e.g. skip 2 and limit 3 read five keys and return the last three.
        var take = descending || skip > int.MaxValue - Math.Max(limit, 0) ? int.MaxValue : skip + limit;
        foreach (var key in rangeKeys(lo, hi))
        {
            if (!key.StartsWith(prefix, StringComparison.Ordinal))
                break;
            var lastSep = key.LastIndexOf('\u001F');
            if (lastSep <= prefix.Length - 1 || lastSep >= key.Length - 1)
                continue;
            ids.Add(key[(lastSep + 1)..]);
            if (ids.Count >= take)
                break;
        }

        // Reversal makes skip and limit count from the largest value.
        if (descending)
            ids.Reverse();

        if (skip > 0)
        {
            if (skip >= ids.Count)
                return new List<string>();
            ids.RemoveRange(0, skip);
        }

        if (ids.Count > limit)
            ids.RemoveRange(limit, ids.Count - limit);

        return ids;
    }

    internal static List<string> CollectCompoundWindow(
        Func<string, string, int, List<string>> rangeKeys,
        string collection,
        string eqField,
        string eqCanon,
        bool descending,
        int skip,
        int limit)
    {
        // Compound keys include the direction letter, so postings are stored in query order and no
        // reversal is needed.
        var prefix = $"p\u001F{collection}"
            + $"\u001F{eqField}"
            + $"\u001F{eqCanon}"
            + "\u001F"
            + (descending ? "d" : "a")
            + "\u001F";
        var hi = LorrovexDocumentDirectory.SuccessorPrefix(prefix);
        var ids = new List<string>();
        var skipped = 0;
        // The reader is told to return at most skip + limit keys, with a negative limit counted as
        // zero and overflow capped at int.MaxValue; e.g. skip 10 and limit 5 ask for 15.
        var take = skip > int.MaxValue - Math.Max(limit, 0)
            ? int.MaxValue
            : skip + Math.Max(limit, 0);
        foreach (var key in rangeKeys(prefix, hi, take))
        {
            if (!key.StartsWith(prefix, StringComparison.Ordinal))
                break;
            var lastSep = key.LastIndexOf('\u001F');
            if (lastSep <= prefix.Length - 1 || lastSep >= key.Length - 1)
                continue;
            // Only well-formed keys count toward the skip.
            if (skipped < skip)
            {
                skipped++;
                continue;
            }

            ids.Add(key[(lastSep + 1)..]);
            if (ids.Count >= limit)
                break;
        }

        return ids;
    }
}
