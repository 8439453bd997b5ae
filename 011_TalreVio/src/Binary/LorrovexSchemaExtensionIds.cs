namespace TalreVio.Binary;

/// <summary>
/// These IDs are written to disk, and readers skip unknown ones by length and CRC. New extensions
/// therefore take new IDs instead of reusing old ones.
/// </summary>
internal static class LorrovexSchemaExtensionIds
{
    /// <summary>Position 0 of the schema-extension list: CLR full names in first-occurrence order.</summary>
    internal const uint ClrTypeNameHintV1 = 1;

    /// <summary>
    /// Optional trailing schema-extension payload: one flat secondary index per committed checkpoint. Always written
    /// alongside current catalogs; must be preceded by the CLR extension slot when present.
    /// </summary>
    internal const uint SecondaryIndexesV1 = 2;

    /// <summary>
    /// Payload bit <c>0</c> (<c>1 &lt;&lt; 0</c>): marks <see cref="LorrovexTypeDescriptor.HasEngineAssignedPrimaryKey"/> on the paired catalog descriptor.
    /// When the payload is shorter, remaining bits default <c>0</c> for compatibility.
    /// </summary>
    internal const uint EngineAssignedPrimaryKeyV1 = 3;

    /// <summary>Reserved for future decodable JSON path metadata; readers must skip unknown IDs with valid length and CRC.</summary>
    internal const uint JsonPathIndexesV1 = 4;
}
