#nullable enable

namespace DallaBex;

/// <summary>On-disk byte lengths for the four persistence files after a checkpoint (no full-file rescans).</summary>
/// <param name="PrimaryFileLengthBytes">Length of the primary <c>.lorrovex</c> snapshot file in bytes.</param>
/// <param name="JournalSidecarLengthBytes">Length of the <c>.lorrovexj</c> journal sidecar in bytes.</param>
/// <param name="IndexSidecarLengthBytes">Length of the <c>.lorrovexi</c> index sidecar in bytes, or <c>0</c> when disabled / absent.</param>
/// <param name="BtreeSidecarLengthBytes">Length of the <c>.lorrovext</c> B-tree sidecar in bytes, or <c>0</c> when disabled / absent.</param>
public readonly record struct LorrovexOnDiskFootprint(
    long PrimaryFileLengthBytes,
    long JournalSidecarLengthBytes,
    long IndexSidecarLengthBytes = 0,
    long BtreeSidecarLengthBytes = 0);
