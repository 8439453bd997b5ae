namespace TalreVio.Wal;

/// <summary>
/// Writers emit revision 1, while scanners accept up to 2. Keep the maximum at or above the current
/// revision.
/// </summary>
public static class LorrovexWalFormatConstants
{
    /// <summary>
    /// 8-byte magic + 4-byte revision + 4-byte encryption flags = 16 bytes.
    /// </summary>
    public const int FileHeaderByteLength = 16;

    /// <summary>Revision 1: legacy WAL file header (8-byte magic handled separately).</summary>
    public const uint CurrentWalFormatRevision = 1;

    /// <summary>Highest revision scanners accept.</summary>
    public const uint MaxSupportedWalFormatRevision = 2;

    public const int FrameHeaderByteLength = 24;

    /// <summary>Offset inside the 16-byte header where <see cref="FileHeaderEncryptionFlagAes256GcmV1"/> follows the revision.</summary>
    public const int FileHeaderEncryptionFlagsOffset = sizeof(ulong) + sizeof(uint);

    /// <summary>Placeholder for future per-frame encryption coupling (not yet emitted).</summary>
    public const uint FileHeaderEncryptionFlagAes256GcmV1 = 1;
}
