/*
 * Fixed byte offsets of each field inside the 512-byte primary file header, so readers and writers
 * agree on where each field sits. Fields follow one another from the 8-byte magic at 0, and the
 * gap to the next offset gives each width: EngineBuildId spans bytes 16..23, for example, and
 * SchemaOffsetBytes spans 32..39.
 */
namespace TalreVio.Binary;

internal static class LorrovexHeaderBinaryLayout
{
    internal const int MagicOffset = 0;

    internal const int MagicLength = 8;

    internal const int FormatIdOffset = 8;

    internal const int FormatRevisionOffset = 12;

    internal const int EngineBuildIdOffset = 16;

    internal const int EndiannessTagOffset = 24;

    internal const int PageSizeBytesOffset = 26;

    internal const int DataLayoutKindOffset = 30;

    internal const int SchemaOffsetBytesOffset = 32;

    internal const int SchemaByteLengthOffset = 40;

    internal const int SchemaCrc32Offset = 48;

    internal const int SchemaXxHash64Offset = 52;

    internal const int DataRegionOffsetBytesOffset = 60;

    internal const int FilePayloadLengthBytesOffset = 68;

    internal const int DataRegionCrc32Offset = 76;

    internal const int IndexPostingsOffsetBytesOffset = 80;

    internal const int TypeCardinalityOffsetBytesOffset = 88;

    internal const int EncryptionModeOffset = 96;

    internal const int SlabCompressionKindOffset = 100;

    internal const int LastCheckpointedTxnIdOffset = 104;

    /// <summary>
    /// Both values are 512 - 4 = 508. The CRC32 takes the last four bytes and covers every byte
    /// before it.
    /// </summary>
    internal const int HeaderCrc32Offset = LorrovexFormatConstants.FileHeaderByteLength - sizeof(uint);

    internal const int HeaderCrcCoverageLength = LorrovexFormatConstants.FileHeaderByteLength - sizeof(uint);
}
