using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TalreVio.Wal;

/// <summary>
/// Replay helpers: read the 8-byte <c>TxnId</c> prefix, apply the recovery skip window, and advance past a payload
/// without decoding it when the txn is covered by a committed checkpoint. Uses <see cref="ArrayPool{T}"/> for
/// scratch buffers.
/// </summary>
internal static class LorrovexWalReplayFrameSkip
{
    internal const int TxnPrefixByteLength = 8;

    /// <summary>
    /// The kind is a little-endian ushort at byte 12 of the frame header.
    /// </summary>
    internal const int FrameHeaderKindOffset = 12;

    /// <summary>
    /// A zero txn id counts as absent, so this returns false even when 8 bytes were present.
    /// </summary>
    internal static bool TryPeekTxnId(ReadOnlySpan<byte> payloadPrefix, out ulong txnId)
    {
        if (payloadPrefix.Length < TxnPrefixByteLength)
        {
            txnId = 0;
            return false;
        }

        txnId = BinaryPrimitives.ReadUInt64LittleEndian(payloadPrefix);
        return txnId != 0;
    }

    internal static async ValueTask<ulong> ReadTxnIdPrefixAsync(Stream stream, CancellationToken cancellationToken)
    {
        // Cancellation is checked before renting, so a cancelled call never touches the pool.
        cancellationToken.ThrowIfCancellationRequested();
        byte[] rented = ArrayPool<byte>.Shared.Rent(TxnPrefixByteLength);
        try
        {
            // ReadExactlyAsync throws on end of stream instead of returning a short read.
            await stream.ReadExactlyAsync(rented.AsMemory(0, TxnPrefixByteLength), cancellationToken).ConfigureAwait(false);
            return BinaryPrimitives.ReadUInt64LittleEndian(rented.AsSpan(0, TxnPrefixByteLength));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rented, clearArray: true);
        }
    }

    /// <summary>
    /// Zero on either side means "no watermark" or "no txn", so nothing is skipped. For example, a
    /// watermark of 5 skips txns 1 through 5 and applies txn 6.
    /// </summary>
    internal static bool ShouldSkipApply(ulong skipThroughTxnId, ulong txnId)
    {
        return skipThroughTxnId > 0 && txnId > 0 && txnId <= skipThroughTxnId;
    }

    internal static LorrovexWalPayloadKind ReadKind(ReadOnlySpan<byte> frameHeader)
    {
        return (LorrovexWalPayloadKind)BinaryPrimitives.ReadUInt16LittleEndian(
            frameHeader.Slice(FrameHeaderKindOffset));
    }

    internal static void SkipRemainingPayload(Stream stream, int remainingPayloadBytes)
    {
        if (remainingPayloadBytes <= 0)
        {
            return;
        }

        // Seeking may move the position past the stream end without an error; only the read path
        // detects truncation.
        if (stream.CanSeek)
        {
            stream.Position += remainingPayloadBytes;
            return;
        }

        byte[]? rented = null;
        try
        {
            // The scratch buffer is capped at 64 KiB and reused, so skipping a large payload reads
            // it in chunks. For example, 150,000 bytes is read as 65,536 + 65,536 + 18,928.
            rented = ArrayPool<byte>.Shared.Rent(Math.Min(remainingPayloadBytes, 65536));
            int left = remainingPayloadBytes;
            while (left > 0)
            {
                int n = Math.Min(left, rented.Length);
                // ReadExactly throws on a truncated stream, so a short payload surfaces as an
                // exception.
                stream.ReadExactly(rented.AsSpan(0, n));
                left -= n;
            }
        }
        finally
        {
            if (rented is not null)
            {
                ArrayPool<byte>.Shared.Return(rented, clearArray: true);
            }
        }
    }

    internal static async ValueTask SkipRemainingPayloadAsync(
        Stream stream,
        int remainingPayloadBytes,
        CancellationToken cancellationToken)
    {
        if (remainingPayloadBytes <= 0)
        {
            return;
        }

        // Cancellation is checked only after the zero-length early exit, so a zero-byte skip never
        // throws.
        cancellationToken.ThrowIfCancellationRequested();
        if (stream.CanSeek)
        {
            stream.Position += remainingPayloadBytes;
            return;
        }

        byte[]? rented = null;
        try
        {
            rented = ArrayPool<byte>.Shared.Rent(Math.Min(remainingPayloadBytes, 65536));
            int left = remainingPayloadBytes;
            while (left > 0)
            {
                int n = Math.Min(left, rented.Length);
                await stream.ReadExactlyAsync(rented.AsMemory(0, n), cancellationToken).ConfigureAwait(false);
                left -= n;
            }
        }
        finally
        {
            if (rented is not null)
            {
                ArrayPool<byte>.Shared.Return(rented, clearArray: true);
            }
        }
    }
}
