/*
 * Makes a freshly composed checkpoint file at tempPath the new primary, in one of two ways. The
 * simple way replaces the primary file outright. The other way appends the composed file's live
 * sections to the end of the existing primary, then rewrites the 512-byte header with shifted
 * offsets and writes a new page-CRC section after the appended bytes. Appending is attempted only
 * when its conditions hold, and any append error falls back to replacement. On success the result
 * is the new primary length.
 */
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using TalreVio.Binary;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Checkpoint;

internal static class LorrovexCheckpointPrimaryPublisher {
    /// <summary>
    /// Appending is abandoned once the grown primary would be more than this many times the
    /// composed length.
    /// </summary>
    internal const int CompactWhenPhysicalExceedsLiveMultiple = 3;

    internal static Result<long> TryPublish(string primaryPath, string tempPath, long composedPrimaryLength,
        bool encryptionAtRest, bool compactPrimary) {
        ArgumentException.ThrowIfNullOrWhiteSpace(primaryPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(tempPath);

        // Replacement is forced when encryption or compaction is requested, when there is no
        // primary yet, or when the composed file has nothing beyond its header.
        if (encryptionAtRest || compactPrimary || !File.Exists(primaryPath) ||
            composedPrimaryLength <= 512) {
            return TryReplace(primaryPath, tempPath, composedPrimaryLength);
        }

        long oldLength = new FileInfo(primaryPath).Length;
        if (oldLength <= 0) {
            return TryReplace(primaryPath, tempPath, composedPrimaryLength);
        }

        // The projection is the old file plus everything after the composed header. For example,
        // with a 4,000-byte composed file, an old length of 10,000 projects to 13,488, which
        // exceeds 12,000, so the file is replaced. An old length of 6,000 projects to 9,488, so
        // the code appends.
        long projected = oldLength + composedPrimaryLength - 512;
        if (projected > composedPrimaryLength * (long)CompactWhenPhysicalExceedsLiveMultiple) {
            return TryReplace(primaryPath, tempPath, composedPrimaryLength);
        }

        Result<long> appendResult = TryAppendRelocateAndSeal(primaryPath, tempPath, oldLength);
        if (appendResult.IsSuccess(out long appended, out _)) {
            return Result.Success(appended);
        }

        // Replacement is the fallback for any append error returned as a Result. Exceptions other
        // than IOException still propagate.
        return TryReplace(primaryPath, tempPath, composedPrimaryLength);
    }

    private static Result<long> TryReplace(string primaryPath, string tempPath, long composedPrimaryLength) {
        try {
            if (File.Exists(primaryPath)) {
                // No backup is kept, and tempPath no longer exists after the swap.
                File.Replace(tempPath, primaryPath, destinationBackupFileName: null);
            } else {
                File.Move(tempPath, primaryPath);
            }

            return Result.Success(composedPrimaryLength);
        } catch (IOException ex) {
            return Result.Error<long>(new SimpleError($"Checkpoint replace failed: {ex.Message}", "MDB_CHECKPOINT_IO"));
        }
    }

    private static Result<long> TryAppendRelocateAndSeal(string primaryPath, string tempPath, long oldLength) {
        try {
            using FileStream temp = new(tempPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20,
                FileOptions.SequentialScan);
            byte[] header = new byte[512];
            temp.ReadExactly(header);
            // The parser receives the composed file's full length so it can check the header's
            // offsets against it.
            Result<LorrovexFileHeader> parsed = LorrovexHeaderParser.TryParse(header, temp.Length);
            if (!parsed.IsSuccess(out LorrovexFileHeader composed, out IError parseError)) {
                return Result.Error<long>(parseError);
            }

            Result<int> contentEndResult = TryFindLiveContentEnd(temp, composed);
            if (!contentEndResult.IsSuccess(out int contentEnd, out IError contentError)) {
                return Result.Error<long>(contentError);
            }

            int schemaStart = checked((int)composed.SchemaOffsetBytes);
            // The live range must start past the header and end after the schema start.
            if (schemaStart < 512 || contentEnd <= schemaStart) {
                return Result.Error<long>(new SimpleError("Composed primary live range is invalid.",
                    "MDB_CHECKPOINT_IO"));
            }

            using (FileStream dest = new(primaryPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 1 << 20,
                       FileOptions.SequentialScan)) {
                // The copied bytes begin exactly at the old end of file, which is what the shift
                // computed below relies on.
                dest.Position = oldLength;
                temp.Position = schemaStart;
                CopyStreamRange(temp, dest, contentEnd - schemaStart);
            }

            long sealedEnd = oldLength + (contentEnd - schemaStart);
            // Every absolute offset from the composed header moves by this amount. For example, an
            // old length of 6,000 and a schema offset of 512 give a shift of 5,488, so the schema
            // that sat at 512 in the composed file is found at 6,000.
            ulong shift = (ulong)oldLength - composed.SchemaOffsetBytes;
            return TrySealRelocatedHeaderAndPageCrcs(primaryPath, composed, shift, sealedEnd);
        } catch (IOException ex) {
            return Result.Error<long>(new SimpleError($"Checkpoint append failed: {ex.Message}", "MDB_CHECKPOINT_IO"));
        }
    }

    private static Result<long> TrySealRelocatedHeaderAndPageCrcs(string primaryPath, LorrovexFileHeader composed,
        ulong shift, long contentEnd) {
        int window = LorrovexSlabPageCrcV1WireCodec.WindowByteLength;
        // This is a ceiling division. For example, 10,000 bytes with 4,096-byte windows gives 3
        // windows, and a zero length gives none.
        int windowCount = contentEnd == 0 ? 0 : (int)((contentEnd + window - 1L) / window);
        // The CRC section occupies 28 bytes plus 4 per window. With the 3 windows above, that is
        // 40 bytes.
        int crcSectionByteLength = 28 + windowCount * 4;
        long sealedLength = contentEnd + crcSectionByteLength;

        byte[] sealedHeader = LorrovexCheckpointPrimaryHeaderEncoder.Build512(
            composed.SchemaOffsetBytes + shift,
            composed.SchemaByteLength,
            composed.SchemaCrc32,
            composed.SchemaXxHash64,
            composed.DataRegionOffsetBytes + shift,
            (ulong)sealedLength,
            composed.DataRegionCrc32,
            composed.IndexPostingsOffsetBytes == 0 ? 0 : composed.IndexPostingsOffsetBytes + shift,
            composed.TypeCardinalityOffsetBytes == 0 ? 0 : composed.TypeCardinalityOffsetBytes + shift,
            composed.EngineBuildId,
            composed.SlabCompressionKind,
            composed.LastCheckpointedTxnId);

        using FileStream dest = new(primaryPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 1 << 20);
        // The file is extended first so the CRC section has room past contentEnd. The CRCs
        // themselves cover only bytes 0 through contentEnd, which includes the old content and the
        // old header.
        dest.SetLength(sealedLength);
        Result<uint[]> crcsResult = TryComputePhysicalWindowCrcs(dest, contentEnd);
        if (!crcsResult.IsSuccess(out uint[] crcs, out IError crcError)) {
            return Result.Error<long>(crcError);
        }

        // Windows that overlap the header are checksummed as they will read once the sealed header
        // is in place.
        for (int i = 0; i < crcs.Length && i * (long)window < sealedHeader.Length; i++) {
            long start = i * (long)window;
            int take = (int)Math.Min(window, contentEnd - start);
            byte[] bytes = new byte[take];
            dest.Position = start;
            dest.ReadExactly(bytes);
            int overlap = (int)Math.Min(take, sealedHeader.Length - start);
            // Only the prefix that overlaps the sealed header is replaced. With 4,096-byte
            // windows, that is the first 512 bytes of window 0.
            sealedHeader.AsSpan((int)start, overlap).CopyTo(bytes);
            crcs[i] = LorrovexSlabPageCrcV1WireCodec.ComputeWindowCrc(bytes);
        }

        Result<byte[]> sectionResult = LorrovexSlabPageCrcV1WireCodec.TryComposeSection(crcs);
        if (!sectionResult.IsSuccess(out byte[] section, out IError sectionError)) {
            return Result.Error<long>(sectionError);
        }

        // The CRC section is written before the header, and the header is written last. Until that
        // final write, the file still begins with its old header.
        dest.Position = contentEnd;
        dest.Write(section);

        dest.Position = 0;
        dest.Write(sealedHeader);
        dest.Flush(flushToDisk: true);
        return Result.Success(sealedLength);
    }

    private static Result<uint[]> TryComputePhysicalWindowCrcs(FileStream dest, long contentEnd) {
        int window = LorrovexSlabPageCrcV1WireCodec.WindowByteLength;
        int windowCount = contentEnd == 0 ? 0 : (int)((contentEnd + window - 1L) / window);
        if (windowCount == 0) {
            return Result.Success(Array.Empty<uint>());
        }

        // Parallel work is used only for 8 or more windows, and never with more threads than there
        // are windows.
        int degreeOfParallelism = windowCount >= 8
            ? Math.Min(Environment.ProcessorCount, windowCount)
            : 1;

        if (degreeOfParallelism == 1 || contentEnd < window * 8) {
            uint[] serial = new uint[windowCount];
            byte[] scratch = new byte[window];
            for (int i = 0; i < windowCount; i++) {
                long start = i * (long)window;
                int take = (int)Math.Min(window, contentEnd - start);
                dest.Position = start;
                dest.ReadExactly(scratch, 0, take);
                serial[i] = LorrovexSlabPageCrcV1WireCodec.ComputeWindowCrc(scratch.AsSpan(0, take));
            }

            return Result.Success(serial);
        }

        // Writes still held in the FileStream buffer are flushed so the memory map below reads the
        // same bytes the stream holds.
        dest.Flush(flushToDisk: false);
        uint[] crcs = new uint[windowCount];
        using MemoryMappedFile mapped = MemoryMappedFile.CreateFromFile(
            dest,
            null,
            dest.Length,
            MemoryMappedFileAccess.Read,
            HandleInheritability.None,
            leaveOpen: true);
        using MemoryMappedViewAccessor accessor =
            mapped.CreateViewAccessor(0, contentEnd, MemoryMappedFileAccess.Read);

        // Each worker gets its own scratch buffer from the local-init delegate, and each iteration
        // writes only its own crcs slot.
        Parallel.For(
            0,
            windowCount,
            new ParallelOptions { MaxDegreeOfParallelism = degreeOfParallelism },
            () => new byte[window],
            (i, _, scratch) => {
                long start = i * (long)window;
                int take = (int)Math.Min(window, contentEnd - start);
                accessor.ReadArray(start, scratch, 0, take);
                crcs[i] = LorrovexSlabPageCrcV1WireCodec.ComputeWindowCrc(scratch.AsSpan(0, take));
                return scratch;
            },
            _ => { });

        return Result.Success(crcs);
    }

    private static Result<int> TryFindLiveContentEnd(FileStream temp, LorrovexFileHeader header) {
        // This value is the composed file's payload length clamped to the file length. It is the
        // returned end whenever the walk finds no CRC section.
        int firstTrailer = checked((int)Math.Min(header.FilePayloadLengthBytes, (ulong)temp.Length));
        int cursor;
        // The walk starts at the type-cardinality section if one is present, and otherwise at the
        // index-postings section.
        if (header.TypeCardinalityOffsetBytes > 0) {
            cursor = checked((int)header.TypeCardinalityOffsetBytes);
        } else if (header.IndexPostingsOffsetBytes > 0) {
            cursor = checked((int)header.IndexPostingsOffsetBytes);
        } else {
            return Result.Error<int>(new SimpleError("Composed primary has no trailer cursor for append.",
                "MDB_CHECKPOINT_IO"));
        }

        const int trailerProbeBytes = 20;
        byte[] probe = new byte[trailerProbeBytes];
        // Each trailer begins with a 20-byte header, and only headers that fit entirely before the
        // bound are probed.
        while (cursor + trailerProbeBytes <= firstTrailer) {
            temp.Position = cursor;
            temp.ReadExactly(probe);
            // Reaching a page-CRC section ends the live range there, so the composed file's own
            // CRC section is never appended.
            if (LorrovexSlabPageCrcV1WireCodec.LooksLikeSection(probe)) {
                return Result.Success(cursor);
            }

            if (!LooksLikeKnownTrailer(probe)) {
                break;
            }

            // Bytes 12 to 15 of each trailer header hold its payload length. For example, at
            // cursor 9,000 a payload of 300 moves the cursor to 9,320.
            int payloadLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(probe.AsSpan(12)));
            cursor = checked(cursor + trailerProbeBytes + payloadLength);
        }

        return Result.Success(firstTrailer);
    }

    private static bool LooksLikeKnownTrailer(ReadOnlySpan<byte> header20) {
        // Two trailer kinds are recognized by their 8-byte magic, and two more by their codecs'
        // own section checks.
        return header20[..8].SequenceEqual(LorrovexIndexPostingsSectionConstants.MagicAscii)
               || header20[..8].SequenceEqual(LorrovexTypeCardinalitySectionConstants.MagicAscii)
               || LorrovexIndexBTreePagesV1WireCodec.LooksLikeSection(header20)
               || LorrovexLeadingInt32PrimaryKeyMapsV1WireCodec.LooksLikeSection(header20);
    }

    private static void CopyStreamRange(Stream source, Stream dest, int byteCount) {
        byte[] buffer = new byte[1 << 20];
        int remaining = byteCount;
        while (remaining > 0) {
            int read = source.Read(buffer, 0, Math.Min(buffer.Length, remaining));
            if (read == 0) {
                // EndOfStreamException derives from IOException, so a short copy becomes an append
                // error and leads to replacement.
                throw new EndOfStreamException("Composed primary ended before the live range was copied.");
            }

            dest.Write(buffer, 0, read);
            remaining -= read;
        }
    }
}
