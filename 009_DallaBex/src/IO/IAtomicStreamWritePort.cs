namespace DallaBex.IO;

/// <summary>
/// Entry point for atomic file replacement; each call returns a session the caller must dispose.
/// </summary>
public interface IAtomicStreamWritePort
{
    /// <summary>
    /// Opens a writable stream that is atomically moved to <paramref name="path"/> on commit.
    /// </summary>
    IAtomicStreamReplace BeginReplace(string path);
}
