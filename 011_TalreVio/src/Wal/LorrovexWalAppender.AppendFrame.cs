using System.Buffers;
using TalreVio.Security;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Wal;

public sealed partial class LorrovexWalAppender
{
	/// <summary>
	/// Writes one frame at the next sequence; the caller holds <see cref="_lock"/>. The payload is sealed first when
	/// the WAL is encrypted (the sequence and kind are bound as associated data, as in the batch path), so a failed
	/// seal writes nothing and the sequence does not advance.
	/// </summary>
	private Result AppendFrameUnlocked(
		LorrovexWalPayloadKind kind,
		ReadOnlySpan<byte> payload,
		bool flush,
		bool advanceOsFlushedSequenceOnFlush)
	{
		var seq = _nextSequence;
		ReadOnlySpan<byte> body = payload;
		if (_payloadEncryptionEnabled)
		{
			if (_encryptionKey is null)
			{
				return Result.Error(new SimpleError("WAL encryption enabled without key.", "MDB_ENCRYPTION_KEY"));
			}

			var encrypted = LorrovexWalPayloadEncryption.TrySealPayload(_encryptionKey, seq, (ushort)kind, payload);
			if (!encrypted.IsSuccess(out var cipher, out var cryptoErr))
			{
				return Result.Error(cryptoErr);
			}

			body = cipher;
		}

		var frameLen = 24 + body.Length;
		var frame = ArrayPool<byte>.Shared.Rent(frameLen);
		try
		{
			LorrovexWalFrameMarshaller.WriteFrame(frame.AsSpan(0, frameLen), seq, kind, body);
			// The sequence advances only after the write returns, as in the batch paths.
			_stream.Write(frame, 0, frameLen);
			_nextSequence = seq + 1UL;
		}
		finally
		{
			ArrayPool<byte>.Shared.Return(frame, clearArray: true);
		}

		try
		{
			return CompleteAppendedFrame(flush, advanceOsFlushedSequenceOnFlush, seq);
		}
		catch (IOException exception)
		{
			return Result.Error(new SimpleError($"WAL flush failed: {exception.Message}", "MDB_WAL_IO"));
		}
	}
}
