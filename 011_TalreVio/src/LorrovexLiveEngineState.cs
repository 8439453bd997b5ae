using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using TalreVio.Index;
using TalreVio.Persistence;
using ValmeDor;
using Robotico.Result;

namespace TalreVio;

internal sealed partial class LorrovexLiveEngineState : ILorrovexCheckpointIndexPostingSource
{
    /// <summary>
    /// Hard default ceiling on materialized MVCC row versions held in <see cref="_dirtyTail"/> and related
    /// structures. Deferred snapshot bases do not count against this cap. Override via
    /// <see cref="Load.LorrovexDatabaseOpenOptions.MaxLiveMaterializedRowVersions"/> (persistent open or WAL replay).
    /// </summary>
    internal const int DefaultMaxLiveMaterializedRowVersions = 1_048_576;
    /// <summary>
    /// Schema is fixed for the life of this state; the WAL decode builder capacity and secondary
    /// lookup descriptors are sized from it in the constructor.
    /// </summary>
    internal readonly LorrovexSchemaRegistry _schema;
    /// <summary>
    /// A value of zero or less disables the admission check in TryAdmitLiveMaterializedGrowth.
    /// </summary>
    internal int _maxLiveMaterializedRowVersions = DefaultMaxLiveMaterializedRowVersions;
    internal LorrovexPagedIndexCatalog? _pagedIndexCatalog;
    internal readonly LorrovexLiveRowVersionStore _rows = new();
    /// <summary>
    /// Receives mutations while virtual deferred rows are active; otherwise _rows does (see
    /// LiveMutationStore).
    /// </summary>
    internal readonly LorrovexLiveRowVersionStore _dirtyTail = new();
    internal readonly Dictionary<string, List<int>> _logicalTypeToCommittedRowIndices = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, ImmutableArray<SecondaryOrderedLookupDescriptor>> _secondaryOrderedLookupByType = new(StringComparer.Ordinal);
    internal readonly LorrovexSecondaryPostingOverlay _postingOverlay = new();
    internal readonly HashSet<OrderedPostingBucketKey> _dirtyOrderedPostingBuckets = new();
    /// <summary>
    /// Keyed by transaction id; StageDelete indexes this directly, so a transaction must be begun
    /// before anything is staged for it.
    /// </summary>
    internal readonly Dictionary<ulong, LorrovexLivePendingTxnBuffer> _pending = new();
    /// <summary>
    /// Starts at 1 so a transaction id of zero can mean "none"; IsVisibleAtSnapshot reads Xmax == 0
    /// as still live.
    /// </summary>
    ulong _nextTxnId = 1;
    internal ulong _lastCommittedTxnId;
    /// <summary>
    /// WAL frames with a txn id at or below this value are already in the checkpoint and must not
    /// be applied again.
    /// </summary>
    internal ulong _walReplaySkipThroughTxnId;
    /// <summary>
    /// Nonzero while WAL replay is running; growth admission is bypassed then, so replay never
    /// fails against the cap.
    /// </summary>
    internal int _walReplayDepth;
    internal bool _deferSecondaryIndexMaintenanceDuringHydration;
    internal readonly Stack<LorrovexLivePendingTxnBuffer> _pendingTxnBufferPool = new();
    /// <summary>
    /// Sized in the constructor to the widest schema type so decoding a WAL row body never has to
    /// grow it.
    /// </summary>
    internal readonly ImmutableArray<ValmeDor.LorrovexCellValue>.Builder _walRowBodyDecodeCellsBuilder;
    internal ulong? _commitMinActiveSnapshot;

    /// <summary>Mapped file used to rehydrate deferred MVCC segments (v3 baseline open path).</summary>
    internal LorrovexMappedDatabase? _mappedForDeferredDecode;

    /// <summary>True when committed base rows live in <see cref="_mappedForDeferredDecode"/> as virtual MVCC entries.</summary>
    internal bool _virtualDeferredRowsActive;

    /// <summary>Row count when virtual deferred rows were bound (v3 FinishDeferred path).</summary>
    internal int _virtualDeferredRowCount;

