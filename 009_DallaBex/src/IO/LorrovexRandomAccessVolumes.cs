namespace DallaBex.IO;

/// <summary>
/// Resolves a whole-file access port into the distinct synchronous and asynchronous volume
/// contracts used by the runtime storage hot path.
/// </summary>
internal static class LorrovexRandomAccessVolumes
{
    internal static IRandomAccessVolume Adapt(IFileAccessPort files)
    {
        ArgumentNullException.ThrowIfNull(files);
        // An object that already implements the volume contract is returned as is, without
        // wrapping.
        if (files is IRandomAccessVolume volume)
            return volume;
        if (files is IAsyncFileAccessPort asyncFiles)
            return new DualFileAccessVolume(files, asyncFiles);

        // With only a synchronous port, the async members are served over the synchronous calls.
        return new AsyncOverSyncRandomAccessVolume(files);
    }
}
