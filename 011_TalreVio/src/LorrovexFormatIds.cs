namespace TalreVio;

/// <summary>
/// Stored as a uint at header offset 8. CurrentFormatId aliases this value.
/// </summary>
public static class LorrovexFormatIds
{
    /// <summary>TalreVio primary file format identifier (<c>0x4D444231</c>).</summary>
    public const uint TalreVioPrimary = 0x4D444231u;
}