    /// <summary>
    /// True when <see cref="_primaryKeyRowIndexByType"/> and <see cref="_int32PrimaryKeyRowIndexByType"/> cover
    /// <see cref="_virtualDeferredRowCount"/> without scanning every row at open.
    /// </summary>
    internal bool _deferredPrimaryKeyMapsReady;
    /// <summary>
    /// Read-only views of the deferred-state flags for diagnostics.
    /// </summary>
    internal bool DebugDeferredPrimaryKeyMapsReady => _deferredPrimaryKeyMapsReady;
    internal bool DebugVirtualDeferredRowsActive => _virtualDeferredRowsActive;

    /// <summary>
    /// Each segment maps one logical type to a contiguous global row range inside the virtual
    /// deferred rows.
    /// </summary>
    internal readonly List<DeferredTypeSegment> _virtualDeferredTypeSegments = new();
    /// <summary>
    /// Caps decoded virtual rows at 1024 entries so reads over mapped segments do not hold every
    /// decoded row in memory.
    /// </summary>
    internal readonly LorrovexBoundedDecodedRowCache _decodedVirtualRows = new(1024);
    internal readonly HashSet<string> _dirtyLogicalTypes = new(StringComparer.Ordinal);

    /// <summary>Posting rows recorded during the last successful <see cref="CommitWriteTxn"/> for WAL sidecar emission.</summary>
    internal List<LorrovexIndexPostingWalOp> _lastCommitIndexPostingWalOps = new();

    /// <summary>Physical-count deltas recorded during the last successful <see cref="CommitWriteTxn"/> for WAL cardinality sidecar.</summary>
    internal List<(ushort TypeId, long Delta)> _lastCommitTypeCardinalityWalDeltas = new();
    /// <summary>
    /// Reused across calls, so ordered key encoding through this buffer must not run concurrently.
    /// </summary>
    internal readonly byte[] _orderedIndexKeyEncodeScratch = new byte[256];
    internal readonly Dictionary<string, LorrovexPrimaryKeyRowIndexMap> _primaryKeyRowIndexByType = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, Dictionary<int, int>> _int32PrimaryKeyRowIndexByType = new(StringComparer.Ordinal);
    /// <summary>
    /// Any nonzero value means a primary mutation happened since open and the primary file must be
    /// rewritten (PrimaryRewriteRequired).
    /// </summary>
    internal long _mutationEpoch;
    /// <summary>
    /// When set, every logical type counts as dirty whatever _dirtyLogicalTypes holds.
    /// </summary>
    internal bool _allLogicalTypesDirty;
    /// <summary>
    /// Null until the first virtual row is vacuumed.
    /// </summary>
    internal HashSet<int>? _vacuumedVirtualRows;

    /// <summary>Schema-order logical-type counts for <c>checkpoint.batch</c> during the last persistent open (WAL replay uses the live WAL stream only).</summary>
    internal ulong[]? _committedPhysicalCountBySchemaOrder;

    /// <summary>True when <see cref="_committedPhysicalCountBySchemaOrder"/> came from split checkpoint cardinality.</summary>
    internal bool _committedPhysicalCountsFromCheckpoint;

    /// <summary>
    /// Shared empty cell array, so no new empty array is allocated for each deferred row.
    /// </summary>
    internal static readonly ImmutableArray<LorrovexCellValue> EmptyDeferredRowCells = ImmutableArray<LorrovexCellValue>.Empty;

    /// <summary>
    /// Explicit interface members forward to the internal overloads so checkpoint writers can
    /// export postings without the full engine surface.
    /// </summary>
    bool ILorrovexCheckpointIndexPostingSource.HasAnySecondaryIndexes() => HasAnySecondaryIndexes();

    Result<byte[]> ILorrovexCheckpointIndexPostingSource.TryExportIndexPostingsV1PayloadFromCheckpointSegments(
        ImmutableArray<(LorrovexTypeDescriptor Schema, ImmutableArray<LorrovexRowRecord> Rows)> segmentsInSchemaOrder,
        IReadOnlySet<string>? reuseCatalogTypes,
        int[]? oldTypeCounts,
        int[]? newTypeCounts)
        => TryExportIndexPostingsV1PayloadFromCheckpointSegments(segmentsInSchemaOrder, reuseCatalogTypes, oldTypeCounts, newTypeCounts);

    /// <summary>
    /// GlobalStartIndex is a global row index; the segment covers GlobalStartIndex up to
    /// GlobalStartIndex + RowCount - 1.
    /// </summary>
    internal readonly record struct DeferredTypeSegment(
        string LogicalTypeName,
        int GlobalStartIndex,
        int RowCount);
}
