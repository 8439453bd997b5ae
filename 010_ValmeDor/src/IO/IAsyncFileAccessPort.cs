namespace ValmeDor.IO;

/// <summary>Port for whole-file access by path (async path).</summary>
public interface IAsyncFileAccessPort
{
    /// <summary>True when a file exists at <paramref name="path"/>.</summary>
    Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>Reads the whole file.</summary>
    Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>Replaces the file's content so that readers see either the old or the new bytes.</summary>
    Task WriteAllBytesAtomicAsync(string path, ReadOnlyMemory<byte> content, CancellationToken cancellationToken = default);

    /// <summary>Appends <paramref name="data"/> at the end of the file, creating it when absent.</summary>
    Task AppendAllBytesAsync(string path, ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default);

    /// <summary>Deletes the file; a missing file is not an error.</summary>
    Task DeleteFileIfExistsAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>Length of the file in bytes.</summary>
    Task<long> GetFileLengthBytesAsync(string path, CancellationToken cancellationToken = default);
}
