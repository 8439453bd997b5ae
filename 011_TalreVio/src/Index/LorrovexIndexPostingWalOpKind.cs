namespace TalreVio.Index;

/// <summary>
/// Backed by byte and numbered from 1, so a zero byte names no op. For AddContiguousRange,
/// RowOrdinalStart 10 with RowCount 3 covers ordinals 10, 11 and 12.
/// </summary>
internal enum LorrovexIndexPostingWalOpKind : byte
{
    AddToBucket = 1,

    RemoveFromBucket = 2,

    PurgeFirstKeyBucket = 3,

    /// <summary>
    /// Full-prefix range mutation for one <see cref="FullKeyPostingKey.FirstKey"/>: adds <c>key</c> for
    /// <c>RowOrdinalStart..RowOrdinalStart+RowCount-1</c> (contiguous prefix when <c>RowCount</c> is positive, else empty prefix).
    /// <para>Failed planned or speculative adds leave the engine holding a failed writer; recover with disposal or a new open.</para>
    /// </summary>
    AddContiguousRange = 4,
}
