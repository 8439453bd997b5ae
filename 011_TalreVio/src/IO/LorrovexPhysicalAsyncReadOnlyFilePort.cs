/*
 * Opens read streams asynchronously through the shared wire-layer physical port and passes the
 * awaited result through ValmeDorIoErrorMap, so failures carry MDB_* codes.
 */
namespace TalreVio.IO;

using ValmeDor.IO;

/// <summary>Default physical async read-only port (delegates to Valmedor file port).</summary>
public sealed class LorrovexPhysicalAsyncReadOnlyFilePort : ILorrovexAsyncReadOnlyFilePort
{
    /// <summary>
    /// Private, so Instance is the only object of this type.
    /// </summary>
    private LorrovexPhysicalAsyncReadOnlyFilePort()
    {
    }

    public static LorrovexPhysicalAsyncReadOnlyFilePort Instance { get; } = new();

    public Task<Result<FileStream>> TryOpenReadStreamAsync(string path, CancellationToken cancellationToken = default) =>
        ValmeDorIoErrorMap.RemapAsync(
            PhysicalReadOnlyFileStreamPort.Instance.TryOpenReadStreamAsync(path, cancellationToken));
}
