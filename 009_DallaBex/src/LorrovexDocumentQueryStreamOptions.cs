
/*
 * Immutable, validated settings for streaming query results in batches: an id cap per batch, an
 * optional approximate byte cap, whether JSON bodies are included, and the ordinal to resume
 * after. The constructor rejects out-of-range values with InvalidArgument, and equality compares
 * all four settings by value.
 */
namespace DallaBex;

/// <summary>Caps for streamed query batching.</summary>
public sealed class LorrovexDocumentQueryStreamOptions : IEquatable<LorrovexDocumentQueryStreamOptions>
{
    /// <summary>Hard upper bound for ids materialized per streamed batch (bounded proof path).</summary>
    public const int HardEngineMaxDocumentIdsPerBatch = 65_536;

    public LorrovexDocumentQueryStreamOptions(
        int maxDocumentIdsPerBatch,
        int? maxApproximateUtf8BytesPerBatch = null,
        bool includeJsonBodies = false,
        int resumeAfterOrdinal = -1)
    {
        // For example, 65_536 is accepted, while 0 or 65_537 throws.
        if (maxDocumentIdsPerBatch <= 0 || maxDocumentIdsPerBatch > HardEngineMaxDocumentIdsPerBatch)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                $"maxDocumentIdsPerBatch must be in 1..{HardEngineMaxDocumentIdsPerBatch}.");
        }

        // Null means no byte cap; any value that is set must be at least 1.
        if (maxApproximateUtf8BytesPerBatch is int capBytes && capBytes < 1)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "maxApproximateUtf8BytesPerBatch must be at least 1 when set.");
        }

        // -1 means start from the beginning. For example, -2 throws, while 0 resumes after ordinal
        // 0.
        if (resumeAfterOrdinal < -1)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "resumeAfterOrdinal must be -1 (start) or a non-negative snapshot ordinal.");
        }

        MaxDocumentIdsPerBatch = maxDocumentIdsPerBatch;
        MaxApproximateUtf8BytesPerBatch = maxApproximateUtf8BytesPerBatch;
        IncludeJsonBodies = includeJsonBodies;
        ResumeAfterOrdinal = resumeAfterOrdinal;
    }

    public int MaxDocumentIdsPerBatch { get; }

    public int? MaxApproximateUtf8BytesPerBatch { get; }

    public bool IncludeJsonBodies { get; }

    /// <summary>Snapshot ordinal to resume after; <c>-1</c> starts from the beginning.</summary>
    public int ResumeAfterOrdinal { get; }

    /// <inheritdoc />
    public bool Equals(LorrovexDocumentQueryStreamOptions? other)
    {
        // Value equality over all four properties. GetHashCode combines the same four, so equal
        // options hash alike.
        return other is not null
               && MaxDocumentIdsPerBatch == other.MaxDocumentIdsPerBatch
               && MaxApproximateUtf8BytesPerBatch == other.MaxApproximateUtf8BytesPerBatch
               && IncludeJsonBodies == other.IncludeJsonBodies
               && ResumeAfterOrdinal == other.ResumeAfterOrdinal;
    }

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as LorrovexDocumentQueryStreamOptions);

    /// <inheritdoc />
    public override int GetHashCode() =>
        HashCode.Combine(MaxDocumentIdsPerBatch, MaxApproximateUtf8BytesPerBatch, IncludeJsonBodies, ResumeAfterOrdinal);
}
