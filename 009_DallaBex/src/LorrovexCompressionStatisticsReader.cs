/*
 * Builds a compression report from the primary file and in-memory state. It runs through the live
 * store's Read callback. The whole primary is read and, when at-rest encryption is configured,
 * opened before its format is checked. A missing, empty or non-V3 primary makes every in-memory
 * document count as raw, using its UTF-8 payload length. A V3 primary instead has its blob catalog
 * parsed, and each cataloged document still in state is classed as Zstd or raw by its blob's
 * compression algorithm.
 */
using System;
using DallaBex.Security;
using static DallaBex.LorrovexPrimaryV3Codec;

namespace DallaBex;

internal static class LorrovexCompressionStatisticsReader
{
    internal static LorrovexCompressionStatistics Capture(LorrovexLiveStore live, LorrovexVolumeSession volume)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(volume);

        return live.Read(state => CaptureAssumingReadLock(state, volume));
    }

    private static LorrovexCompressionStatistics CaptureAssumingReadLock(
        LorrovexInMemoryDatabaseState state,
        LorrovexVolumeSession volume)
    {
        var logicalDocumentCount = 0L;
        var zstdPayloadCount = 0L;
        var rawPayloadCount = 0L;
        var zstdLogicalBytes = 0L;
        var storedZstdBytes = 0L;
        var storedLorrovexJsonBytes = 0L;
        var primaryFileLengthBytes = volume.InnerFiles.FileExists(volume.Path)
            ? volume.InnerFiles.GetFileLengthBytes(volume.Path)
            : 0L;
        // A zero length skips the read. The condition below short-circuits, so IsV3Primary never
        // sees the empty array.
        var primaryFileBytes = primaryFileLengthBytes > 0
            ? volume.InnerFiles.ReadAllBytes(volume.Path)
            : Array.Empty<byte>();
        var primaryBytes = volume.AtRestEncryption is null
            ? primaryFileBytes
            : Security.LorrovexAtRestEncryptionCodec.OpenPrimary(primaryFileBytes, volume.AtRestEncryption);
        if (primaryFileLengthBytes == 0 || !IsV3Primary(primaryBytes))
        {
            foreach (var bucket in state.Collections.Values)
            {
                logicalDocumentCount += bucket.Count;
                foreach (var document in bucket.Values)
                {
                    rawPayloadCount++;
                    storedLorrovexJsonBytes += document.Utf8Payload.Length;
                }
            }

            return new LorrovexCompressionStatistics(
                logicalDocumentCount,
                zstdPayloadCount,
                rawPayloadCount,
                zstdLogicalBytes,
                storedZstdBytes,
                storedLorrovexJsonBytes,
                primaryFileLengthBytes);
        }

        // This context is used only to parse the catalog; each blob's own CompressionAlgorithm
        // decides how it is counted.
        var compressionContext = LorrovexPrimaryCodecContext.FromOptions(
            new LorrovexCompressionOptions
            {
                Algorithm = LorrovexCompressionAlgorithm.Zstd,
            });
        foreach (var blobs in ParseCachedPrimary(primaryBytes, compressionContext).Catalog)
        {
            foreach (var blob in blobs.Value)
            {
                // Catalog entries with no document in state are skipped. Documents in state but
                // absent from the catalog are not counted on this path.
                var payload = state.TryGetDocument(blobs.Key, blob.Key);
                if (payload is null)
                {
                    continue;
                }

                logicalDocumentCount++;
                var logicalLength = payload.Utf8Payload.Length;
                // Logical bytes come from the in-memory payload and stored bytes from the blob
                // length. Example: a 1000-byte document stored as a 300-byte Zstd blob adds 1000
                // to zstdLogicalBytes and 300 to storedZstdBytes.
                if (blob.Value.CompressionAlgorithm == LorrovexCompressionAlgorithm.Zstd)
                {
                    zstdPayloadCount++;
                    zstdLogicalBytes += logicalLength;
                    storedZstdBytes += blob.Value.Length;
                }
                else
                {
                    rawPayloadCount++;
                    storedLorrovexJsonBytes += blob.Value.Length;
                }
            }
        }

        return new LorrovexCompressionStatistics(
            logicalDocumentCount,
            zstdPayloadCount,
            rawPayloadCount,
            zstdLogicalBytes,
            storedZstdBytes,
            storedLorrovexJsonBytes,
            primaryFileLengthBytes);
    }
}
