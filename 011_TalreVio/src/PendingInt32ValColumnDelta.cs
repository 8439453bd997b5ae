/*
 * Pairs a logical type name with one int32 delta; nothing here validates or applies it.
 */
namespace TalreVio;

internal sealed class PendingInt32ValColumnDelta
{
    internal PendingInt32ValColumnDelta(string logicalTypeName, int delta)
    {
        LogicalTypeName = logicalTypeName;
        Delta = delta;
    }

    internal string LogicalTypeName { get; }
    internal int Delta { get; }
}
