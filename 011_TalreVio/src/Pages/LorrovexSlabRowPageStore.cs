/*
 * Copies byte windows out of a memory-mapped slab by treating the file as consecutive 4,080-byte
 * logical pages. Each page a read touches is read from the accessor, optionally checked against a
 * stored per-page CRC, encoded as a checksummed 4,096-byte page and pinned in the cache this store
 * owns. TryCopy copies from the pinned payload, unpins it, and warms the following page when a
 * read reaches a page's end. Dispose releases the cache only, not the accessor.
 */
using System.IO.MemoryMappedFiles;
using TalreVio.Binary;
using TalreVio.Buffers;

namespace TalreVio.Pages;

/// <summary>Row reads through checksummed 4 KB frames pinned from a slab accessor (bounded cache only).</summary>
internal sealed class LorrovexSlabRowPageStore : IDisposable
{
    internal const int MaxFrameCount = 256;

    private readonly MemoryMappedViewAccessor _accessor;
    private readonly long _fileLengthBytes;
    private readonly LorrovexBoundedPageCache _cache;
    /// <summary>
    /// Optional CRC per logical page, indexed by page id; pages with no entry are not checked
    /// against it.
    /// </summary>
    private readonly uint[]? _storedPageCrcs;
    private bool _disposed;

    internal LorrovexSlabRowPageStore(
        MemoryMappedViewAccessor accessor,
        long fileLengthBytes,
        int frameCount,
        uint[]? storedPageCrcs = null)
    {
        ArgumentNullException.ThrowIfNull(accessor);
        ArgumentOutOfRangeException.ThrowIfNegative(fileLengthBytes);

        _accessor = accessor;
        _fileLengthBytes = fileLengthBytes;
        _cache = new LorrovexBoundedPageCache(frameCount);
        _storedPageCrcs = storedPageCrcs;
    }

    internal int FrameCount => _cache.FrameCount;

    internal LorrovexBufferPoolStats GetStats() => _cache.GetStats();

    /// <summary>Scales cache frames to the per-database RAM budget (bounded, never file-sized).</summary>
    internal static int ResolveFrameCount(long maxPinnedBytes)
    {
        // Zero means no budget; the cache constructor rejects zero, so this value cannot be passed
        // on as a frame count.
        if (maxPinnedBytes <= 0)
            return 0;

        var fromBudget = maxPinnedBytes / LorrovexChecksummedPage.PageByteLength;
        var logicalCpu = Environment.ProcessorCount;
        var floor = Math.Max(8, logicalCpu * 2);
        // E.g. 40,960 bytes gives 10 frames, raised to the floor of 16 on 8 CPUs; 8 MiB gives
        // 2,048, capped at 256.
        return (int)Math.Clamp(fromBudget, floor, MaxFrameCount);
    }

