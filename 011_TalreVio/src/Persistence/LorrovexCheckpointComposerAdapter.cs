/*
 * Exposes the segmented checkpoint composer contract through a single shared instance whose one
 * method passes every argument, in the same order, to the static binary primary composer and
 * returns its result.
 */
namespace TalreVio.Persistence;

using System.Collections.Immutable;
using Implementation = Checkpoint.LorrovexBinaryPrimaryCheckpointComposer;

/// <summary>Forwards segmented checkpoint composition to the default in-process implementation.</summary>
internal sealed class LorrovexCheckpointComposerAdapter : ILorrovexCheckpointComposer
{
    /// <summary>
    /// The adapter holds no state, so this one instance can serve every caller.
    /// </summary>
    internal static readonly LorrovexCheckpointComposerAdapter Instance = new();

    /// <summary>
    /// Optional arguments default to null and reach the implementation as null; no argument is
    /// checked or altered here.
    /// </summary>
    public Robotico.Result.Result<long> TryComposeSegmentedToStream(
        Stream dest,
        LorrovexFileHeader templateHeader,
        ReadOnlySpan<byte> schemaBytes,
        ImmutableArray<(LorrovexTypeDescriptor Schema, ImmutableArray<LorrovexRowRecord> Rows)> segmentsInSchemaOrder,
        ILorrovexCheckpointIndexPostingSource? indexPostingSource = null,
        byte[][]? copiedRawSegments = null,
        IReadOnlySet<string>? reuseCatalogTypes = null,
        int[]? oldTypeCounts = null,
        int[]? newTypeCounts = null,
        byte[][][]? preEncodedSegmentBodies = null,
        int[][]? leadingInt32PrimaryKeys = null) =>
        Implementation.TryComposeSegmentedToStream(
            dest,
            templateHeader,
            schemaBytes,
            segmentsInSchemaOrder,
            indexPostingSource,
            copiedRawSegments,
            reuseCatalogTypes,
            oldTypeCounts,
            newTypeCounts,
            preEncodedSegmentBodies,
            leadingInt32PrimaryKeys);
}
