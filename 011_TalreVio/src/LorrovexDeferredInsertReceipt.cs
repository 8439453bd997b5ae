/*
 * Immutable value pairing a correlation Guid with a transaction id; equality compares both fields.
 */
#nullable enable

namespace TalreVio;

public readonly record struct LorrovexDeferredInsertReceipt(Guid CorrelationId, ulong TxnId);
