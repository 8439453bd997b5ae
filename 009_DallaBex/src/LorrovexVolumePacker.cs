/*
 * Stores a database as one file: the primary image, then the journal, index catalog and directory
 * sidecar bytes, then a footer holding the four lengths and a CRC-32 of everything before it. Pack
 * folds existing sidecar files into that layout and deletes them. TryUnpack reverses it, writing
 * each segment back to its own file and cutting the primary back to its own length. Ports offering
 * both random reads and atomic stream replacement use chunked streaming paths; other ports go
 * through whole-file byte arrays limited to 2 GiB per segment. TryCommitV3InPlacePacked and the
 * slide helpers edit a packed primary in place, moving the trailing segments and rewriting the
 * footer so the layout stays contiguous.
 */
using System;
using System.Buffers;
using System.IO;
using DallaBex.IO;
using DallaBex.Security;
using ValmeDor.Hashing;

namespace DallaBex
{
    /// <summary>Single-file volume — WAL and directory tail appended after the database image.</summary>
    internal static class LorrovexVolumePacker
    {
        /// <summary>
        /// Size of the buffer rented from the shared pool for every chunked copy and CRC pass, so
        /// streaming paths use one 1 MiB buffer however long the file is.
        /// </summary>
        const int CopyChunk = 1024 * 1024;

        /// <summary>
        /// Returns false when the file is missing or has no readable footer, returns true after
        /// splitting, and throws when the footer parses but its CRC does not match the payload.
        /// Each sidecar is written only if it is absent and non-empty. All sidecars are written
        /// before the primary is cut back, so an interruption leaves the full packed copy still in
        /// the primary.
        /// </summary>
        internal static bool TryUnpack(IFileAccessPort files, string primaryPath)
        {
            ArgumentNullException.ThrowIfNull(files);
            if (!files.FileExists(primaryPath))
                return false;

            // A footer probe at the tail avoids reading the whole file just to learn it is not
            // packed.
            if (files is IRandomAccessFilePort probe && !LooksPacked(files, probe, primaryPath))
                return false;

            if (files is IAtomicStreamWritePort atomicStream &&
                files is IRandomAccessFilePort randomFile &&
                LorrovexVolumeLayout.TryReadFromTail(files, randomFile, primaryPath, out var streamLayout))
            {
                // The CRC is checked before anything is extracted, so on this path a damaged
                // volume produces no sidecar files.
                if (!LorrovexVolumeLayout.VerifyPayloadCrc(
                        randomFile,
                        primaryPath,
                        streamLayout.PayloadLength,
                        streamLayout.Crc))
                {
                    throw PackedCrcMismatch(primaryPath);
                }

                UnpackStreaming(files, atomicStream, randomFile, primaryPath, in streamLayout);
                return true;
            }

            // Path for ports without streaming support: the whole packed file is loaded into
            // memory and the footer is parsed from the buffer.
            var packed = files.ReadAllBytes(primaryPath);
            if (!LorrovexVolumeLayout.TryRead(packed, out var layout))
                return false;

            if (!LorrovexVolumeLayout.VerifyBufferCrc(packed, in layout))
                throw PackedCrcMismatch(primaryPath);

            WriteSegmentBuffered(files, LorrovexJournalPaths.GetJournalPath(primaryPath), packed, layout.JournalOffset, layout.JournalLength);
            WriteSegmentBuffered(files, LorrovexIndexCatalogSidecar.GetSidecarPath(primaryPath), packed, layout.IndexesOffset, layout.IndexesLength);
            WriteSegmentBuffered(files, LorrovexDocumentDirectory.SidecarPath(primaryPath), packed, layout.BtreeOffset, layout.BtreeLength);
            // The primary is truncated last so the segments stay recoverable until their own files
            // exist; the checked cast throws OverflowException for a primary beyond int range.
            files.WriteAllBytesAtomic(primaryPath, packed.AsSpan().Slice(0, checked((int)layout.PrimaryLength)).ToArray());
            return true;
        }

