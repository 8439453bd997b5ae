using System.Runtime.InteropServices;

namespace TalreVio.Wal;

/// <summary>Parsed WAL payload for delete-by-first-cell (model layer).</summary>
#pragma warning disable CA1815
[StructLayout(LayoutKind.Auto)]
public readonly record struct LorrovexWalDeleteByFirstCellRowModel(
    ulong TxnId,
    string LogicalTypeName,
    int KeyFirstCell);
#pragma warning restore CA1815
