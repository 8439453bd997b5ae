using System.Buffers.Binary;
using System.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Wal;

/// <summary>
/// Crash recovery of the sidecar WAL before it is attached at open: drops a torn tail (a partial or damaged last
/// frame) and the frames of a transaction that began but never committed or aborted.
/// </summary>
internal static class LorrovexWalOpenAutorecovery
{
    /// <summary>
    /// Scans the frames after the 16-byte file header and truncates the file just after the last frame that belongs to
    /// no open transaction. Transactions are serial under the write lock, so a <see cref="LorrovexWalPayloadKind.BeginTxn"/>
    /// without a later commit or abort starts the uncommitted tail; frames outside a transaction (the index-posting and
    /// cardinality deltas written after a commit) are kept. Scanning stops at the first frame whose marker, length or
    /// payload CRC does not check out. Kinds are in the clear frame header, so an encrypted WAL is handled the same way.
    /// </summary>
    /// <returns>The number of bytes removed (0 when the file is missing or already clean); <c>MDB_WAL_CORRUPT</c> when
    /// the file header is not a WAL header (nothing is changed then).</returns>
    internal static Result<long> TryTruncateWalTailAfterLastCommitted(string walPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(walPath);
        if (!File.Exists(walPath))
        {
            return Result.Success(0L);
        }

        try
        {
            using var stream = new FileStream(walPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            var length = stream.Length;
            var headerLength = LorrovexWalFrameMarshaller.WalFileHeaderByteLength;
            if (length < headerLength)
            {
                // A header cut short holds no frame; an empty file gets a fresh header from the WAL bootstrap.
                return Truncate(stream, 0L, length);
            }

            Span<byte> header = stackalloc byte[LorrovexWalFormatConstants.FrameHeaderByteLength];
            stream.ReadExactly(header[..headerLength]);
            if (!header[..LorrovexWalFrameMarshaller.MagicByteLength].SequenceEqual(LorrovexWalFrameMarshaller.MagicBytes))
            {
                return Result.Error<long>(new SimpleError("WAL file header is not recognised.", "MDB_WAL_CORRUPT"));
            }

            long position = headerLength;
            long keepLength = headerLength;
            var transactionOpen = false;
            while (length - position >= LorrovexWalFormatConstants.FrameHeaderByteLength)
            {
                stream.Position = position;
                stream.ReadExactly(header);
                var payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(header[20..]);
                if (payloadLength > int.MaxValue || payloadLength > length - position - LorrovexWalFormatConstants.FrameHeaderByteLength)
                {
                    break;
                }

                var payload = new byte[payloadLength];
                stream.ReadExactly(payload);
                var decoded = LorrovexWalFrameMarshaller.TryDecodeWalFrameFromSeparatedParts(header, payload, (int)payloadLength);
                if (!decoded.IsSuccess(out var frame, out _))
                {
                    break;
                }

                position += LorrovexWalFormatConstants.FrameHeaderByteLength + payloadLength;
                if (frame.Kind == LorrovexWalPayloadKind.BeginTxn)
                {
                    transactionOpen = true;
                }
                else if (frame.Kind is LorrovexWalPayloadKind.CommitTxn or LorrovexWalPayloadKind.AbortTxn)
                {
                    transactionOpen = false;
                }

                if (!transactionOpen)
                {
                    keepLength = position;
                }
            }

            return Truncate(stream, keepLength, length);
        }
        catch (IOException ex)
        {
            return Result.Error<long>(new SimpleError($"WAL recovery I/O failed: {ex.Message}", "MDB_WAL_IO"));
        }
    }

    private static Result<long> Truncate(FileStream stream, long keepLength, long length)
    {
        if (keepLength >= length)
        {
            return Result.Success(0L);
        }

        stream.SetLength(keepLength);
        IO.LorrovexOsFileSync.FlushDataDurable(stream);
        return Result.Success(length - keepLength);
    }
}