        // Not thread-safe: caller must hold exclusive file ownership (one file access port per process,
        // or external coordination). Do not run concurrently with Pack/Unpack of the same primary path.
        internal static void PackLiveAfterCompact(
            IFileAccessPort files,
            string primaryPath,
            LorrovexInMemoryDatabaseState state)
        {
            ArgumentNullException.ThrowIfNull(files);
            ArgumentNullException.ThrowIfNull(state);

            // Brings the sidecars up to date with the in-memory state, folds them into the
            // primary, then binds the live directory to the btree segment inside the packed file,
            // because its own sidecar file is deleted.
            var journalPath = LorrovexJournalPaths.GetJournalPath(primaryPath);
            // WAL was truncated → file may still be single-file; nothing to pack.
            if (!files.FileExists(journalPath) &&
                IsPackedFile(files, primaryPath))
                return;

            var btreePath = LorrovexDocumentDirectory.SidecarPath(primaryPath);
            // When the directory sidecar written by compaction is current and on disk, it is
            // reused as is and only a missing index catalog is written. The flag is cleared so a
            // later pass persists again. Otherwise both the index and the directory sidecars are
            // persisted durably before packing.
            if (state.Directory is { CompactSidecarIsCurrent: true } &&
                files.FileExists(btreePath))
            {
                state.Directory.CompactSidecarIsCurrent = false;
                if (!files.FileExists(LorrovexIndexCatalogSidecar.GetSidecarPath(primaryPath)))
                    LorrovexIndexCatalogSidecar.TryPersistIndexes(files, primaryPath, state, durable: true);
            }
            else
            {
                LorrovexIndexCatalogSidecar.TryPersistIndexes(files, primaryPath, state, durable: true);
                LorrovexDirectorySidecarPersistence.TryPersist(files, primaryPath, state, null, true, true);
            }

            // A group-commit coordinator is notified of the journal's removal before Pack absorbs
            // the journal file and deletes it.
            if (files is IJournalGroupCommitFileAccess journalCoord)
                journalCoord.OnJournalRemoved(journalPath);

            Pack(files, primaryPath, deleteBtreeSidecar: true);

            // Nothing is bound when there is no directory, the port lacks random access, or the
            // btree segment is empty.
            if (state.Directory != null &&
                files is IRandomAccessFilePort random &&
                TryGetBtreeSegment(
                    files,
                    primaryPath,
                    out var offset,
                    out var length) &&
                length > 0)
            {
                state.Directory.BindFile(random, primaryPath, 4096, offset);
            }
        }

        /// <summary>
        /// Splits a packed volume back into separate files before live writes and binds the
        /// directory to the restored sidecar file. Returns false only when the file is not packed.
        /// The TryUnpack result is not checked, so any packed input that passes the CRC check
        /// yields true.
        /// </summary>
        internal static bool UnpackForLiveWrite(
            IFileAccessPort files,
            string primaryPath,
            LorrovexInMemoryDatabaseState state)
        {
            ArgumentNullException.ThrowIfNull(files);
            ArgumentNullException.ThrowIfNull(state);

            if (!IsPackedFile(files, primaryPath))
                return false;

            TryUnpack(files, primaryPath);

            if (state.Directory != null &&
                files is IRandomAccessFilePort random &&
                files.FileExists(LorrovexDocumentDirectory.SidecarPath(primaryPath)))
            {
                state.Directory.BindFile(random, LorrovexDocumentDirectory.SidecarPath(primaryPath), 4096);
            }

            return true;
        }

        /// <summary>
        /// Copies the first PrimaryLength bytes (the database image without the trailing segments)
        /// into a new array. Returns false when the port lacks random reads, the footer is
        /// unreadable, or the primary is empty or too large for one array.
        /// </summary>
        internal static bool TryCopyPrimarySegment(IFileAccessPort files, string primaryPath, out byte[] primary)
        {
            primary = Array.Empty<byte>();
            ArgumentNullException.ThrowIfNull(files);
            if (files is not IRandomAccessFilePort random)
                return false;
            if (!LorrovexVolumeLayout.TryReadFromTail(files, random, primaryPath, out var layout) ||
                layout.PrimaryLength <= 0 ||
                layout.PrimaryLength > int.MaxValue)
            {
                return false;
            }

            primary = new byte[(int)layout.PrimaryLength];
            random.ReadAt(primaryPath, 0, primary);
            return true;
        }

