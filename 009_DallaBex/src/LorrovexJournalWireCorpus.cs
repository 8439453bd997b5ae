/*
 * Exposes journal commit-line serialization and defines the shape of a JSON journal record.
 * CreateJournalCommitLine rejects null operations and hands the work to the journal line codec.
 */
using DallaBex.IO;

namespace DallaBex;

public static class LorrovexJournalWireCorpus
{
    public static byte[] CreateJournalCommitLine(
        IReadOnlyList<LorrovexWriteOperation> operations,
        ulong sequence)
    {
        ArgumentNullException.ThrowIfNull(operations);

        return LorrovexJournalLineCodec.SerializeCommit(operations, sequence);
    }
}

/// <summary>
/// Deserialization target for a JSON journal line; the sequence reader accepts it only when the
/// magic is "MISHJ1".
/// </summary>
internal sealed class LorrovexJournalWireRecord
{
    public string LorrovexJournalMagic { get; set; } = null!;

    public int FormatVersion { get; set; }

    public ulong Sequence { get; set; }

    public List<LorrovexJournalOperationWireDto> Operations { get; set; } = null!;

    /// <summary>
    /// Nullable, so a record may carry no line checksum.
    /// </summary>
    public uint? LineIntegrityCrc32 { get; set; }
}
