/*
 * Carries one WAL frame to the background worker, holding a reference to the caller's payload
 * array instead of a copy. It also carries the flush options, the accounted size and a commit
 * barrier value. PayloadLength limits the data to the start of a buffer that may be larger, as
 * with pooled arrays. ReleasePayload gives the array back to the pool only for frames built with
 * returnPayloadToPool set.
 */
namespace TalreVio.Wal;

/// <summary>
/// Queued WAL frame moved to the background worker without copying the payload buffer.
/// </summary>
internal readonly struct LorrovexWalAsyncQueuedFrame
{
	private readonly LorrovexWalPayloadKind _kind;
	private readonly byte[] _payload;
	private readonly bool _flush;
	private readonly int _accountedBytes;
	private readonly ulong _walCommitPersistenceBarrier;
	private readonly bool _advanceOsFlushedSequenceOnFlush;
	private readonly bool _payloadFromPool;

	public LorrovexWalAsyncQueuedFrame(
		LorrovexWalPayloadKind kind,
		byte[] payload,
		bool flush,
		int accountedBytes,
		ulong walCommitPersistenceBarrier,
		bool advanceOsFlushedSequenceOnFlush,
		int payloadLength = -1,
		bool returnPayloadToPool = false)
	{
		_kind = kind;
		_payload = payload;
		_flush = flush;
		_accountedBytes = accountedBytes;
		_walCommitPersistenceBarrier = walCommitPersistenceBarrier;
		_advanceOsFlushedSequenceOnFlush = advanceOsFlushedSequenceOnFlush;
		_payloadFromPool = returnPayloadToPool;
		// A negative length, including the default of -1, means the whole array. For example, a
		// 4096-byte pooled array holding 300 bytes of data is passed with payloadLength 300, so
		// PayloadSpan covers only those 300 bytes.
		PayloadLength = payloadLength < 0 ? _payload.Length : payloadLength;
	}

	public LorrovexWalPayloadKind Kind => _kind;

	public byte[] Payload => _payload;

	public int PayloadLength { get; }

	public ReadOnlySpan<byte> PayloadSpan => _payload.AsSpan(0, PayloadLength);

	/// <summary>
	/// For payloads that did not come from the pool, this does nothing.
	/// </summary>
	public void ReleasePayload()
	{
		if (_payloadFromPool)
		{
			LorrovexWalPayloadPool.Return(_payload);
		}
	}

	public bool Flush => _flush;

	public int AccountedBytes => _accountedBytes;

	public ulong WalCommitPersistenceBarrier => _walCommitPersistenceBarrier;

	public bool AdvanceOsFlushedSequenceOnFlush => _advanceOsFlushedSequenceOnFlush;
}
