/*
 * Keeps a reference-counted set of snapshot transaction ids under one lock and reports the
 * smallest id still registered.
 */
namespace TalreVio;

internal sealed class LorrovexActiveSnapshotRegistry
{
    private readonly System.Threading.Lock _lock = new();
    private readonly System.Collections.Generic.Dictionary<ulong, int> _active = [];

    /// <summary>
    /// Ids are counted, so an id registered twice stays active until both registrations are
    /// dropped.
    /// </summary>
    public void Register(ulong snapshotTxnId)
    {
        lock (_lock)
            _active[snapshotTxnId] = _active.GetValueOrDefault(snapshotTxnId) + 1;
    }

    public void Unregister(ulong snapshotTxnId)
    {
        lock (_lock)
        {
            // A count of one removes the key outright; unregistering an id that was never
            // registered is a no-op.
            if (_active.TryGetValue(snapshotTxnId, out var count) && count > 1)
                _active[snapshotTxnId] = count - 1;
            else
                _active.Remove(snapshotTxnId);
        }
    }

    public ulong? TryGetMinimumActiveSnapshot()
    {
        lock (_lock)
        {
            if (_active.Count == 0)
                return null;
            // A linear scan over the keys; the result is the oldest snapshot id still in use.
            ulong min = ulong.MaxValue;
            foreach (var id in _active.Keys)
            {
                if (id < min)
                    min = id;
            }

            return min;
        }
    }
}
