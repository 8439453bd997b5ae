using System.Collections.Immutable;

namespace TalreVio.Wal;

/// <summary>
/// Single-row WAL insert representation with <c>int32</c> cells.
/// </summary>
public readonly record struct LorrovexWalInsertRowModel(ulong TxnId, string LogicalTypeName, int[] Int32Cells);
