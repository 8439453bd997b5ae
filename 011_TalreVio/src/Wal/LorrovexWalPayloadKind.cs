using System.Collections.Immutable;
using Robotico.Result;

namespace TalreVio.Wal;

/// <summary>
/// Each kind is written as a ushort into WAL frames, then read back by replay and by replication
/// readers. A value must keep its meaning once written; add new kinds at the next unused number
/// instead of renumbering.
/// </summary>
public enum LorrovexWalPayloadKind : ushort
{
    /// <summary>
    /// Zero is default(LorrovexWalPayloadKind), so an uninitialised kind matches no operation.
    /// </summary>
    None = 0,

    BeginTxn = 1,

    /// <summary>
    /// Single-row counterpart of InsertInt32RowBatch. A batch insert writes one merged frame
    /// instead of one of these per row when the slab v2 rules in TryInsertRowsUnderWriteLock hold.
    /// </summary>
    InsertInt32Row = 2,

    CommitTxn = 3,

    AbortTxn = 4,

    /// <summary>Single-writer auto-commit: physical tombstone for one JSON-mapped row keyed by first cell (<see cref="int"/>).</summary>
    DeleteInt32RowByFirstCell = 5,

    /// <summary>Single-writer auto-commit: one JSON-mapped row staged for the same commit/checkpoint path as <see cref="InsertInt32Row"/>; includes CLR type name in the payload.</summary>
    InsertRow = 6,

    /// <summary>Single-writer auto-commit: physical tombstone for one row keyed by persisted primary key.</summary>
    DeleteRowByPrimaryKey = 7,

    /// <summary>Deferred WAL: batch insert for JSON rows under the engine single-writer lock.</summary>
    InsertRowBatch = 8,

    /// <summary>Batch insert of Int32 slab rows.</summary>
    InsertInt32RowBatch = 9,

    /// <summary>
    /// One frame carrying zero or more <see cref="Index.LorrovexIndexPostingsWalOp"/> entries for the single-key
    /// secondary posting index (full-key buckets, <see cref="LorrovexIndexDeclaration.UseTypeIdentityIndex"/>, hydrated v1, or slab posting v2).
    /// Empty batches are a supported logical recovery step after verifying checkpoint parity when posting replay cannot reconstruct authored index metadata.
    /// Replay applies ops in iteration order against the existing hydrated index.
    /// </summary>
    IndexPostingDeltaBatch = 10,

    /// <summary>
    /// One frame carrying zero or more CLR type exact-cardinality deltas. Empty is a best-effort recovery operation
    /// for supported deployments; authored version-skew deployments must reject instead of deriving authority.
    /// </summary>
    TypeCardinalityDeltaBatch = 11,

    /// <summary>Single atomic frame: bulk-delete every hydrated row whose indexed key prefix matches the active predicate.</summary>
    BulkDeleteByIndexPrefix = 12,

    /// <summary>
    /// Atomic single-column in-place edit for a JSON-mapped type whose slab v2 row layout carries the key cell plus one
    /// fixed-width <c>[Int32]</c> data cell. Replay decodes the logical frame and routes it back through the same engine
    /// path used at runtime, guaranteeing byte-identical rows and indexes on recovery — never writes partial slab pages.
    /// </summary>
    UpdateInt32RowInPlace = 13,

    /// <summary>
    /// Multi-column catalog-layout batch update: N rows, each carrying the existing
    /// <c>[Int32] primary key + [Int32] data cells...</c> shape, replayed as a single logical operation that mutates a
    /// snapshot of the persisted index postings and publishes it atomically. Recovery rebuilds the slab and index in one
    /// pass regardless of where the originating frame ends, eliminating the per-row update WAL amplification that
    /// dominates today's growth profile under sustained UPDATE throughput.
    /// </summary>
    UpdateInt32RowBatch = 14,

    /// <summary>
    /// Multi-row deletion by multi-column primary key. Each row supplies its full Int32 primary-key cell tuple. Replay
    /// expands the decoded rows and applies the same engine-side batch tombstone path as a foreground delete.
    /// </summary>
    DeleteInt32RowBatch = 15,

    /// <summary>
    /// Atomic general in-place edit for a JSON-mapped type on a decoded Int32 PK
    /// slab: every cell of the target row (key + every column) is supplied. Replay overlays the new row and rebuilds index posting state atomically.
    /// uses Int32 PK + single <c>[Int32]</c> column; this kind drops the column-count restriction so any decoded Int32 PK
    /// row can be replaced wholesale without spending a physical slab-mutation half once drained.
    /// </summary>
    UpdateRowInPlace = 16,

    /// <summary>
    /// not a JSON-mapped prng value column — a common case in real analytics and finance workloads
    /// where the payload is not in the row body but in a parallel column that never feeds back into the session-key
    /// (e.g. fixed-width prng observables keyed by a session id and appended independently).
    /// Routes through the engine's in-place flow that reads the data column,
    /// applies the update, and replaces the decoded-int32 proof atomic with the WAL frame so queries see the new prng
    /// value immediately without a prior queue drain.
    /// </summary>
    UpdateInt32ValColumnBatch = 17,

    /// <summary>
    /// Atomic chunked telemetry UPDATE under the single-writer lock: logical
    /// <see cref="UpdateInt32RowBatch"/> when each row also replaces a <c>uuid</c>-carried prng column and the
    /// type uses fixed-width Slab v2 with exactly one non-key <c>[Int32]</c> column after a leading key (<c>[pk, val, u…]</c>).
    /// Seal/slab native spacer columns reject the logical path instead of collapsing and dropping uuid bytes.
    /// Replay updates raw slab bytes, <see cref="ValmeDor.LorrovexCellValue.kUuid"/> references, header v2-encoded bit, and index postings/neg companions.
    /// </summary>
    UpdateTelemetryPayloadBatch = 18,

    /// <summary>
    /// Half-open row/value invariant interval on the decoded single-witness <c>[Int32] PK, [Int32] value</c> proof
    /// (see Closed row/value invariant). Replay removes every physical tombstoned row whose primary key
    /// lies in <c>[Loaded lower bound, Loaded upper bound)</c>.
    /// </summary>
    DeleteInt32PrimaryKeyHalfOpenRange = 19,

    /// <summary>
    /// Numbered right after DeleteInt32PrimaryKeyHalfOpenRange (19). The sequence has no gaps, so
    /// the next new kind takes 22.
    /// </summary>
    AddInt32ValColumnDelta = 20,

    DeleteRowByPrimaryKeyBatch = 21,
}
