namespace DallaBex.IO;

/// <summary>
/// Rolling IEEE-CRC state for the unchanged arena prefix, carved at <c>MidLength = CatalogPos - 20</c>
/// into at most three pieces so a steady-state append CRC-combines three O(1) pieces (8-byte prefix,
/// optional persisted mid, transfer-buffer-sized tail) rather than re-hashing the entire arena.
/// </summary>
public readonly record struct LorrovexInPlaceCrcState(uint Prefix8Crc, uint MidCrc, long MidLength)
{
    /// <summary>True when <see cref="MidCrc" /> covers a real arena span.</summary>
    public bool HasMid => MidLength > 0;
}
