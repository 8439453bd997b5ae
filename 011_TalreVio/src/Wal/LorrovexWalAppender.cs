/*
 * Appends sequence-numbered frames to a seekable WAL stream behind one lock. Each frame is a
 * 24-byte header plus a payload, and the payload can be sealed with a 32-byte key.
 * WriteFileHeaderIfEmpty must run first: it writes or validates the header, sets the revision and
 * encryption mode, and restores the next sequence from existing frames. Appends take sequences in
 * order from _nextSequence. Flushes move _lastWalFrameSequenceOsFlushedInclusive forward, which
 * callers read to learn how far the log is durable. TruncateToHeaderOnly resets both counters.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using TalreVio.Security;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Wal;

public sealed partial class LorrovexWalAppender : IDisposable
{
	private readonly Stream _stream;

	private readonly bool _leaveOpen;
	private readonly byte[]? _encryptionKey;
	private readonly Lock _lock = new();
	/// <summary>
	/// Sequences are 1-based. Zero is never assigned, so 0 in the flushed marker means no frame is
	/// durable yet.
	/// </summary>
	private ulong _nextSequence = 1UL;
	private ulong _lastWalFrameSequenceOsFlushedInclusive;
	/// <summary>
	/// This stays 0 until WriteFileHeaderIfEmpty succeeds. EnsureWalRevisionSupportsBatchInsert
	/// treats 0 as an uninitialized header.
	/// </summary>
	private uint _walFileRevision;
	private bool _payloadEncryptionEnabled;
	private bool _disposed;

	public LorrovexWalAppender(Stream stream, bool leaveOpen = false, byte[]? encryptionKey = null)
	{
		ArgumentNullException.ThrowIfNull(stream);
		if (!stream.CanSeek || !stream.CanWrite)
		{
			throw new ArgumentException("WAL stream must be seekable and writable.", nameof(stream));
		}

		if (encryptionKey is not null && encryptionKey.Length != 32)
		{
			throw new ArgumentException("Encryption key must be 32 bytes.", nameof(encryptionKey));
		}

		_stream = stream;
		_leaveOpen = leaveOpen;
		// The key is copied, so later changes to the caller's array do not affect sealing.
		_encryptionKey = encryptionKey is not null ? encryptionKey.ToArray() : null;
	}

	/// <summary>True when WAL payloads are sealed with AEAD (after header validation).</summary>
	public bool PayloadEncryptionEnabled
	{
		get
		{
			using (_lock.EnterScope())
			{
				return _payloadEncryptionEnabled;
			}
		}
	}

	public Result WriteFileHeaderIfEmpty()
	{
		using (_lock.EnterScope())
		{
			if (_stream.Length == 0)
			{
				Span<byte> header = stackalloc byte[LorrovexWalFrameMarshaller.WalFileHeaderByteLength];
				ReadOnlySpan<byte> magicSpan = LorrovexWalFrameMarshaller.MagicBytes;
				magicSpan.CopyTo(header);
				// A new file always starts at the lowest revision. The revision is raised later
				// only by EnsureWalRevisionSupportsBatchInsert.
				BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(LorrovexWalFrameMarshaller.MagicByteLength), LorrovexWalFrameMarshaller.WalFileRevisionUnencryptedDataFramesOnly);
				var encFlag = _encryptionKey is not null ? LorrovexWalFrameMarshaller.WalFileEncryptionFlagPayloadEncrypted : 0u;
				BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(LorrovexWalFrameMarshaller.MagicByteLength + sizeof(uint)), encFlag);
				_stream.Write(header);
				_stream.Flush();
				_walFileRevision = LorrovexWalFrameMarshaller.WalFileRevisionUnencryptedDataFramesOnly;
				_payloadEncryptionEnabled = _encryptionKey is not null;
			}
			else
			{
					if (_stream.Length<LorrovexWalFrameMarshaller.WalFileHeaderByteLength)
					{
					return Result.Error(new SimpleError("WAL file too small for header.", "MDB_WAL_HEADER"));
					}

				_stream.Position = 0;
							Span<byte> read = stackalloc byte[LorrovexWalFrameMarshaller.WalFileHeaderByteLength];
				if (_stream.ReadAtLeast(read, read.Length, throwOnEndOfStream: true) != read.Length)
				{
					return Result.Error(new SimpleError("WAL header read failed.", "MDB_WAL_HEADER"));
				}

						ReadOnlySpan<byte> magicSpan = LorrovexWalFrameMarshaller.MagicBytes;
				if (!read.Slice(0, LorrovexWalFrameMarshaller.MagicByteLength).SequenceEqual(magicSpan))
				{
					return Result.Error(new SimpleError("Invalid WAL magic.", "MDB_WAL_MAGIC"));
				}

				var rev = BinaryPrimitives.ReadUInt32LittleEndian(read.Slice(LorrovexWalFrameMarshaller.MagicByteLength));
					// Only revisions between the data-only revision and the batch-insert revision
					// are accepted, inclusive.
					if (rev < LorrovexWalFrameMarshaller.WalFileRevisionUnencryptedDataFramesOnly ||
						rev > LorrovexWalFrameMarshaller.WalFileRevisionWithBatchInsertFrames)
				{
					return Result.Error(new SimpleError("Unsupported WAL format revision.", "MDB_WAL_VERSION"));
				}

				var encFlag = BinaryPrimitives.ReadUInt32LittleEndian(read.Slice(LorrovexWalFrameMarshaller.MagicByteLength + sizeof(uint)));
				var fileEncrypted = (encFlag & LorrovexWalFrameMarshaller.WalFileEncryptionFlagPayloadEncrypted) != 0;
				// The file's encryption flag and whether a key was given must agree in both
				// directions. A mismatch fails before any state changes.
				if (fileEncrypted && _encryptionKey is null)
				{
						return Result.Error(new SimpleError("WAL is encrypted; provide EncryptionAtRest / DEK to open.", "MDB_ENCRYPTION_REQUIRED"));
				}

				if (!fileEncrypted && _encryptionKey is not null)
				{
						return Result.Error(new SimpleError("EncryptionAtRest is configured but existing WAL is not encrypted.", "MDB_WAL_ENCRYPTION"));
				}

				_payloadEncryptionEnabled = fileEncrypted;

				_walFileRevision = rev;
				// The stream is placed at the end before the sequence scan. After a successful
				// scan the next sequence is the highest one found plus 1. For example, a highest
				// sequence of 41 gives 42.
				_stream.Position = _stream.Length;
				var seqResult = LorrovexWalSequenceScanner.TryScanMaxSequence(_stream);
				if (!seqResult.IsSuccess(out var maxSeq, out var err))
				{
					return Result.Error(err);
				}

				_nextSequence = maxSeq + 1UL;
			}

			return Result.Success();
		}
	}

	/// <summary>
	/// Keeps the first 16 bytes as the header and drops all frames. The sequence restarts at 1 and
	/// the flushed marker at 0. The revision and encryption state are kept because the header bytes
	/// remain.
	/// </summary>
	public Result TruncateToHeaderOnly()
	{
		using (_lock.EnterScope())
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
				var headerEnd = 16L;
			if (_stream.Length < headerEnd)
			{
				return Result.Error(new SimpleError("WAL file too small to truncate to header.", "MDB_WAL_HEADER"));
			}

			_stream.SetLength(headerEnd);
			_stream.Position = headerEnd;
			_nextSequence = 1UL;
			_lastWalFrameSequenceOsFlushedInclusive = 0UL;
			_stream.Flush();
			return Result.Success();
		}
	}

	public long FileLengthBytes
	{
		get
		{
			using (_lock.EnterScope())
			{
				return _stream.Length;
			}
		}
	}

	/// <summary>
	/// Exclusive sequence number that will be assigned to the next appended WAL frame while the lock is held.
	/// Any newly committed frame will have seq <c>&gt;=</c> this value (strictly greater than previously assigned seqs).
	/// </summary>
	public ulong PeekNextWalFrameSequenceExclusive()
	{
		using (_lock.EnterScope())
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			return _nextSequence;
		}
	}

	/// <summary>
	/// Returns the highest sequence known to be flushed, or 0 if none.
	/// </summary>
	public ulong PeekLastWalFrameSequenceOsFlushedInclusive()
	{
		using (_lock.EnterScope())
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			return _lastWalFrameSequenceOsFlushedInclusive;
		}
	}

	/// <summary>
	/// This is read without taking the lock.
	/// </summary>
	internal uint WalFileRevision => _walFileRevision;

	/// <summary>
	/// didFlush reports whether the header was rewritten and flushed. It is false when the revision
	/// is already 2 or higher, and false on every error.
	/// </summary>
	internal Result EnsureWalRevisionSupportsBatchInsert(out bool didFlush)
	{
		using (_lock.EnterScope())
		{
			didFlush = false;
			ObjectDisposedException.ThrowIf(_disposed, this);
			if (_walFileRevision == 0)
			{
				return Result.Error(new SimpleError("WAL header not initialized.", "MDB_WAL_HEADER"));
			}

			const uint RevBatch = 2u;
			const uint RevData = 1u;
			if (_walFileRevision >= RevBatch)
			{
				return Result.Success();
			}

			if (_walFileRevision != RevData)
			{
				return Result.Error(new SimpleError("WAL revision cannot be upgraded for batch insert.", "MDB_BATCH_INSERT_WAL_VERSION"));
			}

			// The revision field is overwritten in place. The position then goes back to the end
			// so that later appends continue after the last frame.
			_stream.Position = 8L;
			Span<byte> tmp = stackalloc byte[4];
			BinaryPrimitives.WriteUInt32LittleEndian(tmp, RevBatch);
			_stream.Write(tmp);
			_stream.Flush();
			didFlush = true;
			_walFileRevision = RevBatch;
			_stream.Position = _stream.Length;
			return Result.Success();
		}
	}

	public Result AppendFrame(
		LorrovexWalPayloadKind kind,
		ReadOnlySpan<byte> payload,
		bool flush,
		bool advanceOsFlushedSequenceOnFlush = false)
	{
		using (_lock.EnterScope())
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			return AppendFrameUnlocked(kind, payload, flush, advanceOsFlushedSequenceOnFlush);
		}
	}

	/// <summary>
	/// Appends each frame in order under a single lock, optionally one <see cref="Stream.Flush()"/> after the last frame.
	/// </summary>
	public Result AppendFramesBatch(IReadOnlyList<(LorrovexWalPayloadKind Kind, byte[] Payload)> frames, bool flushAfterLast)
	{
		// A null list throws before the lock is taken. An empty list succeeds without writing,
		// flushing or using a sequence.
		ArgumentNullException.ThrowIfNull(frames);
		using (_lock.EnterScope())
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			if (frames.Count == 0)
			{
				return Result.Success();
			}

			if (!_payloadEncryptionEnabled)
			{
				// Each frame adds 24 header bytes. For example, payloads of 100 and 200 bytes
				// total 348, which takes the stack path.
				var totalBytes = 0;
				for (var i = 0; i < frames.Count; i++)
				{
					totalBytes += 24 + frames[i].Payload.Length;
				}

				const int StackAssemblyMaxBytes = 4096;

				if (totalBytes <= StackAssemblyMaxBytes)
				{
					return AppendFramesBatchUnencryptedSmall(frames, totalBytes, flushAfterLast);
				}

				return AppendFramesBatchUnencryptedLarge(frames, totalBytes, flushAfterLast);
			}

			return AppendFramesBatchEncrypted(frames, flushAfterLast);
		}
	}

	private Result AppendFramesBatchUnencryptedSmall(IReadOnlyList<(LorrovexWalPayloadKind Kind, byte[] Payload)> frames, int totalBytes, bool flushAfterLast)
	{
		// The whole batch is assembled on the stack and written in one Write call. Sequences are
		// baseSeq+i. For example, with _nextSequence at 5 and three frames, the frames get 5, 6
		// and 7, _nextSequence becomes 8, and any flush marks up to 7.
		Span<byte> combined = stackalloc byte[totalBytes];
		try
		{
			var offset = 0;
			var baseSeq = _nextSequence;
			for (var i = 0; i < frames.Count; i++)
			{
				var seq = baseSeq + (ulong)i;
				var payloadSpan = (ReadOnlySpan<byte>)frames[i].Payload;
				var frameLen = 24 + payloadSpan.Length;
				LorrovexWalFrameMarshaller.WriteFrame(combined.Slice(offset, frameLen), seq, frames[i].Kind, payloadSpan);
				offset += frameLen;
			}

			_stream.Write(combined);
			_nextSequence = baseSeq + (ulong)frames.Count;
			return FinishBatchFlush(flushAfterLast, _nextSequence - 1UL);
		}
		finally
		{
			// The stack buffer holds plaintext payloads, so it is zeroed even when the write
			// throws.
			CryptographicOperations.ZeroMemory(combined);
		}
	}

	private Result AppendFramesBatchUnencryptedLarge(IReadOnlyList<(LorrovexWalPayloadKind Kind, byte[] Payload)> frames, int totalBytes, bool flushAfterLast)
	{
		// A rented array can be longer than totalBytes, so only totalBytes are written. The array
		// is cleared when it is returned to the pool.
		var combined = ArrayPool<byte>.Shared.Rent(totalBytes);
		try
		{
			var offset = 0;
			var baseSeq = _nextSequence;
			for (var i = 0; i < frames.Count; i++)
			{
				var seq = baseSeq + (ulong)i;
				var payloadSpan = (ReadOnlySpan<byte>)frames[i].Payload;
				var frameLen = 24 + payloadSpan.Length;
				LorrovexWalFrameMarshaller.WriteFrame(combined.AsSpan(offset, frameLen), seq, frames[i].Kind, payloadSpan);
				offset += frameLen;
			}

			_stream.Write(combined, 0, totalBytes);
			_nextSequence = baseSeq + (ulong)frames.Count;
			return FinishBatchFlush(flushAfterLast, _nextSequence - 1UL);
		}
		finally
		{
			ArrayPool<byte>.Shared.Return(combined, clearArray: true);
		}
	}

	/// <summary>
	/// Every payload is sealed before any byte is written. A sealing failure therefore returns
	/// without touching the stream or advancing _nextSequence. Each seal is bound to the frame's
	/// own sequence and kind, which must match the header written below. The total size is computed
	/// from the cipher lengths because they can differ from the plaintext lengths.
	/// </summary>
	private Result AppendFramesBatchEncrypted(IReadOnlyList<(LorrovexWalPayloadKind Kind, byte[] Payload)> frames, bool flushAfterLast)
	{
		var sealed_ = new byte[frames.Count][];
		var totalBytes = 0;
		for (var i = 0; i < frames.Count; i++)
		{
			if (_encryptionKey is null)
			{
				return Result.Error(new SimpleError("WAL encryption enabled without key.", "MDB_ENCRYPTION_KEY"));
			}

			var seq = _nextSequence + (ulong)i;
			var encrypted = LorrovexWalPayloadEncryption.TrySealPayload(
				_encryptionKey,
				seq,
				(ushort)frames[i].Kind,
				frames[i].Payload);
			if (!encrypted.IsSuccess(out var cipher, out var cryptoErr))
			{
				return Result.Error(cryptoErr);
			}

			sealed_[i] = cipher;
			totalBytes += 24 + cipher.Length;
		}

		var combined = ArrayPool<byte>.Shared.Rent(totalBytes);
		try
		{
			var offset = 0;
			var baseSeq = _nextSequence;
			for (var i = 0; i < frames.Count; i++)
			{
				var seq = baseSeq + (ulong)i;
				var payloadSpan = (ReadOnlySpan<byte>)sealed_[i];
				var frameLen = 24 + payloadSpan.Length;
				LorrovexWalFrameMarshaller.WriteFrame(combined.AsSpan(offset, frameLen), seq, frames[i].Kind, payloadSpan);
				offset += frameLen;
			}

			_stream.Write(combined, 0, totalBytes);
			_nextSequence = baseSeq + (ulong)frames.Count;
			return FinishBatchFlush(flushAfterLast, _nextSequence - 1UL);
		}
		finally
		{
			ArrayPool<byte>.Shared.Return(combined, clearArray: true);
		}
	}

	/// <summary>
	/// Marks frames <c>1..<paramref name="lastSeqInclusive"/></c> as OS-durable (1-based sequences).
	/// </summary>
	public Result FlushDurableThrough(ulong lastSeqInclusive)
	{
		using (_lock.EnterScope())
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			// The flush always runs. The marker moves only if lastSeqInclusive is above its
			// current value.
			return FinishBatchFlush(true, lastSeqInclusive);
		}
	}

	/// <summary>
	/// A FileStream gets the durable OS-level flush, and other streams get Stream.Flush. Only an
	/// IOException becomes an error result. The marker never moves backward: with the marker at 10,
	/// a flush through 7 syncs the stream but leaves the marker at 10.
	/// </summary>
	private Result FinishBatchFlush(bool flushAfterLast, ulong lastSeq)
	{
		if (flushAfterLast)
		{
			try
			{
				if (_stream is FileStream fs)
				{
					IO.LorrovexOsFileSync.FlushDataDurable(fs);
				}
				else
				{
					_stream.Flush();
				}
			}
			catch (IOException exception)
			{
				return Result.Error(new SimpleError($"WAL durable flush failed: {exception.Message}", "MDB_WAL_IO"));
			}

			if (lastSeq > _lastWalFrameSequenceOsFlushedInclusive)
			{
				_lastWalFrameSequenceOsFlushedInclusive = lastSeq;
			}
		}

		return Result.Success();
	}

	/// <summary>
	/// Unlike the batch path, the durable OS sync happens only when the stream is a FileStream and
	/// the advance flag is set. Otherwise only Stream.Flush runs, and the marker stays put unless
	/// the flag is set.
	/// </summary>
	private Result CompleteAppendedFrame(bool flush, bool advanceOsFlushedSequenceOnFlush, ulong assignedSeq)
	{
		if (flush)
		{
			if (_stream is FileStream fs && advanceOsFlushedSequenceOnFlush)
			{
				IO.LorrovexOsFileSync.FlushDataDurable(fs);
			}
			else
			{
				_stream.Flush();
			}

			if (advanceOsFlushedSequenceOnFlush && assignedSeq > _lastWalFrameSequenceOsFlushedInclusive)
			{
				_lastWalFrameSequenceOsFlushedInclusive = assignedSeq;
			}
		}

		return Result.Success();
	}

	public Result FlushToStorage()
	{
		using (_lock.EnterScope())
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			try
			{
				if (_stream is FileStream fsFlush)
				{
					IO.LorrovexOsFileSync.FlushDataDurable(fsFlush);
				}
				else
				{
					_stream.Flush();
				}
				// After a full flush, every sequence assigned so far counts as durable. That is
				// _nextSequence-1, which is 0 when nothing has been appended since start or
				// truncation.
				_lastWalFrameSequenceOsFlushedInclusive = _nextSequence > 0 ? _nextSequence - 1UL : 0UL;
				return Result.Success();
			}
			catch (IOException exception)
			{
				return Result.Error(new SimpleError($"WAL flush failed: {exception.Message}", "MDB_WAL_IO"));
			}
			catch (ObjectDisposedException)
			{
				return Result.Error(new SimpleError("WAL stream disposed during flush.", "MDB_WAL_IO"));
			}
		}
	}

	/// <summary>
	/// Dispose does not take the lock. Calling it again does nothing. Once _disposed is set, the
	/// other members that check it throw ObjectDisposedException.
	/// </summary>
	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}

		_disposed = true;
		// The stream is closed only if this instance was not told to leave it open.
		if (!_leaveOpen)
		{
			_stream.Dispose();
		}
	}
}
