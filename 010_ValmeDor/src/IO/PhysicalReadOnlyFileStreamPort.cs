/*
 * Opens an existing file as a read-only FileStream wrapped in a Result, turning a blank path or a
 * missing file into error results instead of exceptions. The async method only checks cancellation
 * and then reuses the synchronous path. A single shared instance is exposed through Instance.
 */
using System.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace ValmeDor.IO;

/// <summary>Physical file adapter (no impurity in core types).</summary>
public sealed class PhysicalReadOnlyFileStreamPort : IReadOnlyFileStreamPort, IAsyncReadOnlyFileStreamPort
{
    public static PhysicalReadOnlyFileStreamPort Instance { get; } = new();

    private PhysicalReadOnlyFileStreamPort()
    {
    }

    public Result<FileStream> TryOpenReadStream(string path)
    {
        // A null path throws here, while empty or whitespace paths fall through to the MW_PATH
        // error result.
        ArgumentNullException.ThrowIfNull(path);
        if (string.IsNullOrWhiteSpace(path))
        {
            return Result.Error<FileStream>(new SimpleError("Path is required.", "MW_PATH"));
        }

        if (!File.Exists(path))
        {
            return Result.Error<FileStream>(new SimpleError($"File not found: {path}", "MW_NOT_FOUND"));
        }

        // FileShare.ReadWrite lets other handles keep reading or writing. Exceptions from the
        // FileStream constructor are not converted into error results.
        return Result.Success(
            new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite,
                bufferSize: 4096,
                options: FileOptions.RandomAccess));
    }

    public Task<Result<FileStream>> TryOpenReadStreamAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Completes synchronously, and cancellation is observed only before the open.
        return Task.FromResult(this.TryOpenReadStream(path));
    }
}
