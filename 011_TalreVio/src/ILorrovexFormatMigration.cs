using Robotico.Result;

namespace TalreVio;

/// <summary>
/// Pure transformation from a v1 on-disk image to the current format revision. Implementations must not
/// read or write the source file; they receive the v1 bytes as a <see cref="ReadOnlyMemory{T}"/>, must
/// produce a complete v2 image via <see cref="LorrovexFormatMigrationContext.DestinationStream"/>, and must
/// treat the source bytes as strictly read-only.
/// </summary>
public interface ILorrovexFormatMigration
{
    /// <summary>
    /// Format revision expected on disk before <see cref="TryMigrate"/> runs.
    /// </summary>
    uint FromRevision { get; }

    /// <summary>
    /// Format revision published to disk after <see cref="TryMigrate"/> succeeds.
    /// </summary>
    uint ToRevision { get; }

    /// <summary>
    /// Produces a v2 image from the v1 image referenced by <see cref="LorrovexFormatMigrationContext.SourceImage"/>
    /// and writes it to <see cref="LorrovexFormatMigrationContext.DestinationStream"/>. The source bytes must
    /// not be modified.
    /// </summary>
    Result TryMigrate(LorrovexFormatMigrationContext context);
}
