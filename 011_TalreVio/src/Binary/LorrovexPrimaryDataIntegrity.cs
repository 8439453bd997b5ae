/*
 * Checks a mapped primary file's slab data region against the CRC32 stored in its header. Files
 * with a format revision below 2 pass without a check. For revision 2 and later, the region runs
 * from DataRegionOffsetBytes up to the first section that follows it. That section is the index
 * postings if set, else the type cardinality section, else the end of the payload. The region is
 * read in 64 KiB chunks and the CRC is accumulated across them. Range and size problems are
 * checked before any bytes are read.
 */
using System.IO.MemoryMappedFiles;
using TalreVio.Hashing;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Binary;

/// <summary>Primary slab region whole-file integrity (<see cref="LorrovexFileHeader.DataRegionCrc32"/>).</summary>
internal static class LorrovexPrimaryDataIntegrity
{
    internal static Result ValidateDataRegionChecksum(
        MemoryMappedViewAccessor accessor,
        LorrovexFileHeader header,
        long actualFileLengthBytes)
    {
        if (header.FormatRevision < 2)
        {
            return Result.Success();
        }

        // A stored CRC of zero is treated as an absent field, not as a checksum value.
        if (header.DataRegionCrc32 == 0)
        {
            return Result.Error(
                new SimpleError(
                    "Primary data region CRC32 field is missing for format revision 2.",
                    "MDB_DATA_CRC",
                    ErrorSeverity.Fatal));
        }

        var dataOffsetUlong = header.DataRegionOffsetBytes;
        var rawPayload = header.FilePayloadLengthBytes;
        if (rawPayload < dataOffsetUlong)
        {
            return Result.Error(
                new SimpleError(
                    "Primary data region length underflow.",
                    "MDB_DATA_RANGE",
                    ErrorSeverity.Fatal));
        }

        var dataLengthUlong = rawPayload - dataOffsetUlong;
        var slabRegionEnd = rawPayload;
        // Index postings take precedence over type cardinality. For example, with the data at
        // offset 64 and postings at 4160, exactly 4096 bytes are hashed.
        if (header.IndexPostingsOffsetBytes > 0)
        {
            slabRegionEnd = header.IndexPostingsOffsetBytes;
        }
        else if (header.TypeCardinalityOffsetBytes > 0)
        {
            slabRegionEnd = header.TypeCardinalityOffsetBytes;
        }

        // The region must be non-empty and must end inside the actual file.
        if (slabRegionEnd <= dataOffsetUlong || slabRegionEnd > (ulong)actualFileLengthBytes)
        {
            return Result.Error(
                new SimpleError(
                    "Slab region end offset out of range.",
                    "MDB_DATA_RANGE",
                    ErrorSeverity.Fatal));
        }

        dataLengthUlong = slabRegionEnd - dataOffsetUlong;

        if ((ulong)actualFileLengthBytes < rawPayload)
        {
            return Result.Error(
                new SimpleError(
                    "Primary file shorter than declared payload.",
                    "MDB_FILE_SIZE",
                    ErrorSeverity.Fatal));
        }

        var dataLength = checked((long)dataLengthUlong);
        const int chunkSize = 64 * 1024;
        var buffer = new byte[chunkSize];
        var baseOffset = checked((long)dataOffsetUlong);
        // Standard CRC-32 framing: the state starts at all ones, and the final value is XORed with
        // all ones.
        var crcState = uint.MaxValue;
        var processed = 0L;
        while (processed < dataLength)
        {
            // Only the last chunk is short; 100,000 bytes are read as 65,536 and then 34,464.
            var take = (int)Math.Min(chunkSize, dataLength - processed);
            accessor.ReadArray(baseOffset + processed, buffer, 0, take);
            crcState = LorrovexIeeeCrc32.Accumulate(crcState, buffer.AsSpan(0, take));
            processed += take;
        }

        var finalCrc = crcState ^ uint.MaxValue;

        if (finalCrc != header.DataRegionCrc32)
        {
            return Result.Error(
                new SimpleError(
                    "Primary data region CRC32 mismatch.",
                    "MDB_DATA_CRC",
                    ErrorSeverity.Fatal));
        }

        return Result.Success();
    }
}
