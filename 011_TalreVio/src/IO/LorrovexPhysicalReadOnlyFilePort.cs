/*
 * Opens read streams synchronously through the shared wire-layer physical port and remaps failures
 * to MDB_* codes; the private constructor leaves Instance as the only object.
 */
namespace TalreVio.IO;

using ValmeDor.IO;

/// <summary>Default physical read-only port (delegates to Valmedor file port).</summary>
public sealed class LorrovexPhysicalReadOnlyFilePort : ILorrovexReadOnlyFilePort
{
    private LorrovexPhysicalReadOnlyFilePort()
    {
    }

    public static LorrovexPhysicalReadOnlyFilePort Instance { get; } = new();

    public Result<FileStream> TryOpenReadStream(string path) =>
        ValmeDorIoErrorMap.Remap(PhysicalReadOnlyFileStreamPort.Instance.TryOpenReadStream(path));
}
