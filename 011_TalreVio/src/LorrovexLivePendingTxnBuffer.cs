namespace TalreVio;

/// <summary>
/// Holds structural mutations staged for the active transaction until Commit or Rollback.
/// Owned by <see cref="LorrovexLiveDatabase"/>; thread-safety follows the database lifecycle and write lock.
/// </summary>
internal sealed class LorrovexLivePendingTxnBuffer
{
    internal readonly List<PendingInsertEntry> Inserts = new();
    internal readonly List<(string TypeName, byte[] PrimaryKeyBytes)> Deletes = new();
    internal readonly List<PendingUpdateEntry> Updates = new();
    /// <summary>
    /// Null until staged updates need it. ResetForReuse drops it along with Updates, so no lookup
    /// survives into the next transaction.
    /// </summary>
    internal Dictionary<string, Dictionary<byte[], int>>? UpdateIndexByPrimaryKey;

    /// <summary>Pending Int32 column updates from <see cref="ITableWriter{TEntity}.UpdateViaInt32ColumnBatch"/>.</summary>
    internal PendingInt32UpdateBatch? Int32UpdateBatch;

    /// <summary>Pending <c>Val</c> cell updates from <see cref="ITableWriter{TEntity}.UpdateViaInt32ValColumnBatch"/>.</summary>
    internal PendingInt32ValColumnBatch? Int32ValColumnBatch;

    /// <summary>Pending Int32 <c>Val</c> cell deltas from <see cref="ITableWriter{TEntity}.IncrementViaInt32ValColumnBatch"/>.</summary>
    internal PendingInt32ValColumnDelta? Int32ValColumnDelta;

    /// <summary>Pending telemetry payload (Payload + Updated_Unix) updates from batch APIs.</summary>
    internal PendingTelemetryPayloadBatch? TelemetryPayloadBatch;

    /// <summary>Range deletes on a single Int32 PK column staged by <see cref="ITableWriter{TEntity}.DeleteByInt32PrimaryKeyRangeHalfOpenAtomBatch"/>.</summary>
    internal List<PendingInt32PrimaryKeyHalfOpenDelete>? Int32PrimaryKeyHalfOpenDeletes;

    /// <summary>Whether the pending transaction staged inserts for the given logical type.</summary>
    internal bool HasPendingInsertsForType(string logicalTypeName)
    {
        foreach (PendingInsertEntry e in Inserts)
        {
            // Insert entry kinds not listed here yield null and never match, even if they belong
            // to the requested type.
            string? name = e switch
            {
                PendingInsertCells(var n, _) => n,
                PendingInsertCellsBatch(var n, _) => n,
                PendingInsertInt32Dense(var n, _, _, _) => n,
                PendingInsertRowBatchFromPkTemplates(var n, _, _, _) => n,
                _ => null
            };

            // String equality here is ordinal and case-sensitive, so type names must match
            // exactly.
            if (name is not null && name == logicalTypeName)
            {
                return true;
            }
        }

        // An empty Inserts list always reaches this point and reports false.
        return false;
    }

    /// <summary>Clears pending buffers so the next explicit transaction reuses the same backing arrays/capacity.</summary>
    internal void ResetForReuse()
    {
        // Clear empties the three core lists but keeps their capacity for the next transaction.
        // The optional batch fields below are set to null instead. Any later transaction that
        // needs them allocates them again.
        Inserts.Clear();
        Deletes.Clear();
        Updates.Clear();
        // Every staged field must be reset here. Otherwise a later transaction would commit
        // mutations left over from a rolled-back or earlier one.
        BulkIndexPrefixPurge = null;
        UpdateIndexByPrimaryKey = null;
        Int32UpdateBatch = null;
        Int32ValColumnBatch = null;
        Int32ValColumnDelta = null;
        TelemetryPayloadBatch = null;
        Int32PrimaryKeyHalfOpenDeletes = null;
    }

    /// <summary>Defer matching secondary-index B-tree entries until the write transaction commits (same ordering as a batched purge).</summary>
    internal LorrovexBulkDeleteIndexPrefixPurge? BulkIndexPrefixPurge { get; set; }
}
