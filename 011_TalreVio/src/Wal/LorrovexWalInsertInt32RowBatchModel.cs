namespace TalreVio.Wal;

/// <summary>Batched all-INT32 rows in one WAL record.</summary>
public readonly record struct LorrovexWalInsertInt32RowBatchModel(
    ulong TxnId,
    string LogicalTypeName,
    ushort ColumnCount,
    int RowCount,
    int[] FlatCells);
