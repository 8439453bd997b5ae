/*
 * Replays each frame from the stream's current position up to the length read at the start,
 * updating three counters: applied, posting deltas and skipped. TryReplay and TryReplayAsync run
 * the same loop and share the helpers, differing only in how they read. For a plain payload, the
 * leading transaction-id prefix is read first, so a frame below the checkpoint floor can be
 * stepped over without reading the rest. A sealed payload has no readable prefix, so it is read,
 * CRC-checked and opened whole, and ApplyFrame then applies the same floor check. The first
 * header, decode or apply error ends the replay; frames already handed to the core stay applied.
 */
using System.Buffers.Binary;
using System.IO;
using TalreVio.Security;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Wal;

/// <summary>
/// Replays the sidecar WAL into the live engine at open: reads frames from the stream's current position (just after
/// the 16-byte file header) to its end, checks each frame's marker, length and payload CRC, opens sealed payloads when
/// the file header flags the WAL as encrypted, and hands each frame to <see cref="LorrovexLiveEngineCore.ApplyWalFrame"/>.
/// Frames whose transaction is covered by the checkpoint floor are stepped over without decoding. A torn tail is an
/// error here: <see cref="LorrovexWalOpenAutorecovery"/> removes it before the WAL is attached.
/// </summary>
internal static class LorrovexWalReplayEngine
{
    internal static Result<LorrovexWalReplayStats> TryReplay(
        Stream walStream,
        LorrovexLiveEngineCore core,
        byte[] encryptionKey,
        ulong checkpointedFloorTxnId)
    {
        ArgumentNullException.ThrowIfNull(walStream);
        ArgumentNullException.ThrowIfNull(core);
        ArgumentNullException.ThrowIfNull(encryptionKey);

        // IsPayloadEncrypted seeks to 0 and back, so it runs once before the loop and leaves the
        // start position intact.
        var encrypted = IsPayloadEncrypted(walStream);
        // The loop and CheckFrameHeader both use this length taken once, so bytes appended to the
        // stream after this point are not replayed.
        var length = walStream.Length;
        // One header buffer serves every frame: each read overwrites it, and TryDecodeFrame reads
        // it for the current frame only.
        var header = new byte[LorrovexWalFormatConstants.FrameHeaderByteLength];
        var applied = 0;
        var postingDeltas = 0;
        var skipped = 0;
        while (walStream.Position < length)
        {
            var frameStart = walStream.Position;
            // A short header or a payload running past the captured length is reported here;
            // nothing of that frame reaches the core.
            var payloadLength = TryReadFrameHeader(walStream, header, length, frameStart);
            if (!payloadLength.IsSuccess(out var plen, out var headerError))
            {
                return Result.Error<LorrovexWalReplayStats>(headerError);
            }

            var payload = new byte[plen];
            var prefix = 0;
            // Only plain payloads are peeked, because a sealed payload begins with ciphertext; a
            // payload shorter than the prefix is read whole and left to ApplyFrame's check.
            if (!encrypted && plen >= LorrovexWalReplayFrameSkip.TxnPrefixByteLength)
            {
                prefix = LorrovexWalReplayFrameSkip.TxnPrefixByteLength;
                walStream.ReadExactly(payload.AsSpan(0, prefix));
                // When the peek gives no id, the prefix bytes stay in the payload array and the
                // rest is read after them, so the frame is decoded whole as usual.
                if (LorrovexWalReplayFrameSkip.TryPeekTxnId(payload, out var txnId)
                    && LorrovexWalReplayFrameSkip.ShouldSkipApply(checkpointedFloorTxnId, txnId))
                {
                    // The rest of the payload is consumed so the next iteration starts on the next
                    // frame header; the skipped frame is never decoded.
                    LorrovexWalReplayFrameSkip.SkipRemainingPayload(walStream, plen - prefix);
                    skipped++;
                    continue;
                }
            }

            // Reads from offset prefix to the end, so the array ends up holding the whole payload
            // whether or not the prefix was peeked (prefix is 0 otherwise).
            walStream.ReadExactly(payload.AsSpan(prefix));
            var frame = TryDecodeFrame(header, payload, encrypted, encryptionKey);
            if (!frame.IsSuccess(out var decoded, out var frameError))
            {
                return Result.Error<LorrovexWalReplayStats>(frameError);
            }

            // The counters go by ref because ApplyFrame can still find a skip after opening a
            // sealed payload, and it also counts applies and posting deltas.
            var apply = ApplyFrame(core, decoded, checkpointedFloorTxnId, ref applied, ref postingDeltas, ref skipped);
            if (apply.IsError(out var applyError))
            {
                return Result.Error<LorrovexWalReplayStats>(applyError);
            }
        }

        return Result.Success(new LorrovexWalReplayStats(applied, postingDeltas, skipped));
    }

