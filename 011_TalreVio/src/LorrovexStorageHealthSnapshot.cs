namespace TalreVio;

/// <summary>
/// Point-in-time storage health read for file-backed volatile ingest sampling, the WAL acknowledgment floor,
/// WAL mirroring and coordinator policy pressure correlation, and buffer-pool approximations.
/// </summary>
/// <param name="LastCommittedTxnId">Last committed transaction id visible through MVCC.</param>
/// <param name="LiveRowCount">Live persisted row count (committed versions with positive end bounds).</param>
/// <param name="WalLengthBytes">Current on-disk WAL length in bytes.</param>
/// <param name="PendingWriteTxnCount">Number of prepared transactions waiting on WAL/commit ordering.</param>
/// <param name="CheckpointsCompleted">Completed checkpoint publications.</param>
/// <param name="MvccRetainedPayloadBytesEstimate">Aggregate retained committed version payload estimate.</param>
/// <param name="PendingTxnStagingPayloadBytesEstimate">Aggregate prepared-transaction staging payload estimate.</param>
/// <param name="WalVolatileCommitFrameHighWaterInclusive">High-water of WAL frame codes enqueued before volatile ingest row-materialization durability ticks.</param>
/// <param name="WalDurableOsFlushedFrameInclusive">High-water borrowed from persistence metrics (<see cref="LorrovexRamWalPersistencePipelineMetricsSnapshot.LastSuccessfulPipelineFlushFrameCode"/>).</param>
/// <param name="WalPersistenceUnpersistedWalFrameCount">WAL enqueue-to-OS-flush-complete lag vs acknowledgment floor (copied from WAL pipeline sync metrics).</param>
/// <param name="WalPersistenceUnpersistedWalFrameHeaderByteFloor"></param>
/// <param name="RamPersistenceCoordinatorPolicyPressureBytes">Coordinator composite pressure scoring (<see cref="LorrovexRamPersistenceCoordinatorSnapshot.PolicyExpectedPressureBytes"/>).</param>
/// <param name="WalAsyncPersistencePendingBytes">WAL pipeline backlog sample for correlating pipeline vs ingest pressure copies.</param>
/// <param name="RamWalPipelinePendingWorkItemCount"></param>
/// <param name="RamPersistenceVolatileCommitCount"></param>
/// <param name="RamPersistenceCoordinatorEvaluationTickCount"></param>
/// <param name="RamPersistenceSuccessfulCoordinatorOsFlushCount"></param>
/// <param name="RamPersistenceFailedCoordinatorOsFlushCount"></param>
/// <param name="RamWalPipelineOsFlushSuccessCount"></param>
/// <param name="RamWalPipelineOsFlushErrorCount"></param>
/// <param name="VolatileIngestCommitSequenceHighWaterInclusive">Internal in-memory volatile commit cohort high-water across the composite (not WAL frame offsets).</param>
/// <param name="VolatileIngestWalBatchEnqueueThroughSequenceInclusive">Cohort through which the composite has enqueued WAL frames prior to this sample.</param>
/// <param name="BufferPoolPinnedBytesApprox">
/// Best-effort upper-bound pinned buffer capacity across all slab buffer pools.
/// Byte-accurate when <c>(Rent + ReturnPinned) == PinnedBufferCount</c> in imbalance telemetry;
/// parked finalizer releases may transiently overcount pinned bytes until finalizers drain.
/// </param>
/// <param name="BufferPoolActivePins"></param>
/// <param name="BufferPoolHitCount"></param>
/// <param name="BufferPoolMissCount"></param>
/// <param name="BufferPoolEvictionCount"></param>
public readonly record struct LorrovexStorageHealthSnapshot(
   ulong LastCommittedTxnId,
   int LiveRowCount,
   long WalLengthBytes,
   int PendingWriteTxnCount,
   ulong CheckpointsCompleted,
   long MvccRetainedPayloadBytesEstimate,
   long PendingTxnStagingPayloadBytesEstimate,
   ulong WalVolatileCommitFrameHighWaterInclusive,
   ulong WalDurableOsFlushedFrameInclusive,
   ulong WalPersistenceUnpersistedWalFrameCount,
   long WalPersistenceUnpersistedWalFrameHeaderByteFloor,
   long RamPersistenceCoordinatorPolicyPressureBytes,
   long WalAsyncPersistencePendingBytes,
   int RamWalPipelinePendingWorkItemCount,
   long RamPersistenceVolatileCommitCount,
   long RamPersistenceCoordinatorEvaluationTickCount,
   long RamPersistenceSuccessfulCoordinatorOsFlushCount,
   long RamPersistenceFailedCoordinatorOsFlushCount,
   long RamWalPipelineOsFlushSuccessCount,
   long RamWalPipelineOsFlushErrorCount,
   ulong VolatileIngestCommitSequenceHighWaterInclusive,
   ulong VolatileIngestWalBatchEnqueueThroughSequenceInclusive,
   long BufferPoolPinnedBytesApprox = 0L,
   int BufferPoolActivePins = 0,
   long BufferPoolHitCount = 0L,
   long BufferPoolMissCount = 0L,
   long BufferPoolEvictionCount = 0L);
