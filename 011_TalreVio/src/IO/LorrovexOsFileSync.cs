namespace TalreVio.IO;

using ValmeDor.IO;

/// <summary>OS flush helpers for durable single-write-plane commits.</summary>
internal static class LorrovexOsFileSync
{
    /// <summary>Flushes buffered data durably through the wire file-sync helper.</summary>
    internal static void FlushDataDurable(FileStream stream) => ValmeDor.IO.LorrovexOsFileSync.FlushDataDurable(stream);
}
