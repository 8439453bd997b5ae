using System.IO;
using Robotico.Result;

namespace ValmeDor.IO;

/// <summary>Port for read-only file streams (impurity boundary).</summary>
public interface IReadOnlyFileStreamPort
{
    Result<FileStream> TryOpenReadStream(string path);
}
