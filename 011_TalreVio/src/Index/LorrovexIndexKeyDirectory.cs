/*
 * Holds index entries whose keys are byte ranges of one shared payload buffer and looks them up by
 * bytewise comparison. SortInPlace orders the entries and removes duplicate keys, which TrySeek's
 * binary search relies on; seeking before sorting can miss keys.
 */
namespace TalreVio.Index;

/// <summary>
/// Locates a key as KeyOffset/KeyLength within a payload, and carries the other values as given.
/// </summary>
internal readonly struct LorrovexIndexDirectoryEntry
{
    internal LorrovexIndexDirectoryEntry(int keyOffset, int keyLength, int indicesByteOffset, int count, uint pageId)
    {
        KeyOffset = keyOffset;
        KeyLength = keyLength;
        IndicesByteOffset = indicesByteOffset;
        Count = count;
        PageId = pageId;
    }

    internal int KeyOffset { get; }
    internal int KeyLength { get; }
    internal int IndicesByteOffset { get; }
    internal int Count { get; }
    internal uint PageId { get; }
}

internal sealed class LorrovexIndexKeyDirectory
{
    private readonly ReadOnlyMemory<byte> _payload;
    private LorrovexIndexDirectoryEntry[] _entries;

    internal LorrovexIndexKeyDirectory(ReadOnlyMemory<byte> payload, LorrovexIndexDirectoryEntry[] entries)
    {
        _payload = payload;
        _entries = entries;
    }

    internal ReadOnlyMemory<byte> Payload => _payload;
    internal int Count => _entries.Length;
    internal ReadOnlySpan<LorrovexIndexDirectoryEntry> Entries => _entries;

    internal ReadOnlySpan<byte> EncodedKey(in LorrovexIndexDirectoryEntry entry) =>
        _payload.Span.Slice(entry.KeyOffset, entry.KeyLength);

    /// <summary>
    /// Returns the entry whose key bytes exactly equal encodedKey; an empty directory returns false
    /// at once.
    /// </summary>
    internal bool TrySeek(ReadOnlySpan<byte> encodedKey, out LorrovexIndexDirectoryEntry entry)
    {
        int left = 0;
        int right = _entries.Length - 1;
        while (left <= right)
        {
            int mid = left + ((right - left) >> 1);
            int cmp = EncodedKey(in _entries[mid]).SequenceCompareTo(encodedKey);
            if (cmp == 0)
            {
                entry = _entries[mid];
                return true;
            }

            if (cmp < 0)
            {
                left = mid + 1;
            }
            else
            {
                right = mid - 1;
            }
        }

        entry = default;
        return false;
    }

    internal void SortInPlace()
    {
        // Zero or one entry is already sorted and unique.
        if (_entries.Length <= 1)
        {
            return;
        }

        Array.Sort(_entries, CompareEntries);
        // Example: keys a, a, b, c, c compact to a, b, c, and the array shrinks from 5 entries to
        // 3.
        CompactDuplicateKeysKeepingLast();
    }

    private int CompareEntries(LorrovexIndexDirectoryEntry left, LorrovexIndexDirectoryEntry right) =>
        EncodedKey(in left).SequenceCompareTo(EncodedKey(in right));

    /// <summary>
    /// Single pass over sorted entries in which an equal key overwrites the slot at write, so the
    /// entry kept is the one the sort placed last among its equals.
    /// </summary>
    private void CompactDuplicateKeysKeepingLast()
    {
        int write = 0;
        for (int read = 1; read < _entries.Length; read++)
        {
            if (EncodedKey(in _entries[write]).SequenceCompareTo(EncodedKey(in _entries[read])) == 0)
            {
                _entries[write] = _entries[read];
                continue;
            }

            write++;
            _entries[write] = _entries[read];
        }

        int newCount = write + 1;
        if (newCount < _entries.Length)
        {
            Array.Resize(ref _entries, newCount);
        }
    }
}
