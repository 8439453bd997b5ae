/*
 * Encodes and checks a 4,096-byte page: bytes 0-3 hold the magic, 4-7 the page id, 8-9 the payload
 * length, 12-15 a CRC, and 16 onward a 4,080-byte payload area. Encode writes exactly what
 * TryDecode checks, and TryVerifyEncodedPagesParallel runs TryDecode over every page of a
 * concatenated image. The CRC covers the whole payload area, padding included, but not the header.
 */
using TalreVio.Hashing;

namespace TalreVio.Pages;

/// <summary>Bounded 4,096-byte row page with CRC over a fixed 4,080-byte payload capacity.</summary>
internal static class LorrovexChecksummedPage
{
    internal const int PageByteLength = 4096;
    internal const int HeaderByteLength = 16;
    /// <summary>
    /// 4096 - 16 = 4080 bytes of payload per page.
    /// </summary>
    internal const int PayloadByteLength = PageByteLength - HeaderByteLength;

    internal static ReadOnlySpan<byte> MagicAscii => "MPG1"u8;

    internal static void Encode(Span<byte> page, uint pageId, ReadOnlySpan<byte> payload)
    {
        if (page.Length < PageByteLength)
            throw new ArgumentException("Page buffer must be at least 4096 bytes.", nameof(page));

        if (payload.Length > PayloadByteLength)
            throw new ArgumentException("Payload exceeds page payload capacity.", nameof(payload));

        // Zeroing first makes the unused tail of the payload area and bytes 10-11 deterministic,
        // which the CRC over the full area depends on.
        page[..PageByteLength].Clear();
        MagicAscii.CopyTo(page);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(page[4..], pageId);
        // The cast is lossless because the payload was checked to be at most 4,080 bytes.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(page[8..], (ushort)payload.Length);
        payload.CopyTo(page[HeaderByteLength..]);
        var crc = LorrovexIeeeCrc32.Compute(page.Slice(HeaderByteLength, PayloadByteLength));
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(page[12..], crc);
    }

    internal static Result TryDecode(
        ReadOnlySpan<byte> page,
        out uint pageId,
        Span<byte> payloadDestination,
        out int payloadLength)
    {
        // Failures before the header is read leave both outputs at 0; pageId is set once the magic
        // matches.
        pageId = 0;
        payloadLength = 0;
        if (page.Length < PageByteLength)
            return Result.Error(new Robotico.Result.Errors.SimpleError("Page shorter than 4096 bytes.", "MDB_PAGE"));

        if (!page[..4].SequenceEqual(MagicAscii))
            return Result.Error(new Robotico.Result.Errors.SimpleError("Page magic mismatch.", "MDB_PAGE"));

        pageId = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(page[4..]);
        var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(page[8..]);
        // E.g. a stored length of 5,000 fails here even if the CRC would match.
        if (length > PayloadByteLength)
            return Result.Error(new Robotico.Result.Errors.SimpleError("Page payload length exceeds capacity.", "MDB_PAGE"));

        var expectedCrc = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(page[12..]);
        // The CRC check runs before the destination size check, so a too-small buffer is only
        // reported for an intact page.
        var actualCrc = LorrovexIeeeCrc32.Compute(page.Slice(HeaderByteLength, PayloadByteLength));
        if (expectedCrc != actualCrc)
            return Result.Error(new Robotico.Result.Errors.SimpleError("Page payload CRC mismatch.", "MDB_PAGE_CRC"));

        if (payloadDestination.Length < length)
            return Result.Error(new Robotico.Result.Errors.SimpleError("Page payload destination too small.", "MDB_PAGE"));

        page.Slice(HeaderByteLength, length).CopyTo(payloadDestination);
        payloadLength = length;
        return Result.Success();
    }

    /// <summary>Concatenated staged pages must contain an exact multiple of 4,096 bytes.</summary>
    internal static Result TryVerifyEncodedPagesParallel(ReadOnlySpan<byte> concatenatedPages)
    {
        // E.g. 8,192 bytes is two pages, 5,000 bytes fails here, and 0 bytes succeeds below.
        if (concatenatedPages.Length % PageByteLength != 0)
            return Result.Error(new Robotico.Result.Errors.SimpleError("Page image length is not a multiple of 4096.", "MDB_PAGE"));

        var pageCount = concatenatedPages.Length / PageByteLength;
        if (pageCount == 0)
            return Result.Success();

        // The span is copied to an array because the parallel lambda cannot capture a span.
        var owned = concatenatedPages.ToArray();
        var parallelism = Math.Min(Environment.ProcessorCount, pageCount);
        var results = new Result[pageCount];
        System.Threading.Tasks.Parallel.For(
            0,
            pageCount,
            new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = parallelism },
            i =>
            {
                var page = owned.AsSpan(i * PageByteLength, PageByteLength);
                Span<byte> scratch = stackalloc byte[PayloadByteLength];
                results[i] = TryDecode(page, out _, scratch, out _);
            });

        // Results are scanned in page order, so the reported error comes from the lowest-numbered
        // bad page, whichever thread finished first.
        for (var i = 0; i < results.Length; i++)
        {
            if (results[i].IsError(out var error))
                return Result.Error(error);
        }

        return Result.Success();
    }
}
