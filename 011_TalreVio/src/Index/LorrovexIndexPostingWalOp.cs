/*
 * Immutable value for one index posting operation; ContiguousCount defaults to 1 when omitted.
 */
using ValmeDor;

namespace TalreVio.Index;

internal readonly record struct LorrovexIndexPostingWalOp(
    LorrovexIndexPostingWalOpKind Kind,
    string LogicalTypeName,
    string IndexSignature,
    LorrovexCellValue FirstKey,
    int RowIndex,
    int ContiguousCount = 1);
