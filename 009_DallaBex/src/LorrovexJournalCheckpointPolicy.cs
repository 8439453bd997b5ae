/*
 * Derives checkpoint and group-commit settings from open options. Modes other than Fast carry no
 * Fast settings. In Fast mode, any threshold, age or interval that is missing, zero or negative
 * becomes null.
 */
namespace DallaBex;

/// <summary>
/// Cold-path resolution of standard-vs-Fast group commit and automatic checkpoint triggers (not invoked on hot unary writes).
/// </summary>
public readonly record struct LorrovexJournalCheckpointPolicy(
    LorrovexWriteDurability WriteDurability,
    long? FastJournalCheckpointThresholdBytes,
    TimeSpan? FastJournalCheckpointMaxAge,
    TimeSpan? FastGroupCommitInterval)
{
    public static LorrovexJournalCheckpointPolicy FromOpenOptions(LorrovexOpenOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.WriteDurability != LorrovexWriteDurability.Fast)
        {
            return new LorrovexJournalCheckpointPolicy(options.WriteDurability, null, null, null);
        }

        return new LorrovexJournalCheckpointPolicy(
            LorrovexWriteDurability.Fast,
            options.FastJournalCheckpointThresholdBytes is > 0 ? options.FastJournalCheckpointThresholdBytes : null,
            options.FastJournalCheckpointMaxAge > TimeSpan.Zero ? options.FastJournalCheckpointMaxAge : null,
            options.FastGroupCommitInterval > TimeSpan.Zero ? options.FastGroupCommitInterval : null);
    }
}
