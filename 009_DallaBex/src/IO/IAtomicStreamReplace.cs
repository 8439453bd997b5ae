using System;
using System.IO;

namespace DallaBex.IO;

/// <summary>
/// Replaces a file through a caller-owned <see cref="System.IO.Stream"/> that can be published atomically by
/// <see cref="Commit"/>. <see cref="Dispose"/> discards staged content when commit was not called.
/// </summary>
public interface IAtomicStreamReplace : IDisposable
{
    /// <summary>
    /// Writable, seekable stream for staging the replacement.
    /// </summary>
    Stream Stream { get; }

    /// <summary>
    /// When true, the implementation did not truncate an existing file to empty at <see cref="IAtomicStreamWritePort.BeginReplace"/>;
    /// old bytes remain until <see cref="Commit"/> replaces them in one step.
    /// When false, the file may have been reset at begin; callers should not
    /// assume the old content is still visible until commit completes.
    /// </summary>
    bool PreservesExistingFileUntilCommit { get; }

    /// <summary>
    /// Publishes the staged stream at the target path in one step; without it, Dispose discards the
    /// staged content.
    /// </summary>
    void Commit();
}
