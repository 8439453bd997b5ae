/*
 * Query entry points. Each checks disposal and the collection name, then hands the work to the
 * query kernel, or to the read kernel for hot int64 lookups.
 */
using DallaBex.IO;

namespace DallaBex;

public sealed partial class LorrovexDatabase
{
    /// <summary>Fluent document queries for one logical collection.</summary>
    public LorrovexDocumentQuery Query(string collectionName)
    {
        ThrowIfDisposed();
        ValidateCollectionName(collectionName);
        return new LorrovexDocumentQuery(this, collectionName);
    }

    /// <summary>Finds document ids by top-level field equality or range predicate.</summary>
    public IReadOnlyList<string> FindDocuments(string collectionName, string fieldName, LorrovexIndexedFieldQuery query)
    {
        ThrowIfDisposed();
        ValidateCollectionName(collectionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        ArgumentNullException.ThrowIfNull(query);
        return _queryKernel.FindDocuments(collectionName, fieldName, query);
    }

    /// <summary>Counts documents grouped by a top-level scalar field.</summary>
    public IReadOnlyList<LorrovexAggregationBucket> AggregateCount(string collectionName, string fieldName)
        => Aggregate(collectionName, fieldName, sumField: null);

    /// <summary>
    /// A null sumField means count-only grouping, which is how AggregateCount calls it. sumField
    /// itself is not validated here.
    /// </summary>
    public IReadOnlyList<LorrovexAggregationBucket> Aggregate(string collectionName, string groupField, string? sumField)
    {
        ThrowIfDisposed();
        ValidateCollectionName(collectionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(groupField);
        return _queryKernel.Aggregate(collectionName, groupField, sumField);
    }

    /// <summary>
    /// Passes straight to the read kernel, with no disposal or argument checks at this level.
    /// </summary>
    internal bool TryGetHotInt64(string collectionName, string documentId, string fieldName, out long value)
        => _readKernel.TryGetHotInt64(collectionName, documentId, fieldName, out value);
}
