namespace ValmeDor.IO;

/// <summary>Port for whole-file access by path (synchronous path, impurity boundary).</summary>
public interface IFileAccessPort
{
    /// <summary>True when a file exists at <paramref name="path"/>.</summary>
    bool FileExists(string path);

    /// <summary>Reads the whole file.</summary>
    byte[] ReadAllBytes(string path);

    /// <summary>Replaces the file's content so that readers see either the old or the new bytes.</summary>
    void WriteAllBytesAtomic(string path, ReadOnlyMemory<byte> content);

    /// <summary>Appends <paramref name="data"/> at the end of the file, creating it when absent.</summary>
    void AppendAllBytes(string path, ReadOnlyMemory<byte> data);

    /// <summary>Deletes the file; a missing file is not an error.</summary>
    void DeleteFileIfExists(string path);

    /// <summary>Length of the file in bytes.</summary>
    long GetFileLengthBytes(string path);
}
