/*
 * Counts engine work per thread for performance checks. Current is thread-static, so a snapshot
 * assigned on one thread is seen only there. Each Record call is a no-op when that thread has no
 * snapshot; otherwise it bumps one counter, and Reset clears all three back to zero.
 */
using System.Diagnostics.CodeAnalysis;

namespace TalreVio.Internal;

/// <summary>Optional per-thread instrumentation for performance assertions (null on hot paths when disabled).</summary>
[ExcludeFromCodeCoverage]
internal static class LorrovexEngineTraceCounters
{
    /// <summary>
    /// Each thread starts with null here, whatever other threads assign.
    /// </summary>
    [ThreadStatic]
    private static LorrovexEngineTraceSnapshot? _current;

    public static LorrovexEngineTraceSnapshot? Current
    {
        get => _current;
        set => _current = value;
    }

    internal static void RecordRowBodyDecoded() => _current?.IncrementRowBodiesDecoded();

    internal static void RecordFullTypeScan() => _current?.IncrementFullTypeScans();

    internal static void RecordPostingIteratorStep() => _current?.IncrementPostingIteratorStep();
}

/// <summary>Counters exposed via <see cref="LorrovexEngineDiagnostics.Trace"/> when instrumentation is enabled.</summary>
[ExcludeFromCodeCoverage]
internal sealed class LorrovexEngineTraceSnapshot
{
    public long RowBodiesDecoded { get; private set; }

    public long FullTypeScans { get; private set; }

    public long PostingIteratorSteps { get; private set; }

    internal void IncrementRowBodiesDecoded() => RowBodiesDecoded++;

    internal void IncrementFullTypeScans() => FullTypeScans++;

    internal void IncrementPostingIteratorStep() => PostingIteratorSteps++;

    public void Reset()
    {
        RowBodiesDecoded = 0;
        FullTypeScans = 0;
        PostingIteratorSteps = 0;
    }
}
