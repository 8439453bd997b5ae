namespace TalreVio.Wal;

/// <summary>
/// <c>InsertRow</c> payload: <c>txnId</c> (8 LE), type-name UTF-8 length (4 LE) + bytes,
/// body length (4 LE) + raw row body.
/// </summary>
public readonly record struct LorrovexWalInsertBodyRowModel(ulong TxnId, string LogicalTypeName, byte[] RowBody);
