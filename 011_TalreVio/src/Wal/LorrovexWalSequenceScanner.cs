using System;
using System.Buffers.Binary;
using System.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Wal;

/// <summary>Scans WAL frames for maximum <see cref="LorrovexWalDecodedFrame.Sequence"/>.</summary>
public static class LorrovexWalSequenceScanner
{
    public static Result<ulong> TryScanMaxSequence(Stream walStream)
    {
        ArgumentNullException.ThrowIfNull(walStream);
        if (!walStream.CanSeek || !walStream.CanRead)
        {
            return Result.Error<ulong>(new SimpleError("WAL stream must be seekable and readable.", "MDB_WAL_STREAM", ErrorSeverity.Recoverable));
        }

        long length = walStream.Length;
        // Shorter than the 16-byte file header means no frames, so the result is 0, not an error.
        if (length < LorrovexWalFormatConstants.FileHeaderByteLength)
        {
            return Result.Success<ulong>(0UL);
        }

        walStream.Position = LorrovexWalFormatConstants.FileHeaderByteLength;
        ulong max = 0;
        Span<byte> hdr = stackalloc byte[LorrovexWalFormatConstants.FrameHeaderByteLength];

        // Unlike the replication reader, any truncation here is an error rather than a quiet stop.
        while (walStream.Position < length)
        {
            long recordStart = walStream.Position;
            if (walStream.ReadAtLeast(hdr, hdr.Length, throwOnEndOfStream: false) < hdr.Length)
            {
                return Result.Error<ulong>(new SimpleError("Truncated WAL frame header.", "MDB_WAL_TRUNC", ErrorSeverity.Recoverable));
            }

            if (BinaryPrimitives.ReadUInt32LittleEndian(hdr) != LorrovexWalMagicConstants.FrameMarkerLe)
            {
                return Result.Error<ulong>(new SimpleError("Invalid WAL frame marker during scan.", "MDB_WAL_FRAME", ErrorSeverity.Recoverable));
            }

            ulong seq = BinaryPrimitives.ReadUInt64LittleEndian(hdr[4..]);
            uint len = BinaryPrimitives.ReadUInt32LittleEndian(hdr[20..]);
            if (len > int.MaxValue)
            {
                return Result.Error<ulong>(new SimpleError("WAL payload too large.", "MDB_WAL_SIZE", ErrorSeverity.Recoverable));
            }

            // len is at most int.MaxValue, so the sum fits in a long.
            long recordEnd = recordStart + LorrovexWalFormatConstants.FrameHeaderByteLength + len;
            if (recordEnd > length)
            {
                return Result.Error<ulong>(new SimpleError("WAL frame extends past file end.", "MDB_WAL_TRUNC", ErrorSeverity.Recoverable));
            }

            // The payload is skipped by seeking, not read; only header fields are checked.
            walStream.Position = recordEnd;
            // Frames are not assumed to be in order; the maximum is taken over every frame.
            if (seq > max)
            {
                max = seq;
            }
        }

        return Result.Success<ulong>(max);
    }
}
