/*
 * Binds the checkpoint publisher contract to the static primary publisher through one stateless
 * shared instance.
 */
namespace TalreVio.Persistence;

using Publication = Checkpoint.LorrovexCheckpointPrimaryPublisher;

/// <summary>Publishes composed temp primaries to the live primary path.</summary>
internal sealed class LorrovexCheckpointPublisherAdapter : ILorrovexCheckpointPublisher
{
    internal static readonly LorrovexCheckpointPublisherAdapter Instance = new();

    /// <summary>
    /// All five arguments are forwarded unchanged and the publisher's Result is returned as is.
    /// </summary>
    public Robotico.Result.Result<long> TryPublish(
        string primaryPath,
        string tempPath,
        long composedPrimaryLength,
        bool encryptionAtRest,
        bool compactPrimary) =>
        Publication.TryPublish(primaryPath, tempPath, composedPrimaryLength, encryptionAtRest, compactPrimary);
}
