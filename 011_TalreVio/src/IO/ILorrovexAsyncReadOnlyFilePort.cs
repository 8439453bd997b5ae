namespace TalreVio.IO;

using ValmeDor.IO;

/// <summary>
/// Engine-side port for read-only database file streams (async path); the async counterpart of
/// <see cref="ILorrovexReadOnlyFilePort"/>.
/// </summary>
public interface ILorrovexAsyncReadOnlyFilePort : IAsyncReadOnlyFileStreamPort
{
}
