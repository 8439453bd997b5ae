using System.Buffers.Binary;
using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Wal;

/// <summary>Decoded WAL payload: single transaction id, shared type tag, raw row images.</summary>
public readonly record struct LorrovexWalInsertRowBatchModel(
    ulong TxnId,
    string LogicalTypeName,
    ImmutableArray<byte[]> RowBodies);