    /// <summary>
    /// Async twin of TryReplay with the same frame rules; it also checks the token before each
    /// frame, and the peeked id always decides the skip.
    /// </summary>
    internal static async Task<Result<LorrovexWalReplayStats>> TryReplayAsync(
        Stream walStream,
        LorrovexLiveEngineCore core,
        byte[] encryptionKey,
        CancellationToken cancellationToken = default,
        ulong checkpointedFloorTxnId = 0UL)
    {
        ArgumentNullException.ThrowIfNull(walStream);
        ArgumentNullException.ThrowIfNull(core);
        ArgumentNullException.ThrowIfNull(encryptionKey);

        var encrypted = IsPayloadEncrypted(walStream);
        var length = walStream.Length;
        var header = new byte[LorrovexWalFormatConstants.FrameHeaderByteLength];
        var applied = 0;
        var postingDeltas = 0;
        var skipped = 0;
        while (walStream.Position < length)
        {
            // Cancellation throws between frames; frames already applied to the core are not
            // rolled back here.
            cancellationToken.ThrowIfCancellationRequested();
            var frameStart = walStream.Position;
            // throwOnEndOfStream is false so a short header yields a count, which CheckFrameHeader
            // turns into MDB_WAL_TRUNC instead of an exception.
            var read = await walStream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, cancellationToken)
                .ConfigureAwait(false);
            var payloadLength = CheckFrameHeader(header, read, length, frameStart);
            if (!payloadLength.IsSuccess(out var plen, out var headerError))
            {
                return Result.Error<LorrovexWalReplayStats>(headerError);
            }

            var payload = new byte[plen];
            var prefix = 0;
            if (!encrypted && plen >= LorrovexWalReplayFrameSkip.TxnPrefixByteLength)
            {
                prefix = LorrovexWalReplayFrameSkip.TxnPrefixByteLength;
                var txnId = await LorrovexWalReplayFrameSkip.ReadTxnIdPrefixAsync(walStream, cancellationToken).ConfigureAwait(false);
                // The id read from the stream is put back at the start of the payload, since the
                // rest is read after the prefix and the CRC check covers the whole array.
                BinaryPrimitives.WriteUInt64LittleEndian(payload, txnId);
                if (LorrovexWalReplayFrameSkip.ShouldSkipApply(checkpointedFloorTxnId, txnId))
                {
                    await LorrovexWalReplayFrameSkip.SkipRemainingPayloadAsync(walStream, plen - prefix, cancellationToken)
                        .ConfigureAwait(false);
                    skipped++;
                    continue;
                }
            }

            await walStream.ReadExactlyAsync(payload.AsMemory(prefix), cancellationToken).ConfigureAwait(false);
            var frame = TryDecodeFrame(header, payload, encrypted, encryptionKey);
            if (!frame.IsSuccess(out var decoded, out var frameError))
            {
                return Result.Error<LorrovexWalReplayStats>(frameError);
            }

            var apply = ApplyFrame(core, decoded, checkpointedFloorTxnId, ref applied, ref postingDeltas, ref skipped);
            if (apply.IsError(out var applyError))
            {
                return Result.Error<LorrovexWalReplayStats>(applyError);
            }
        }

