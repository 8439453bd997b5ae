using System.IO;
using Robotico.Result;

namespace ValmeDor.IO;

/// <summary>Port for read-only file streams (async path).</summary>
public interface IAsyncReadOnlyFileStreamPort
{
    Task<Result<FileStream>> TryOpenReadStreamAsync(string path, CancellationToken cancellationToken = default);
}
