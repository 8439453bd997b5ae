namespace TalreVio;

/// <summary>
/// Emitted after a durable commit batch is visible to readers (primary file updated for that commit).
/// The embedding host should marshal to its own thread/queue if it must avoid work on the committing thread.
/// </summary>
public readonly record struct LorrovexCommitNotice(ulong TxnId, ulong LastCommittedTxnId);
