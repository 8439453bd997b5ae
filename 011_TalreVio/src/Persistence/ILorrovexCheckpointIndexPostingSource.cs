/*
 * Supplies secondary-index postings for a checkpoint. The composer accepts it through its optional
 * indexPostingSource parameter, and the export takes the same segments, reuse set and type-count
 * arrays that the composer takes.
 */
using System.Collections.Immutable;
using Robotico.Result;

namespace TalreVio.Persistence;

internal interface ILorrovexCheckpointIndexPostingSource
{
    bool HasAnySecondaryIndexes();

    Result<byte[]> TryExportIndexPostingsV1PayloadFromCheckpointSegments(
        ImmutableArray<(LorrovexTypeDescriptor Schema, ImmutableArray<LorrovexRowRecord> Rows)> segmentsInSchemaOrder,
        IReadOnlySet<string> reuseCatalogTypes,
        int[] oldTypeCounts,
        int[] newTypeCounts);
}
