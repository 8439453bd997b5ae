namespace TalreVio.IO;

using ValmeDor.IO;

/// <summary>
/// Engine-side port for read-only database file streams. It is the wire-layer port under the Lorrovex name, so
/// any implementation can also be handed to the ValmeDor adapters; errors use <c>MDB_*</c> codes.
/// </summary>
public interface ILorrovexReadOnlyFilePort : IReadOnlyFileStreamPort
{
}