        return Result.Success(new LorrovexWalReplayStats(applied, postingDeltas, skipped));
    }

    /// <summary>Reads the encryption flag from the WAL file header and restores the stream position.</summary>
    private static bool IsPayloadEncrypted(Stream walStream)
    {
        var resume = walStream.Position;
        Span<byte> fileHeader = stackalloc byte[LorrovexWalFrameMarshaller.WalFileHeaderByteLength];
        walStream.Position = 0;
        var read = walStream.ReadAtLeast(fileHeader, fileHeader.Length, throwOnEndOfStream: false);
        // The position is restored before the read count is checked, so the caller's position is
        // kept on both outcomes.
        walStream.Position = resume;
        if (read < fileHeader.Length)
        {
            // A file shorter than the file header is treated as unencrypted.
            return false;
        }

        var flags = BinaryPrimitives.ReadUInt32LittleEndian(fileHeader[LorrovexWalFormatConstants.FileHeaderEncryptionFlagsOffset..]);
        return (flags & LorrovexWalFrameMarshaller.WalFileEncryptionFlagPayloadEncrypted) != 0;
    }

    private static Result<int> TryReadFrameHeader(Stream walStream, byte[] header, long length, long frameStart)
    {
        // A short read is passed on as a count rather than thrown, for the same reason as in the
        // async loop.
        var read = walStream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        return CheckFrameHeader(header, read, length, frameStart);
    }

    /// <summary>Payload length of a whole frame header that fits in the file; MDB_WAL_TRUNC / MDB_WAL_SIZE otherwise.</summary>
    private static Result<int> CheckFrameHeader(byte[] header, int read, long length, long frameStart)
    {
        if (read < header.Length)
        {
            return Result.Error<int>(new SimpleError(
                $"Truncated WAL frame header at offset {frameStart}.",
                "MDB_WAL_TRUNC"));
        }

        // The payload length is the little-endian uint at byte 20 of the frame header.
        var plen = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(20));
        // Lengths above int.MaxValue cannot size a byte array or be cast to int.
        if (plen > int.MaxValue)
        {
            return Result.Error<int>(new SimpleError("WAL payload too large.", "MDB_WAL_SIZE"));
        }

        // The sum is computed in long: a frame at offset 16 with plen 100 needs a file length of
        // at least 16 + FrameHeaderByteLength + 100.
        if (frameStart + LorrovexWalFormatConstants.FrameHeaderByteLength + plen > length)
        {
            return Result.Error<int>(new SimpleError(
                $"WAL frame at offset {frameStart} extends past file end.",
                "MDB_WAL_TRUNC"));
        }

        return Result.Success((int)plen);
    }

    /// <summary>Checks marker and CRC over the stored bytes, then opens a sealed payload with the frame's sequence and kind.</summary>
    private static Result<LorrovexWalDecodedFrame> TryDecodeFrame(byte[] header, byte[] payload, bool encrypted, byte[] key)
    {
        var stored = LorrovexWalFrameMarshaller.TryDecodeWalFrameFromSeparatedParts(header, payload, payload.Length);
        if (!stored.IsSuccess(out var frame, out var error))
        {
            return Result.Error<LorrovexWalDecodedFrame>(error);
        }

        // An empty payload is returned as decoded without calling TryOpenPayload, even in an
        // encrypted WAL.
        if (!encrypted || payload.Length == 0)
        {
            return Result.Success(frame);
        }

        // The sequence and kind come from the clear frame header and are the same values the
        // append path passes to TrySealPayload.
        var opened = LorrovexWalPayloadEncryption.TryOpenPayload(key, frame.Sequence, (ushort)frame.Kind, payload);
        if (!opened.IsSuccess(out var plain, out var openError))
        {
            return Result.Error<LorrovexWalDecodedFrame>(openError);
        }

        // The frame is rebuilt around the plaintext, so the core and the floor check see opened
        // bytes.
        return Result.Success(new LorrovexWalDecodedFrame(frame.Sequence, frame.Kind, plain));
    }

    private static Result ApplyFrame(
        LorrovexLiveEngineCore core,
        LorrovexWalDecodedFrame frame,
        ulong checkpointedFloorTxnId,
        ref int applied,
        ref int postingDeltas,
        ref int skipped)
    {
        // Sealed payloads are only readable once opened, so their floor check happens here.
        if (LorrovexWalFrameTxn.TryReadTxnId(frame, out var txnId)
            && LorrovexWalReplayFrameSkip.ShouldSkipApply(checkpointedFloorTxnId, txnId))
        {
            // Skips found after decoding go into the same counter as skips found by peeking.
            skipped++;
            return Result.Success();
        }

        // A core error stops the replay and is passed on unchanged; no counter moves for that
        // frame.
        var result = core.ApplyWalFrame(frame);
        if (result.IsError(out var error))
        {
            return Result.Error(error);
        }

        applied++;
        // A posting-delta frame is counted in both applied and postingDeltas.
        if (frame.Kind == LorrovexWalPayloadKind.IndexPostingDeltaBatch)
        {
            postingDeltas++;
        }

        return Result.Success();
    }
}
