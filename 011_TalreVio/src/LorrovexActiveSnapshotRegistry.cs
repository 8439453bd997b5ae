namespace TalreVio;

internal sealed class LorrovexActiveSnapshotRegistry
{
    private readonly System.Threading.Lock _lock = new();
    private readonly System.Collections.Generic.HashSet<ulong> _active = [];

    /// <summary>
    /// Ids are kept in a set, so registering the same id twice needs only one Unregister to drop
    /// it.
    /// </summary>
    public void Register(ulong snapshotTxnId)
    {
        lock (_lock)
            _active.Add(snapshotTxnId);
    }

    public void Unregister(ulong snapshotTxnId)
    {
        lock (_lock)
            _active.Remove(snapshotTxnId);
    }

    public ulong? TryGetMinimumActiveSnapshot()
    {
        lock (_lock)
        {
            // Returns null, not zero, when no snapshot is open, so callers can tell "nothing pins
            // old versions" apart from snapshot id 0.
            if (_active.Count == 0)
                return null;
            ulong min = ulong.MaxValue;
            foreach (var id in _active)
            {
                if (id < min)
                    min = id;
            }

            return min;
        }
    }
}
