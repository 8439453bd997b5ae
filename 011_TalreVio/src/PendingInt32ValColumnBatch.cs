namespace TalreVio;

/// <summary>Pending insert batch carrying one int32 value per row.</summary>
internal sealed class PendingInt32ValColumnBatch
{
    internal PendingInt32ValColumnBatch(string logicalTypeName, int[] vals)
    {
        LogicalTypeName = logicalTypeName;
        Vals = vals;
    }

    internal string LogicalTypeName { get; }
    internal int[] Vals { get; }
    /// <summary>
    /// The row count is read from the array itself, so there is no second counter that could drift
    /// out of step.
    /// </summary>
    internal int RowCount => Vals.Length;
}
