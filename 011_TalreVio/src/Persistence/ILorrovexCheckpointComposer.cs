/*
 * Writes a full checkpoint image to a stream from a header template, the schema bytes and per-type
 * row segments.
 */
using System.Collections.Immutable;
using Robotico.Result;

namespace TalreVio.Persistence;

internal interface ILorrovexCheckpointComposer
{
    /// <summary>
    /// Only dest, templateHeader, schemaBytes and segmentsInSchemaOrder are required. Every later
    /// parameter defaults to null.
    /// </summary>
    Result<long> TryComposeSegmentedToStream(
        Stream dest,
        LorrovexFileHeader templateHeader,
        ReadOnlySpan<byte> schemaBytes,
        ImmutableArray<(LorrovexTypeDescriptor Schema, ImmutableArray<LorrovexRowRecord> Rows)> segmentsInSchemaOrder,
        ILorrovexCheckpointIndexPostingSource? indexPostingSource = null,
        byte[]?[]? copiedRawSegments = null,
        IReadOnlySet<string>? reuseCatalogTypes = null,
        int[]? oldTypeCounts = null,
        int[]? newTypeCounts = null,
        byte[]?[][]? preEncodedSegmentBodies = null,
        int[]?[]? leadingInt32PrimaryKeys = null);
}
