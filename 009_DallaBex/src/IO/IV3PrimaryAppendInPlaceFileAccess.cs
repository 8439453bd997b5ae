namespace DallaBex.IO;

/// <summary>
/// Optional adapter capability for safely committing an append in place (truncate at
/// <c>truncateOffset</c>, tail, CRC).
/// </summary>
public interface IV3PrimaryAppendInPlaceFileAccess : IFileAccessPort
{
    /// <summary>
    /// Writes truncate + tail + finalized IEEE CRC on the underlying store as one buffered commit.
    /// The CRC must be computed across the assembled final bytes (<c>body || tail</c>) and must
    /// land after <paramref name="tail" /> is written so a crash between leaves a mismatch instead
    /// of a half-persisted mutation.
    /// </summary>
    void CommitV3AppendInPlace(
        string path,
        long truncateOffset,
        ReadOnlySpan<byte> tail,
        ulong sequence,
        uint schemaVersion);

    /// <summary>
    /// When the pre-tail bytes are arithmetically equal to the arena prefix established by a prior
    /// full write, pass the saved <see cref="LorrovexInPlaceCrcState" /> to skip both the
    /// open streaming scan and the redundant prefix CRC combine. Returns the advanced state so the
    /// next append can chain without re-reading bytes already known good.
    /// </summary>
    LorrovexInPlaceCrcState CommitV3AppendInPlace(
        string path,
        long truncateOffset,
        ReadOnlySpan<byte> tail,
        ulong sequence,
        uint schemaVersion,
        LorrovexInPlaceCrcState? crcHint)
    {
        // This default ignores crcHint and returns a default state with HasMid false, so callers
        // fall back to a full CRC on the next append.
        CommitV3AppendInPlace(path, truncateOffset, tail, sequence, schemaVersion);
        return default;
    }

    /// <summary>Persists the ready-to-write tail prepared outside exclusive transaction locks.</summary>
    LorrovexInPlaceCrcState CommitV3AppendInPlace(
        string path,
        long truncateOffset,
        ReadOnlySpan<byte> tail,
        ulong sequence,
        uint schemaVersion,
        LorrovexInPlaceCrcState? crcHint,
        int arenaAppendLength
    ) => CommitV3AppendInPlace(path, truncateOffset, tail, sequence, schemaVersion, crcHint);

    /// <summary>
    /// Writes the prepared append without copying its mapped bytes into a temporary delegate frame.
    /// The default adapter preserves existing durable fallback behavior for simple ports and tests.
    /// </summary>
    ValueTask<LorrovexInPlaceCrcState> CommitV3AppendInPlaceAsync(
        string path,
        long truncateOffset,
        ReadOnlyMemory<byte> tail,
        ulong sequence,
        uint schemaVersion,
        LorrovexInPlaceCrcState? crcHint,
        int arenaAppendLength,
        CancellationToken cancellationToken = default
    )
    {
        // Cancellation is checked only once, before the synchronous commit; once that commit
        // starts it runs to completion whatever the token does afterwards.
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(
            CommitV3AppendInPlace(
                path,
                truncateOffset,
                tail.Span,
                sequence,
                schemaVersion,
                crcHint,
                arenaAppendLength
            )
        );
    }
}