        /// <summary>
        /// Runs an in-place commit of the primary image inside a packed file without unpacking it.
        /// Returns false when the port lacks random read or write support or the file has no
        /// readable footer. A growing primary has the segments slid right first; a shrinking one
        /// has them slid left afterwards. The footer is rewritten last with the final primary
        /// length and a fresh CRC, and seed receives the commit's CRC state.
        /// </summary>
        internal static bool TryCommitV3InPlacePacked(
            IFileAccessPort files,
            string path,
            long truncateOffset,
            ReadOnlySpan<byte> tail,
            ulong sequence,
            uint schemaVersion,
            LorrovexInPlaceCrcState? hint,
            int arenaAppendLength,
            out LorrovexInPlaceCrcState seed)
        {
            seed = default;
            ArgumentNullException.ThrowIfNull(files);

            if (files is not IRandomAccessFilePort read ||
                files is not IRandomAccessWritePort write ||
                !LorrovexVolumeLayout.TryReadFromTail(files, read, path, out var layout))
            {
                return false;
            }

            // Furthest end the committed primary can reach: the truncate point plus the tail plus
            // 16 fixed bytes. For example, PrimaryLength 1000, truncateOffset 990 and a 20-byte
            // tail give 1026, so the trailing segments move 26 bytes right before any writing
            // starts and the commit cannot overwrite the journal segment.
            var payloadEnd = truncateOffset + tail.Length + 12L + 4L;
            if (payloadEnd > layout.PrimaryLength)
            {
                SlideTailRight(read, write, path, in layout, payloadEnd - layout.PrimaryLength);
                // The slide rewrote the footer, so the layout is read again to pick up the shifted
                // offsets.
                if (!LorrovexVolumeLayout.TryReadFromTail(files, read, path, out layout))
                    return false;
            }

            // logical tracks the primary's length as the commit writes and truncates, so the CRC
            // and length callbacks see the current primary rather than the whole packed file.
            var logical = layout.PrimaryLength;
            var session = write.OpenWrite(path);

            try
            {
                seed = LorrovexPrimaryV3InPlaceCommit.Execute(
                    path,
                    truncateOffset,
                    tail,
                    sequence,
                    schemaVersion,
                    (offset, data) =>
                    {
                        // A write past the current end extends logical to cover the highest byte
                        // written.
                        session.Write(offset, data);
                        logical = Math.Max(logical, offset + data.Length);
                    },
                    len => logical = len,
                    () => ComputeRangeCrc(read, path, 0, logical),
                    () => logical,
                    hint,
                    crcStream: null,
                    flushWrittenData: session.FlushDataDurable,
                    arenaAppendLength: arenaAppendLength);

                // A primary that shrank has its trailing segments slid left so they stay directly
                // after it.
                if (logical < layout.PrimaryLength)
                {
                    // Slides the segments left by exactly the amount the primary shrank, so they
                    // follow the new end of the primary.
                    SlideTailLeft(read, write, path, in layout, layout.PrimaryLength - logical);
                    if (!LorrovexVolumeLayout.TryReadFromTail(files, read, path, out layout))
                        return false;
                }

                // Segment lengths are unchanged; only the primary length and the CRC over the new
                // payload differ.
                RewritePackedFooter(read, write, path, logical, layout.JournalLength, layout.IndexesLength, layout.BtreeLength);
                return true;
            }
            finally
            {
                session?.Dispose();
            }
        }

