using System.Collections.Immutable;
using Robotico.Result;
using ValmeDor;

namespace TalreVio;

/// <summary>
/// Append-only inserts attributed to one engine write transaction until <see cref="CommitVolatile"/> or <see cref="IDisposable.Dispose"/> (abort).
/// </summary>
public interface ILorrovexVolatileIngestSession : IDisposable
{
    string LogicalTypeName { get; }

    ulong TxnId { get; }

    /// <summary>
    /// Appends take no type argument, so every row targets LogicalTypeName.
    /// </summary>
    Result TryAppendInt32Row(ImmutableArray<int> cells);

    Result<int> TryAppendInt32Rows(
        ImmutableArray<ImmutableArray<int>> rows,
        LorrovexBulkInsertOptions options = default);

    Result TryAppendRow(ImmutableArray<LorrovexCellValue> cells);

    Result<LorrovexVolatileCommitResult> CommitVolatile();
}
