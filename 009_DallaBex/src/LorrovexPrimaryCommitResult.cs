/*
 * Describes a built primary snapshot commit: either the full replacement bytes, or the pieces of
 * an in-place append (truncate offset, tail, arena length, CRC hint).
 */
using DallaBex.IO;

namespace DallaBex;

/// <summary>Outcome of building a primary snapshot commit (full replace or in-place append).</summary>
internal readonly struct LorrovexPrimaryCommitResult
{
    public byte[]? FullReplaceBytes { get; init; }
    public int BytesWritten { get; init; }
    public LorrovexCommitTouchSet TouchSet { get; init; }
    public LorrovexPrimaryV3Codec.ParsedFile? V3Parsed { get; init; }
    public long? InPlaceTruncateOffset { get; init; }
    public byte[]? InPlaceTail { get; init; }
    public int ArenaAppendLength { get; init; }
    public LorrovexInPlaceCrcState? CrcHint { get; init; }

    /// <summary>
    /// Only a null FullReplaceBytes decides this, so a default instance also reports an in-place
    /// append.
    /// </summary>
    public bool UsedInPlaceAppend => FullReplaceBytes == null;
}
