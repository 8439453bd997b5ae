using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Wal;

public static class LorrovexWalReplicationReader
{
    /// <summary>Reads complete WAL frames with <see cref="LorrovexWalDecodedFrame.Sequence"/> greater than <paramref name="fromFrameSequenceInclusive"/>, up to <paramref name="maxBytes"/> concatenated bytes.</summary>
    public static Result<LorrovexReplicationFrameBatch> TryReadFramesFromFile(
        string walFilePath,
        ulong fromFrameSequenceInclusive,
        int maxBytes)
    {
        // Both null and empty paths throw; all other argument problems come back as error results.
        ArgumentException.ThrowIfNullOrEmpty(walFilePath);
        if (maxBytes <= 0)
        {
            return Result.Error<LorrovexReplicationFrameBatch>(
                new SimpleError("maxBytes must be positive.", "MDB_REPL_ARG", ErrorSeverity.Recoverable));
        }

        // A missing WAL file is treated as having no frames, not as an error.
        if (!File.Exists(walFilePath))
        {
            return Result.Success<LorrovexReplicationFrameBatch>(EmptyBatch(fromFrameSequenceInclusive));
        }

        // FileShare.ReadWrite lets this read run while the writer keeps the log open.
        using var fs = new FileStream(walFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        long fileLen = fs.Length;
        // The first 16 bytes are a file header, so a file of 16 bytes or less holds no frames.
        if (fileLen <= LorrovexWalFormatConstants.FileHeaderByteLength)
        {
            return Result.Success<LorrovexReplicationFrameBatch>(EmptyBatch(fromFrameSequenceInclusive));
        }

        fs.Position = LorrovexWalFormatConstants.FileHeaderByteLength;
        var blob = new List<byte>();
        ulong firstSeq = 0;
        ulong lastSeq = fromFrameSequenceInclusive;
        var count = 0;

        // maxBytes is checked before each frame, but a single frame larger than maxBytes is still
        // taken when the batch is empty (see below).
        while (fs.Position < fileLen && blob.Count < maxBytes)
        {
            long recordStart = fs.Position;
            byte[] hdr = new byte[LorrovexWalFormatConstants.FrameHeaderByteLength];
            if (fs.ReadAtLeast(hdr, hdr.Length, throwOnEndOfStream: false) < hdr.Length)
            {
                // A torn frame header at the tail ends the batch quietly instead of failing.
                break;
            }

            if (BinaryPrimitives.ReadUInt32LittleEndian(hdr) != LorrovexWalMagicConstants.FrameMarkerLe)
            {
                return Result.Error<LorrovexReplicationFrameBatch>(
                    new SimpleError("Invalid WAL frame marker during replication read.", "MDB_WAL_FRAME", ErrorSeverity.Recoverable));
            }

            ulong seq = BinaryPrimitives.ReadUInt64LittleEndian(hdr.AsSpan(4));
            uint len = BinaryPrimitives.ReadUInt32LittleEndian(hdr.AsSpan(20));
            if (len > int.MaxValue)
            {
                return Result.Error<LorrovexReplicationFrameBatch>(
                    new SimpleError("WAL payload too large.", "MDB_WAL_SIZE", ErrorSeverity.Recoverable));
            }

            int recordTotal = LorrovexWalFormatConstants.FrameHeaderByteLength + (int)len;
            if (recordStart + recordTotal > fileLen)
            {
                // A frame running past the file end is treated as still being written and stops
                // the read.
                break;
            }

            // Despite the parameter name, frames equal to fromFrameSequenceInclusive are also
            // skipped; only greater sequences are returned.
            if (seq <= fromFrameSequenceInclusive)
            {
                fs.Position = recordStart + recordTotal;
                continue;
            }

            // Checked only when the batch is non-empty, so the first frame is always included and
            // progress never stalls.
            if (blob.Count > 0 && blob.Count + recordTotal > maxBytes)
            {
                break;
            }

            byte[] payload = new byte[(int)len];
            if (len > 0 && fs.ReadAtLeast(payload, payload.Length, throwOnEndOfStream: false) < payload.Length)
            {
                break;
            }

            byte[] recordBytes = new byte[recordTotal];
            hdr.CopyTo(recordBytes, 0);
            if (len > 0)
            {
                payload.CopyTo(recordBytes, LorrovexWalFormatConstants.FrameHeaderByteLength);
            }

            // The frame is fully re-decoded so replicas never receive bytes that fail local
            // validation.
            Result<LorrovexWalDecodedFrame> one = LorrovexWalFrameMarshaller.TryReadFrame(recordBytes, out int consumed);
            if (!one.IsSuccess(out LorrovexWalDecodedFrame dec, out IError? ie))
            {
                return Result.Error<LorrovexReplicationFrameBatch>(ie);
            }

            // The decoder must consume exactly this record and report the same sequence as the raw
            // header.
            if (consumed != recordTotal || dec.Sequence != seq)
            {
                return Result.Error<LorrovexReplicationFrameBatch>(
                    new SimpleError("WAL frame validation failed.", "MDB_WAL_FRAME", ErrorSeverity.Recoverable));
            }


            blob.AddRange(recordBytes);
            if (count == 0)
            {
                firstSeq = seq;
            }

            lastSeq = seq;
            count++;
        }

        if (count == 0)
        {
            return Result.Success<LorrovexReplicationFrameBatch>(EmptyBatch(fromFrameSequenceInclusive));
        }

        return Result.Success<LorrovexReplicationFrameBatch>(
            new LorrovexReplicationFrameBatch(firstSeq, lastSeq, count, blob.ToArray()));
    }

    /// <summary>
    /// An empty batch has first = from + 1 and last = from. For example, from = 7 gives first 8 and
    /// last 7, so count 0 reads as an empty range.
    /// </summary>
    private static LorrovexReplicationFrameBatch EmptyBatch(ulong fromFrameSequenceInclusive) =>
        new(fromFrameSequenceInclusive + 1, fromFrameSequenceInclusive, 0, ReadOnlyMemory<byte>.Empty);
}
