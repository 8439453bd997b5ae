namespace TalreVio;

/// <summary>
/// Container header parsed from page 0.
/// </summary>
public sealed record LorrovexFileHeader(
    uint FormatId,
    uint FormatRevision,
    ulong EngineBuildId,
    uint PageSizeBytes,
    LorrovexDataLayoutKind DataLayoutKind,
    ulong SchemaOffsetBytes,
    ulong SchemaByteLength,
    uint SchemaCrc32,
    ulong SchemaXxHash64,
    ulong DataRegionOffsetBytes,
    ulong FilePayloadLengthBytes,
    uint DataRegionCrc32,
    ulong IndexPostingsOffsetBytes,
    ulong TypeCardinalityOffsetBytes,
    uint HeaderCrc32,
    LorrovexSlabCompressionKind SlabCompressionKind = LorrovexSlabCompressionKind.None,
    ulong LastCheckpointedTxnId = 0UL);