        /// <summary>
        /// Updates an already bound directory with the btree segment's current offset after
        /// segments move inside a packed file. Does nothing when there is no directory or no
        /// non-empty btree segment.
        /// </summary>
        internal static void RebindLiveDirectory(
            IFileAccessPort files,
            string primaryPath,
            LorrovexInMemoryDatabaseState state)
        {
            ArgumentNullException.ThrowIfNull(files);
            ArgumentNullException.ThrowIfNull(state);

            if (state.Directory == null ||
                !TryGetBtreeSegment(files, primaryPath, out var offset, out var length) ||
                length <= 0)
            {
                return;
            }

            state.Directory.UpdatePackedOffset(offset);
        }

        /// <summary>
        /// Reads the btree segment's position from the footer. Both values stay zero when the
        /// footer cannot be read; for an empty segment the offset is still set, but the method
        /// returns false.
        /// </summary>
        internal static bool TryGetBtreeSegment(
            IFileAccessPort files,
            string primaryPath,
            out long offset,
            out long length)
        {
            offset = 0;
            length = 0;

            if (files is not IRandomAccessFilePort random)
                return false;

            if (!LorrovexVolumeLayout.TryReadFromTail(files, random, primaryPath, out var layout))
                return false;

            offset = layout.BtreeOffset;
            length = layout.BtreeLength;
            return length > 0;
        }

        /// <summary>
        /// Folds the journal, index and directory sidecar files into the primary. An already packed
        /// file with no sidecars is left alone. If sidecars exist, the file is unpacked first so it
        /// holds only the primary; TryUnpack keeps any existing sidecar file over its packed copy.
        /// The sidecars are deleted afterwards, the directory sidecar only when deleteBtreeSidecar
        /// is true.
        /// </summary>
        internal static void Pack(
            IFileAccessPort files,
            string primaryPath,
            bool deleteBtreeSidecar = true)
        {
            ArgumentNullException.ThrowIfNull(files);
            if (!files.FileExists(primaryPath))
                return;

            var journalPath = LorrovexJournalPaths.GetJournalPath(primaryPath);
            var indexesPath = LorrovexIndexCatalogSidecar.GetSidecarPath(primaryPath);
            var btreePath = LorrovexDocumentDirectory.SidecarPath(primaryPath);

            var alreadyPacked = files is IRandomAccessFilePort probe
                ? LooksPacked(files, probe, primaryPath)
                : IsPacked(files.ReadAllBytes(primaryPath));

            var needsSidecarMerge = files.FileExists(journalPath) ||
                files.FileExists(indexesPath) ||
                files.FileExists(btreePath);

            if (alreadyPacked)
            {
                if (!needsSidecarMerge)
                    return;
                // A failed unpack leaves the file untouched rather than wrapping a packed file a
                // second time.
                if (!TryUnpack(files, primaryPath))
                    return;
            }

            // Lengths are taken after any unpack, so they describe the separate files; an absent
            // sidecar counts as a zero-length segment.
            var primaryLength = files.GetFileLengthBytes(primaryPath);
            var journalLength = OptionalLength(files, journalPath);
            var indexesLength = OptionalLength(files, indexesPath);
            var btreeLength = OptionalLength(files, btreePath);

            if (files is IAtomicStreamWritePort streamPort &&
                files is IRandomAccessFilePort random)
            {
                PackStreaming(
                    files,
                    streamPort,
                    random,
                    primaryPath,
                    journalPath,
                    indexesPath,
                    btreePath,
                    primaryLength,
                    journalLength,
                    indexesLength,
                    btreeLength);
                // Sidecars are deleted only after the packed file is written, so an exception
                // while packing leaves them in place.
                DeleteSidecars(files, journalPath, indexesPath, deleteBtreeSidecar ? btreePath : null);
                return;
            }

            PackBuffered(
                files,
                primaryPath,
                journalPath,
                indexesPath,
                btreePath,
                primaryLength,
                journalLength,
                indexesLength,
                btreeLength);
            DeleteSidecars(files, journalPath, indexesPath, deleteBtreeSidecar ? btreePath : null);
        }

