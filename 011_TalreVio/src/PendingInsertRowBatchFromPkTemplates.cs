using ValmeDor;

namespace TalreVio;

/// <summary>Pending append of <see cref="RowCount" /> rows from <see cref="CellRows" />, with sequential primary keys starting at <see cref="FirstReplacementPk" />.</summary>
internal sealed record PendingInsertRowBatchFromPkTemplates(
    string Type,
    LorrovexCellValue[][] CellRows,
    int FirstReplacementPk,
    int RowCount) : PendingInsertEntry;
