/*
 * Serves reads against one published state by layering an overlay of in-memory documents over a
 * document directory read at a fixed root. The constructor pins that root through the directory
 * when a directory exists, and later lookups prefer the pin over the bare root page id. Point
 * reads check the overlay first and then resolve the directory blob from RAM pages or the pager.
 * Id enumeration and counting merge overlay ids into directory results without counting an id
 * twice when both hold it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DallaBex;

/// <summary>
/// Immutable overlay and committed directory for external reads.
/// Overlay holds published document buffers; directory points at paged blobs.
/// </summary>
internal sealed class LorrovexPublishedReadSnapshot
{
    internal LorrovexPublishedReadSnapshot(
        Dictionary<string, Dictionary<string, LorrovexStoredDocument>> overlay,
        List<Dictionary<string, LorrovexStoredDocument>> pinned,
        LorrovexDocumentDirectory? directory,
        LorrovexDocumentPager? pager,
        int rootPageId,
        ulong generation,
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire>? indexDefinitions = null,
        LorrovexPageGeneration? ramPages = null)
    {
        Overlay = overlay;
        Pinned = pinned;
        Directory = directory;
        Pager = pager;
        RootPageId = rootPageId;
        Generation = generation;
        RootPin = directory?.PinRoot(rootPageId);
        IndexDefinitions = indexDefinitions ?? Array.Empty<LorrovexSecondaryIndexDefinitionWire>();
        RamPages = ramPages;
    }

    /// <summary>Published documents, by collection and id.</summary>
    internal Dictionary<string, Dictionary<string, LorrovexStoredDocument>> Overlay { get; }

    internal List<Dictionary<string, LorrovexStoredDocument>> Pinned { get; }

    internal LorrovexDocumentDirectory? Directory { get; }
    internal LorrovexDocumentPager? Pager { get; }
    internal int RootPageId { get; }
    internal LorrovexBtreeRootPin? RootPin { get; }
    internal ulong Generation { get; }
    internal IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> IndexDefinitions { get; }
    internal LorrovexPageGeneration? RamPages { get; }

    /// <summary>
    /// Overlay entries shadow directory entries with the same id. A directory blob is served from
    /// RamPages when they hold it, and otherwise from the pager only if its offset is non-negative;
    /// a blob that neither can serve yields null.
    /// </summary>
    internal LorrovexStoredDocument? TryGetDocument(string collectionName, string documentId)
    {
        if (Overlay.TryGetValue(collectionName, out var bucket)
            && bucket.TryGetValue(documentId, out var hotDoc))
        {
            return hotDoc;
        }

        if (Directory != null && TryGetBlob(collectionName, documentId, out var blob))
        {
            if (RamPages != null && RamPages.TryRead(blob, out var pageDoc))
            {
                return pageDoc;
            }

            if (Pager != null && blob.Offset >= 0)
            {
                return LorrovexStoredDocument.FromLocator(Pager, blob);
            }
        }

        return null;
    }

    /// <summary>
    /// Directory ids (capped at limit) and in-range overlay ids are merged through an ordinal set,
    /// then sorted and cut to limit. For example, with limit 2, directory ids a and c and overlay
    /// id b give a, b.
    /// </summary>
    internal List<string> EnumerateIds(
        string collectionName,
        string? minInclusive = null,
        string? maxExclusive = null,
        int limit = int.MaxValue)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (Directory != null)
        {
            foreach (var id in EnumerateDirectoryIds(collectionName, minInclusive, maxExclusive, limit))
            {
                seen.Add(id);
            }
        }

        if (Overlay.TryGetValue(collectionName, out var bucket))
        {
            foreach (var id in bucket.Keys)
            {
                if ((minInclusive == null || string.CompareOrdinal(id, minInclusive) >= 0)
                    && (maxExclusive == null || string.CompareOrdinal(id, maxExclusive) < 0))
                {
                    seen.Add(id);
                }
            }
        }

        var list = seen.ToList();
        list.Sort(StringComparer.Ordinal);
        if (list.Count > limit)
        {
            list.RemoveRange(limit, list.Count - limit);
        }

        return list;
    }

    /// <summary>
    /// Starts from the directory count, taken at the pin when one exists, and adds each in-range
    /// overlay id that the directory does not already hold. That check uses the pin, or Contains
    /// when there is no pin. With no directory, every in-range overlay id is counted.
    /// </summary>
    internal int CountIds(string collectionName, string? minInclusive = null, string? maxExclusive = null)
    {
        var count = RootPin != null && Directory != null
            ? Directory.CountIdsAtPin(RootPin, collectionName, minInclusive, maxExclusive)
            : Directory?.CountIds(collectionName, minInclusive, maxExclusive) ?? 0;
        if (!Overlay.TryGetValue(collectionName, out var bucket))
        {
            return count;
        }

        foreach (var id in bucket.Keys)
        {
            if ((minInclusive == null || string.CompareOrdinal(id, minInclusive) >= 0)
                && (maxExclusive == null || string.CompareOrdinal(id, maxExclusive) < 0)
                && !(Directory != null && RootPin != null && Directory.TryGetBlobAtPin(RootPin, collectionName, id, out _))
                && (Directory == null || RootPin != null || !Directory.Contains(collectionName, id)))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// The directory's descending walk at the pin applies skip and limit itself only when every
    /// in-range overlay id already exists at the pin. Otherwise, or when there is no pin, the full
    /// ascending merge is reversed and trimmed here.
    /// </summary>
    internal IReadOnlyList<string> EnumerateIdsDescending(
        string collectionName,
        string? minInclusive,
        string? maxExclusive,
        int skip,
        int limit)
    {
        if (Directory == null || RootPin == null)
        {
            var fallback = EnumerateIds(collectionName, minInclusive, maxExclusive, int.MaxValue);
            fallback.Reverse();
            return ApplySkipLimit(fallback, skip, limit);
        }

        if (Overlay.TryGetValue(collectionName, out var bucket))
        {
            foreach (var id in bucket.Keys)
            {
                if ((minInclusive == null || string.CompareOrdinal(id, minInclusive) >= 0)
                    && (maxExclusive == null || string.CompareOrdinal(id, maxExclusive) < 0)
                    && !Directory.TryGetBlobAtPin(RootPin, collectionName, id, out _))
                {
                    var fallback = EnumerateIds(collectionName, minInclusive, maxExclusive, int.MaxValue);
                    fallback.Reverse();
                    return ApplySkipLimit(fallback, skip, limit);
                }
            }
        }

        return Directory.EnumerateIdsDescendingAtPin(
            RootPin,
            collectionName,
            minInclusive,
            maxExclusive,
            skip,
            limit);
    }

    /// <summary>
    /// Trims the list in place. For example, five ids with skip 2 and limit 2 keep the third and
    /// fourth; a skip at or beyond the count returns an empty array.
    /// </summary>
    private static IReadOnlyList<string> ApplySkipLimit(List<string> published, int skip, int limit)
    {
        if (skip > 0 && skip < published.Count)
        {
            published.RemoveRange(0, skip);
        }
        else if (skip >= published.Count)
        {
            return Array.Empty<string>();
        }

        if (limit < published.Count)
        {
            published.RemoveRange(limit, published.Count - limit);
        }

        return published;
    }

    /// <summary>
    /// Callers check that Directory is non-null before calling.
    /// </summary>
    private bool TryGetBlob(
        string collectionName,
        string documentId,
        out LorrovexPrimaryV3Codec.BlobRef blob)
    {
        if (RootPin != null)
        {
            return Directory!.TryGetBlobAtPin(RootPin, collectionName, documentId, out blob);
        }

        return Directory!.TryGetBlobAtRoot(RootPageId, collectionName, documentId, out blob);
    }

    /// <summary>Directory ids in the key range, read at the pinned root when present.</summary>
    private List<string> EnumerateDirectoryIds(
        string collectionName,
        string? minInclusive,
        string? maxExclusive,
        int limit)
    {
        if (RootPin != null)
        {
            return Directory!.EnumerateIdsAtPin(
                RootPin,
                collectionName,
                minInclusive,
                maxExclusive,
                limit);
        }

        return Directory!.EnumerateIdsAtRoot(
            RootPageId,
            collectionName,
            minInclusive,
            maxExclusive,
            limit);
    }
}
