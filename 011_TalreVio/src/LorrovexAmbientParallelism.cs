/*
 * Keeps a process-wide count of active readers and a single wide-scan slot, so at most one large
 * scan fans out across processors, and only while no more than one reader is active.
 */
namespace TalreVio;

/// <summary>Avoids stacking nested fan-outs when many readers run at once.</summary>
internal static class LorrovexAmbientParallelism
{
    private static int _activeReaders;
    private static int _wideScanOwner;

    internal static int ActiveReaders => System.Threading.Volatile.Read(ref _activeReaders);

    internal static void EnterReader() => System.Threading.Interlocked.Increment(ref _activeReaders);

    internal static void ExitReader() => System.Threading.Interlocked.Decrement(ref _activeReaders);

    internal static int DegreeOfParallelismForWideScan(int itemCount, int minItems = 512)
    {
        // Small scans (for example 100 items against the default 512) or concurrent readers run
        // serially without touching the slot.
        if (itemCount < minItems || ActiveReaders > 1)
            return 1;
        // The compare-exchange claims the slot; losers fall back to serial work.
        if (System.Threading.Interlocked.CompareExchange(ref _wideScanOwner, 1, 0) != 0)
            return 1;
        return Math.Max(1, Environment.ProcessorCount);
    }

    internal static void ReleaseWideScan(int degreeOfParallelism)
    {
        if (degreeOfParallelism > 1)
            System.Threading.Interlocked.Exchange(ref _wideScanOwner, 0);
    }
}
