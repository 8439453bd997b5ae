using System.IO;

namespace ValmeDor.IO;

/// <summary>OS flush helpers shared by the engines' durable commit paths.</summary>
public static class LorrovexOsFileSync
{
    /// <summary>
    /// Flushes the managed buffer and asks the OS to write the file's data through to the device
    /// (fsync on Unix, FlushFileBuffers on Windows) before returning.
    /// </summary>
    public static void FlushDataDurable(FileStream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        stream.Flush(flushToDisk: true);
    }
}
