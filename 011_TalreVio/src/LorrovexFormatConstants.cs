namespace TalreVio;

public static class LorrovexFormatConstants
{
    /// <summary>
    /// The header CRC sits in the last four bytes: 512 - 4 = offset 508.
    /// </summary>
    public const int FileHeaderByteLength = 512;

    public const string FileMagicAscii = "LORROVEX1";

    /// <summary>Primary file format identifier stored inside <see cref="LorrovexFileHeader"/>.</summary>
    public const uint CurrentFormatId = LorrovexFormatIds.TalreVioPrimary;

    public const uint LegacyFormatRevision = 1;

    /// <summary>
    /// Minimum and maximum are both 5, so only revision 5 loads directly. A v1 image must go
    /// through ILorrovexFormatMigration first.
    /// </summary>
    public const uint MinimumSupportedFormatRevision = 5;

    public const uint MaximumSupportedFormatRevision = 5;

    public const uint IndexPostingsFormatRevision = 5;

    /// <summary>
    /// Format revision written to every primary checkpoint. Version 5 is self-describing: schema blob,
    /// optional clear index-postings payload, optional clear per-type cardinality, clear type-presence bits,
    /// and clear little-endian slab bodies. Loaders validate the recorded HMAC before consuming these
    /// sections and never promote them into a new authorisation domain.
    /// </summary>
    public const uint CheckpointPrimaryFormatRevision = 5;

    /// <summary>
    /// This is below the only supported revision (5), so any loadable file may use slab v2.
    /// </summary>
    public const uint MinimumSlabV2FormatRevision = 3;
}
