namespace TalreVio.Wal;

/// <summary>
/// Shared ASCII identifiers for on-disk WAL sidecars (*.lorrovex.wal) so hex dumps remain tractable without reallocating column-local magic tables.
/// </summary>
public static class LorrovexWalMagicConstants
{
    /// <summary>
    /// Eight ASCII bytes, filling the magic slot ahead of the revision in the 16-byte WAL header.
    /// </summary>
    public const string FileMagicAscii = "MISHIWAL";

    public const uint FrameMarkerLe = 0x3244464Du;
}