    internal Result TryCopy(long fileOffset, Span<byte> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (destination.Length == 0)
            return Result.Success();

        if (fileOffset < 0 || fileOffset > _fileLengthBytes)
            return Result.Error(new Robotico.Result.Errors.SimpleError("Row page window offset is outside the mapped file.", "MDB_PAGE"));

        var end = fileOffset + destination.Length;
        if (end < fileOffset || end > _fileLengthBytes)
            return Result.Error(new Robotico.Result.Errors.SimpleError("Row page window exceeds the mapped file.", "MDB_PAGE"));

        var destinationOffset = 0;
        var remaining = fileOffset;
        while (destinationOffset < destination.Length)
        {
            // Offsets are logical payload offsets, not physical page positions: e.g. offset 5,000
            // is page 1 at byte 920, and its first chunk is at most 4,080 - 920 = 3,160 bytes.
            var logicalPage = remaining / LorrovexChecksummedPage.PayloadByteLength;
            if (logicalPage > uint.MaxValue)
                return Result.Error(new Robotico.Result.Errors.SimpleError("Row page id exceeds 32-bit page space.", "MDB_PAGE"));

            var pageId = (uint)logicalPage;
            var pageOffset = (int)(remaining % LorrovexChecksummedPage.PayloadByteLength);
            var chunk = Math.Min(destination.Length - destinationOffset, LorrovexChecksummedPage.PayloadByteLength - pageOffset);

            // Each chunk takes its own pin, which the finally below releases even when the copy
            // fails.
            var ensure = EnsurePinned(pageId);
            if (ensure.IsError(out var ensureError))
                return Result.Error(ensureError);

            try
            {
                var payloadResult = _cache.TryGetPinnedPayload(pageId, out var payload);
                if (payloadResult.IsError(out var payloadError))
                    return payloadResult;

                if (pageOffset + chunk > payload.Length)
                    return Result.Error(new Robotico.Result.Errors.SimpleError("Row page payload shorter than requested window.", "MDB_PAGE"));

                payload.Span.Slice(pageOffset, chunk).CopyTo(destination.Slice(destinationOffset, chunk));
            }
            finally
            {
                _cache.Unpin(pageId);
            }

            remaining += chunk;
            destinationOffset += chunk;
            // When this chunk reached the page's end, the next page is loaded if possible and left
            // cached but unpinned; any failure there is ignored.
            if (pageOffset + chunk >= LorrovexChecksummedPage.PayloadByteLength)
                TryWarmPage(pageId + 1u);
        }

        return Result.Success();
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _cache.Dispose();
    }

    private Result EnsurePinned(uint pageId)
    {
        if (_cache.TryPinCached(pageId))
            return Result.Success();

        // Page n starts at n × 4,080 bytes in the file; e.g. in a 10,000-byte file, page 2 starts
        // at 8,160 and holds 1,840 bytes.
        var pageOffset = (long)pageId * LorrovexChecksummedPage.PayloadByteLength;
        if (pageOffset >= _fileLengthBytes)
            return Result.Error(new Robotico.Result.Errors.SimpleError("Row page starts past the mapped file.", "MDB_PAGE"));

        var logicalLength = (int)Math.Min(
            LorrovexChecksummedPage.PayloadByteLength,
            _fileLengthBytes - pageOffset);
        var payload = System.Buffers.ArrayPool<byte>.Shared.Rent(LorrovexChecksummedPage.PayloadByteLength);
        try
        {
            _accessor.ReadArray(pageOffset, payload, 0, logicalLength);
            var window = payload.AsSpan(0, logicalLength);
            // The stored CRC is compared with a CRC of the raw window, before encoding adds the
            // page's own CRC.
            var actualCrc = LorrovexSlabPageCrcV1WireCodec.ComputeWindowCrc(window);
            if (_storedPageCrcs is not null &&
                pageId < (uint)_storedPageCrcs.Length &&
                _storedPageCrcs[pageId] != actualCrc)
            {
                return Result.Error(new Robotico.Result.Errors.SimpleError(
                    "Stored slab page CRC mismatch.",
                    "MDB_PAGE_CRC"));
            }

            Span<byte> encoded = stackalloc byte[LorrovexChecksummedPage.PageByteLength];
            // TryPin decodes this image again, checking its CRC, then copies it into a frame; on
            // success the caller holds one pin.
            LorrovexChecksummedPage.Encode(encoded, pageId, window);
            return _cache.TryPin(pageId, encoded);
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(payload);
        }
    }

    private void TryWarmPage(uint pageId)
    {
        var pageOffset = (long)pageId * LorrovexChecksummedPage.PayloadByteLength;
        if (pageOffset >= _fileLengthBytes)
            return;

        var ensure = EnsurePinned(pageId);
        // Unpin balances EnsurePinned's pin, whether that was a cache hit or a fresh load, so the
        // warmed page stays evictable.
        if (ensure.IsSuccess())
            _cache.Unpin(pageId);
    }
}
