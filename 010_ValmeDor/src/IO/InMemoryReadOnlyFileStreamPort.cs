using System.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace ValmeDor.IO;

/// <summary>
/// Serves read-only streams from byte arrays keyed by path, for deterministic tests and simulation.
/// </summary>
/// <remarks>
/// The port returns a <see cref="FileStream"/> like the physical port, so each open copies the bytes
/// into a private temporary file that is deleted when the stream is closed.
/// </remarks>
public sealed class InMemoryReadOnlyFileStreamPort : IReadOnlyFileStreamPort, IAsyncReadOnlyFileStreamPort
{
    private readonly Dictionary<string, byte[]> _storage;

    /// <summary>The dictionary is kept by reference, so later additions are served too.</summary>
    public InMemoryReadOnlyFileStreamPort(Dictionary<string, byte[]> storage)
    {
        ArgumentNullException.ThrowIfNull(storage);
        _storage = storage;
    }

    /// <summary>Same codes as <see cref="PhysicalReadOnlyFileStreamPort"/>: MW_PATH and MW_NOT_FOUND.</summary>
    public Result<FileStream> TryOpenReadStream(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (string.IsNullOrWhiteSpace(path))
        {
            return Result.Error<FileStream>(new SimpleError("Path is required.", "MW_PATH"));
        }

        if (!_storage.TryGetValue(path, out byte[]? bytes))
        {
            return Result.Error<FileStream>(new SimpleError($"File not found: {path}", "MW_NOT_FOUND"));
        }

        string tempPath = Path.Combine(Path.GetTempPath(), "valmedor-mem-" + Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(tempPath, bytes);
        return Result.Success(
            new FileStream(
                tempPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete,
                bufferSize: 4096,
                options: FileOptions.RandomAccess | FileOptions.DeleteOnClose));
    }

    /// <summary>The open runs synchronously; cancellation is checked once, before it starts.</summary>
    public Task<Result<FileStream>> TryOpenReadStreamAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(this.TryOpenReadStream(path));
    }
}
