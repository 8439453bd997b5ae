/*
 * Record pairing a correlation id and transaction id with a list of kind-tagged WAL payloads.
 */
using TalreVio.Wal;

namespace TalreVio.Host;

internal readonly record struct LorrovexDeferredMemoryFirstWalTransaction(
	Guid CorrelationId,
	ulong TxnId,
	List<(LorrovexWalPayloadKind Kind, byte[] Payload)> Inserts);
