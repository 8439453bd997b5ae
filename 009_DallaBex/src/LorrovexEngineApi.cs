namespace DallaBex;

/// <summary>Fired after a durable snapshot commit publishes a live generation.</summary>
public sealed class LorrovexCommitCompletedEventArgs : EventArgs
{
    public LorrovexCommitCompletedEventArgs(
        ulong newSequence,
        int operationCount,
        TimeSpan duration,
        int journalLineLengthBytes = 0,
        int snapshotLengthBytes = 0)
    {
        NewSequence = newSequence;
        OperationCount = operationCount;
        Duration = duration;
        JournalLineLengthBytes = journalLineLengthBytes;
        SnapshotLengthBytes = snapshotLengthBytes;
    }

    public ulong NewSequence { get; }

    public int OperationCount { get; }

    public TimeSpan Duration { get; }

    /// <summary>UTF-8 payload length in bytes (0 if unknown).</summary>
    public int JournalLineLengthBytes { get; }

    /// <summary>UTF-8 payload length in bytes (0 if unknown).</summary>
    public int SnapshotLengthBytes { get; }
}

/// <summary>
/// All durations describe the same SampleCount samples.
/// </summary>
public readonly record struct LorrovexCommitLatencySummary(
    int SampleCount,
    TimeSpan Min,
    TimeSpan Max,
    TimeSpan Median,
    TimeSpan P95);