        /// <summary>
        /// Parses the footer from an in-memory buffer.
        /// </summary>
        internal static bool IsPacked(ReadOnlySpan<byte> bytes) =>
            LorrovexVolumeLayout.TryRead(bytes, out _);

        /// <summary>
        /// Footer probe for callers. It returns false for a missing file or for a port without
        /// random reads, even when the bytes are packed.
        /// </summary>
        internal static bool IsPackedFile(IFileAccessPort files, string primaryPath)
        {
            ArgumentNullException.ThrowIfNull(files);
            if (!files.FileExists(primaryPath))
                return false;
            if (files is not IRandomAccessFilePort random)
                return false;

            return LooksPacked(files, random, primaryPath);
        }

        static bool LooksPacked(IFileAccessPort files, IRandomAccessFilePort random, string primaryPath) =>
            LorrovexVolumeLayout.TryReadFromTail(files, random, primaryPath, out _);

        /// <summary>
        /// Moves every trailing segment delta bytes toward the end to enlarge the primary. The file
        /// is extended first, then chunks are copied from the end backwards, so each chunk is read
        /// before its overlapping destination can overwrite it. The footer is then rebuilt with the
        /// larger primary length.
        /// </summary>
        static void SlideTailRight(
            IRandomAccessFilePort read,
            IRandomAccessWritePort write,
            string path,
            in LorrovexVolumeLayout layout,
            long delta)
        {
            if (delta <= 0)
                return;

            var oldPayload = layout.PayloadLength;
            var newPrimary = layout.PrimaryLength + delta;
            var newPayload = oldPayload + delta;
            write.SetFileLength(path, newPayload + LorrovexVolumeLayout.FooterV2);

            var chunk = ArrayPool<byte>.Shared.Rent(CopyChunk);
            try
            {
                // Only the bytes after the primary move; the old footer past oldPayload may be
                // overwritten and is rebuilt below.
                long remaining = oldPayload - layout.PrimaryLength;
                long srcEnd = oldPayload;
                long dstEnd = newPayload;
                while (remaining > 0)
                {
                    var n = (int)Math.Min(CopyChunk, remaining);
                    srcEnd -= n;
                    dstEnd -= n;
                    read.ReadAt(path, srcEnd, chunk.AsSpan(0, n));
                    write.WriteAt(path, dstEnd, chunk.AsSpan(0, n));
                    remaining -= n;
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(chunk);
            }

            RewritePackedFooter(read, write, path, newPrimary, layout.JournalLength, layout.IndexesLength, layout.BtreeLength);
        }

        /// <summary>
        /// Mirror of SlideTailRight for a primary that shrank. Chunks are copied front to back,
        /// which is sound because the destination lies before the source. The file is cut to its
        /// new size only after the copy, and then the footer is rebuilt.
        /// </summary>
        static void SlideTailLeft(
            IRandomAccessFilePort read,
            IRandomAccessWritePort write,
            string path,
            in LorrovexVolumeLayout layout,
            long delta)
        {
            if (delta <= 0)
                return;

            var newPrimary = layout.PrimaryLength - delta;
            var oldPayload = layout.PayloadLength;
            var newPayload = oldPayload - delta;

            var chunk = ArrayPool<byte>.Shared.Rent(CopyChunk);
            try
            {
                long remaining = oldPayload - layout.PrimaryLength;
                long srcStart = layout.PrimaryLength;
                long dstStart = newPrimary;
                while (remaining > 0)
                {
                    var n = (int)Math.Min(CopyChunk, remaining);
                    read.ReadAt(path, srcStart, chunk.AsSpan(0, n));
                    write.WriteAt(path, dstStart, chunk.AsSpan(0, n));
                    srcStart += n;
                    dstStart += n;
                    remaining -= n;
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(chunk);
            }

            write.SetFileLength(path, newPayload + LorrovexVolumeLayout.FooterV2);
            RewritePackedFooter(read, write, path, newPrimary, layout.JournalLength, layout.IndexesLength, layout.BtreeLength);
        }

        /// <summary>
        /// Sums the four segment lengths, computes the CRC of that payload straight from the file,
        /// sizes the file to payload plus FooterV2, and writes the footer at the end of the
        /// payload. The segments must already be in place, because the CRC covers whatever bytes
        /// the file holds.
        /// </summary>
        static void RewritePackedFooter(
            IRandomAccessFilePort read,
            IRandomAccessWritePort write,
            string path,
            long primaryLen,
            long journalLen,
            long indexesLen,
            long btreeLen)
        {
            var payloadLen = primaryLen + journalLen + indexesLen + btreeLen;
            var crc = ComputeRangeCrc(read, path, 0, payloadLen);
            write.SetFileLength(path, payloadLen + LorrovexVolumeLayout.FooterV2);
            write.WriteAt(
                path,
                payloadLen,
                LorrovexVolumeLayout.BuildV2(primaryLen, journalLen, indexesLen, btreeLen, crc));
        }

        /// <summary>
        /// Streams a range through CRC-32 in 1 MiB chunks, seeded with all ones and inverted at the
        /// end in the usual CRC-32 way. An empty or negative range returns the CRC of no bytes.
        /// </summary>
        static uint ComputeRangeCrc(IRandomAccessFilePort read, string path, long offset, long length)
        {
            if (length <= 0)
                return LorrovexIeeeCrc32.Compute(ReadOnlySpan<byte>.Empty);

            var crc = uint.MaxValue;
            var chunk = ArrayPool<byte>.Shared.Rent(CopyChunk);
            try
            {
                long remaining = length;
                long pos = offset;
                while (remaining > 0)
                {
                    var n = (int)Math.Min(CopyChunk, remaining);
                    read.ReadAt(path, pos, chunk.AsSpan(0, n));
                    crc = LorrovexIeeeCrc32.Accumulate(crc, chunk.AsSpan(0, n));
                    pos += n;
                    remaining -= n;
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(chunk);
            }

            return crc ^ uint.MaxValue;
        }

        static void DeleteSidecars(
            IFileAccessPort files,
            string journalPath,
            string indexesPath,
            string? btreePath)
        {
            TryDelete(files, journalPath);
            TryDelete(files, indexesPath);
            if (btreePath != null)
                TryDelete(files, btreePath);
        }

        /// <summary>
        /// Checks for existence first, so a missing sidecar is skipped.
        /// </summary>
        static void TryDelete(IFileAccessPort files, string path)
        {
            if (files.FileExists(path))
                files.DeleteFileIfExists(path);
        }

        /// <summary>
        /// Builds the integrity failure thrown when a footer parses but its CRC disagrees with the
        /// payload.
        /// </summary>
        static LorrovexPersistenceException PackedCrcMismatch(string primaryPath) =>
            new(
                LorrovexPersistenceErrorCode.SnapshotIntegrityFailure,
                "Packed volume CRC mismatch.",
                new LorrovexPersistenceFailureContext(
                    LorrovexPersistenceStage.VerifySnapshotIntegrity,
                    primaryPath));

        /// <summary>
        /// Writes the packed image to a replacement stream: the four files in order, each chunk
        /// folded into one running CRC, then the footer. Streaming reads the old primary while
        /// writing its replacement. When the port cannot keep the old file intact until Commit, the
        /// buffered path is used instead.
        /// </summary>
        static void PackStreaming(
            IFileAccessPort files,
            IAtomicStreamWritePort streamPort,
            IRandomAccessFilePort random,
            string primaryPath,
            string journalPath,
            string indexesPath,
            string btreePath,
            long primaryLen,
            long journalLen,
            long indexesLen,
            long btreeLen)
        {
            using var replace = streamPort.BeginReplace(primaryPath);
            if (!replace.PreservesExistingFileUntilCommit)
            {
                replace.Dispose();
                PackBuffered(
                    files,
                    primaryPath,
                    journalPath,
                    indexesPath,
                    btreePath,
                    primaryLen,
                    journalLen,
                    indexesLen,
                    btreeLen);
                return;
            }

            var stream = replace.Stream;
            uint crc = uint.MaxValue;
            crc = CopyFileToStream(random, primaryPath, primaryLen, stream, crc);
            crc = CopyFileToStream(random, journalPath, journalLen, stream, crc);
            crc = CopyFileToStream(random, indexesPath, indexesLen, stream, crc);
            crc = CopyFileToStream(random, btreePath, btreeLen, stream, crc);
            // The running value is inverted once after all four segments, giving the CRC of the
            // whole payload.
            var payloadCrc = crc ^ uint.MaxValue;
            stream.Write(LorrovexVolumeLayout.BuildV2(primaryLen, journalLen, indexesLen, btreeLen, payloadCrc));
            replace.Commit();
        }

        /// <summary>
        /// Extracts the three sidecars first, then replaces the primary with its first
        /// PrimaryLength bytes, so the packed copy survives until every segment has its own file.
        /// </summary>
        static void UnpackStreaming(
            IFileAccessPort files,
            IAtomicStreamWritePort streamPort,
            IRandomAccessFilePort random,
            string primaryPath,
            in LorrovexVolumeLayout layout)
        {
            ExtractSidecarStreaming(
                files,
                streamPort,
                random,
                primaryPath,
                LorrovexJournalPaths.GetJournalPath(primaryPath),
                layout.JournalOffset,
                layout.JournalLength);
            ExtractSidecarStreaming(
                files,
                streamPort,
                random,
                primaryPath,
                LorrovexIndexCatalogSidecar.GetSidecarPath(primaryPath),
                layout.IndexesOffset,
                layout.IndexesLength);
            ExtractSidecarStreaming(
                files,
                streamPort,
                random,
                primaryPath,
                LorrovexDocumentDirectory.SidecarPath(primaryPath),
                layout.BtreeOffset,
                layout.BtreeLength);

            using var replace = streamPort.BeginReplace(primaryPath);
            // If the old file cannot stay intact until Commit, the primary is loaded into memory
            // and rewritten atomically instead of being read while it is replaced.
            if (!replace.PreservesExistingFileUntilCommit)
            {
                var packed = files.ReadAllBytes(primaryPath);
                files.WriteAllBytesAtomic(primaryPath, packed.AsSpan(0, checked((int)layout.PrimaryLength)).ToArray());
                return;
            }

            CopyRangeToStream(random, primaryPath, 0, layout.PrimaryLength, replace.Stream);
            replace.Commit();
        }

        /// <summary>
        /// Writes one segment to its own file through an atomic replace. An existing file or an
        /// empty segment is left untouched.
        /// </summary>
        static void ExtractSidecarStreaming(
            IFileAccessPort files,
            IAtomicStreamWritePort streamPort,
            IRandomAccessFilePort random,
            string packedPath,
            string sidecarPath,
            long offset,
            long length)
        {
            if (files.FileExists(sidecarPath) || length <= 0)
                return;

            using var replace = streamPort.BeginReplace(sidecarPath);
            CopyRangeToStream(random, packedPath, offset, length, replace.Stream);
            replace.Commit();
        }

        /// <summary>
        /// Concatenates the primary, journal, index and directory bytes into one array followed by
        /// the footer, and writes it atomically. Every segment must fit in an int. For example,
        /// lengths 100, 20, 0 and 30 place the footer at offset 150, with a CRC over those 150
        /// bytes.
        /// </summary>
        static void PackBuffered(
            IFileAccessPort files,
            string primaryPath,
            string journalPath,
            string indexesPath,
            string btreePath,
            long primaryLen,
            long journalLen,
            long indexesLen,
            long btreeLen)
        {
            if (primaryLen > int.MaxValue || journalLen > int.MaxValue ||
                indexesLen > int.MaxValue || btreeLen > int.MaxValue)
            {
                throw new LorrovexPersistenceException(
                    LorrovexPersistenceErrorCode.InvalidOperation,
                    "Single-file volume pack of a segment larger than 2 GiB requires a streaming file port.");
            }

            var primary = files.ReadAllBytes(primaryPath);
            // A primary that already parses as packed is not wrapped again.
            if (LorrovexVolumeLayout.TryRead(primary, out _))
                return;

            var journal = journalLen == 0 ? Array.Empty<byte>() : files.ReadAllBytes(journalPath);
            var indexes = indexesLen == 0 ? Array.Empty<byte>() : files.ReadAllBytes(indexesPath);
            var btree = btreeLen == 0 ? Array.Empty<byte>() : files.ReadAllBytes(btreePath);

            var combined = new byte[checked((int)(primaryLen + journalLen + indexesLen + btreeLen + LorrovexVolumeLayout.FooterV2))];
            int offset = 0;
            primary.CopyTo(combined, offset);
            offset += primary.Length;
            journal.CopyTo(combined, offset);
            offset += journal.Length;
            indexes.CopyTo(combined, offset);
            offset += indexes.Length;
            btree.CopyTo(combined, offset);

            var payloadCrc = LorrovexIeeeCrc32.Compute(combined.AsSpan(0, combined.Length - LorrovexVolumeLayout.FooterV2));
            LorrovexVolumeLayout.BuildV2(
                    checked((long)primary.Length),
                    checked((long)journal.Length),
                    checked((long)indexes.Length),
                    checked((long)btree.Length),
                    payloadCrc)
                .CopyTo(combined.AsSpan(combined.Length - LorrovexVolumeLayout.FooterV2));

            files.WriteAllBytesAtomic(primaryPath, combined);
        }

        /// <summary>
        /// Copies a whole file as one segment and carries the running CRC forward; an empty or
        /// absent segment leaves the CRC unchanged.
        /// </summary>
        static uint CopyFileToStream(
            IRandomAccessFilePort src,
            string path,
            long length,
            Stream dest,
            uint remainder)
        {
            if (length <= 0)
                return remainder;

            return CopyRangeToStream(src, path, 0, length, dest, remainder);
        }

        /// <summary>
        /// Copy without CRC bookkeeping: the computed value is discarded.
        /// </summary>
        static void CopyRangeToStream(
            IRandomAccessFilePort src,
            string path,
            long offset,
            long length,
            Stream dest)
        {
            CopyRangeToStream(src, path, offset, length, dest, uint.MaxValue);
        }

        /// <summary>
        /// Copies a range in chunks, writing each one to dest and folding it into the running CRC
        /// passed in as remainder. The result is returned without the final inversion so calls can
        /// chain.
        /// </summary>
        static uint CopyRangeToStream(
            IRandomAccessFilePort src,
            string path,
            long offset,
            long length,
            Stream dest,
            uint remainder)
        {
            if (length <= 0)
                return remainder;

            var chunk = ArrayPool<byte>.Shared.Rent(CopyChunk);
            try
            {
                long remaining = length;
                long pos = offset;
                while (remaining > 0)
                {
                    var n = (int)Math.Min(CopyChunk, remaining);
                    src.ReadAt(path, pos, chunk.AsSpan(0, n));
                    dest.Write(chunk, 0, n);
                    remainder = LorrovexIeeeCrc32.Accumulate(remainder, chunk.AsSpan(0, n));
                    pos += n;
                    remaining -= n;
                }

                return remainder;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(chunk);
            }
        }

        /// <summary>
        /// Writes one segment slice of the in-memory packed image to its own file, skipping empty
        /// segments and files that already exist; the checked casts throw OverflowException for
        /// values beyond int range.
        /// </summary>
        static void WriteSegmentBuffered(IFileAccessPort files, string path, byte[] raw, long offset, long length)
        {
            if (length <= 0 || files.FileExists(path))
                return;

            files.WriteAllBytesAtomic(path, raw.AsSpan(checked((int)offset), checked((int)length)).ToArray());
        }

        static long OptionalLength(IFileAccessPort files, string path) =>
            files.FileExists(path) ? files.GetFileLengthBytes(path) : 0;
    }
}
