namespace TalreVio;

/// <summary>Pending insert batch: one string payload per row, keyed from <see cref="RangeStart" />.</summary>
internal sealed class PendingTelemetryPayloadBatch
{
    /// <summary>
    /// Payloads[i] is keyed at RangeStart + i, so the batch covers RangeStart up to RangeStart +
    /// Payloads.Length.
    /// </summary>
    internal PendingTelemetryPayloadBatch(string logicalTypeName, int rangeStart, string[] payloads)
    {
        LogicalTypeName = logicalTypeName;
        RangeStart = rangeStart;
        Payloads = payloads;
    }

    internal string LogicalTypeName { get; }
    internal int RangeStart { get; }
    internal string[] Payloads { get; }
}
