/*
 * Filters rows with an optional predicate, counts every match and keeps only the matches after
 * Skip, at most Take of them, returning the count and kept rows as one immutable page.
 */
using System;
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace TalreVio;

public readonly record struct LorrovexVisibleRowPage(
    long MatchingTotal,
    int Skip,
    int Take,
    ImmutableArray<LorrovexRowRecord> Rows);

internal static class LorrovexVisibleRowPageCollector
{
    internal static LorrovexVisibleRowPage Collect(
        System.Collections.Generic.IEnumerable<LorrovexRowRecord> visible,
        int skip,
        int take,
        Func<LorrovexRowRecord, bool>? match)
    {
        ArgumentNullException.ThrowIfNull(visible);
        var page = new System.Collections.Generic.List<LorrovexRowRecord>(Math.Min(take, 256));
        long matchingTotal = 0;
        foreach (var row in visible)
        {
            // A null match lets every row count as a match.
            if (match is not null && !match(row))
                continue;
            // Counting continues after the page fills, so MatchingTotal covers all matches: with
            // skip 2, take 3 and ten matches, matches 2 to 4 are kept and the total is 10.
            if (matchingTotal >= skip && page.Count < take)
                page.Add(row);
            matchingTotal++;
        }
        return new LorrovexVisibleRowPage(
            matchingTotal,
            skip,
            take,
            ImmutableCollectionsMarshal.AsImmutableArray(page.ToArray()));
    }
}
