namespace DallaBex;

/// <summary>
///     One <c>QueryAggregateByIndex</c> bucket: distinct key, count, and the
///     integer sum across matching documents for an optional numeric sum
///     field.
/// </summary>
/// <param name="key">The index key the bucket aggregates over.</param>
/// <param name="count">The number of documents in the bucket.</param>
/// <param name="sum">The sum across the optional numeric sum field.</param>
public readonly struct LorrovexAggregationBucket(string key, int count, long sum)
{
    /// <summary>Gets the bucket's key in the queried secondary index.</summary>
    public string Key { get; } = key;

    /// <summary>Gets the number of documents in the bucket.</summary>
    public int Count { get; } = count;

    /// <summary>Gets the sum across the optional numeric sum field.</summary>
    public long Sum { get; } = sum;
}
