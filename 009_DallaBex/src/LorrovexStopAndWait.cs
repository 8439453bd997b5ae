/*
 * Encodes and edits fixed 4096-byte B+tree pages held as byte arrays, and wraps a set of such
 * pages and a published root for readers. Every page has a 16-byte header: byte 0 is the kind (2
 * leaf, 1 internal), bytes 1–2 the little-endian entry count, bytes 4–7 a CRC-32 over bytes 8 to
 * the end, bytes 8–11 the next-leaf id and bytes 12–15 a previous page id, with -1 meaning none.
 * Leaves hold length-prefixed key/value slots from offset 16, kept in ascending key order by the
 * insert path, and lookups rely on that order. Internal pages hold a first child at 16 followed by
 * key/child entries. Editors with a sealCrc flag let callers batch changes and stamp the CRC once.
 */
using System.Buffers.Binary;
using ValmeDor.Hashing;

namespace DallaBex;

/// <summary>Fixed 4096-byte B+tree page.</summary>
internal static class LorrovexBtreePageCodec
{
    internal const int LeafPayloadStart = 16;
    /// <summary>
    /// Internal pages also start at 16, but the first 4 bytes there hold the first child, so their
    /// key/child entries begin at 20.
    /// </summary>
    internal const int InternalPayloadStart = 16;

    /// <summary>Size of that page header; payload of either page kind starts here.</summary>
    internal const int HeaderSize = 16;

    /// <summary>
    /// Returns an empty leaf that links forward to next and has no previous page. Pass sealCrc
    /// false when more edits follow, since StampCrc must run after the last write for VerifyPageCrc
    /// to pass.
    /// </summary>
    internal static byte[] CreateLeaf(int next, bool sealCrc = true)
    {
        var buf = new byte[4096];
        buf[0] = 2;
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(8), next);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(12), -1);
        if (sealCrc)
        {
            StampCrc(buf);
        }

        return buf;
    }

    /// <summary>
    /// Empty internal page whose first child and previous page are both -1; WriteFirstChild does
    /// not restamp, so StampCrc must follow it.
    /// </summary>
    internal static byte[] CreateInternal()
    {
        var buf = new byte[4096];
        buf[0] = 1;
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(12), -1);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(16), -1);
        StampCrc(buf);
        return buf;
    }

    /// <summary>
    /// Packs sorted[start..start+n) into a new leaf with next -1 and the CRC left unstamped, so the
    /// caller sets links and stamps afterwards. The caller supplies ascending keys that fit in 4096
    /// bytes; an overflow throws from the span writes.
    /// </summary>
    internal static byte[] CreateLeafFrom(
        IReadOnlyList<(byte[] Key, byte[] Value)> sorted,
        int start,
        int n)
    {
        var page = CreateLeaf(-1, sealCrc: false);
        BinaryPrimitives.WriteUInt16LittleEndian(page.AsSpan(1), (ushort)n);
        var o = LeafPayloadStart;
        for (var i = 0; i < n; i++)
        {
            var (k, v) = sorted[start + i];
            BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(o), k.Length);
            o += 4;
            k.CopyTo(page.AsSpan(o));
            o += k.Length;
            BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(o), v.Length);
            o += 4;
            v.CopyTo(page.AsSpan(o));
            o += v.Length;
        }

        return page;
    }

    internal static bool IsLeaf(byte[] page) => page[0] == 2;

    internal static int LeafCount(byte[] page) =>
        BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(1));

    /// <summary>
    /// Both page kinds keep their entry count at bytes 1–2, so this reads the same field as
    /// LeafCount.
    /// </summary>
    internal static int InternalCount(byte[] page) =>
        BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(1));

    internal static int NextLeaf(byte[] page) =>
        BinaryPrimitives.ReadInt32LittleEndian(page.AsSpan(8));

    internal static int ReadPrevPageId(ReadOnlySpan<byte> page) =>
        BinaryPrimitives.ReadInt32LittleEndian(page[12..]);

    internal static int FirstChild(byte[] page) =>
        BinaryPrimitives.ReadInt32LittleEndian(page.AsSpan(16));

    internal static void WriteFirstChild(byte[] page, int child) =>
        BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(16), child);

    internal static void WriteNextLeaf(byte[] page, int next) =>
        BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(8), next);

    /// <summary>CoW: copy one committed page before mutating the copy.</summary>
    internal static byte[] ClonePage(byte[] page)
    {
        // Copies into a fresh 4096-byte array; a source longer than 4096 throws, and a shorter one
        // leaves the tail zero.
        var copy = new byte[4096];
        page.CopyTo(copy, 0);
        return copy;
    }

    /// <summary>
    /// Writes one slot at offset and advances offset past its 8 + key + value bytes. There is no
    /// check beyond the span's own bounds, and the CRC is not restamped.
    /// </summary>
    internal static void WriteSlot(byte[] page, ref int offset, byte[] key, byte[] value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(offset), key.Length);
        offset += 4;
        key.CopyTo(page.AsSpan(offset));
        offset += key.Length;
        BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(offset), value.Length);
        offset += 4;
        value.CopyTo(page.AsSpan(offset));
        offset += value.Length;
    }

    /// <summary>
    /// Inverse of WriteSlot: returns copies of key and value and leaves offset at the start of the
    /// next slot.
    /// </summary>
    internal static void ReadSlot(byte[] page, ref int offset, out byte[] key, out byte[] value)
    {
        var kLen = BinaryPrimitives.ReadInt32LittleEndian(page.AsSpan(offset));
        offset += 4;
        key = page.AsSpan(offset, kLen).ToArray();
        offset += kLen;
        var vLen = BinaryPrimitives.ReadInt32LittleEndian(page.AsSpan(offset));
        offset += 4;
        value = page.AsSpan(offset, vLen).ToArray();
        offset += vLen;
    }

    /// <summary>
    /// Unsigned lexicographic order, with the shorter key first on a shared prefix: {1,2} against
    /// {1,2,0} is equal over 2 bytes, then length 2 &lt; 3 gives a negative result.
    /// CompareStoredKey applies the same rule, so stored keys and probe keys order alike.
    /// </summary>
    internal static int Compare(byte[] a, byte[] b)
    {
        var min = Math.Min(a.Length, b.Length);
        var cmp = a.AsSpan(0, min).SequenceCompareTo(b.AsSpan(0, min));
        if (cmp != 0)
        {
            return cmp;
        }

        return a.Length.CompareTo(b.Length);
    }

    /// <summary>Unsigned byte comparison of an on-page key region vs <paramref name="other"/>.</summary>
    internal static int CompareStoredKey(
        byte[] page,
        int keyOffset,
        int keyLength,
        byte[] other)
    {
        var min = Math.Min(keyLength, other.Length);
        var cmp = page.AsSpan(keyOffset, min).SequenceCompareTo(other.AsSpan(0, min));
        if (cmp != 0)
        {
            return cmp;
        }

        return keyLength.CompareTo(other.Length);
    }

    /// <summary>
    /// Advances over one slot and reports only where its key lies, so callers can compare it
    /// without copying the key or the value.
    /// </summary>
    internal static void SkipSlot(
        byte[] page,
        ref int offset,
        out int keyOffset,
        out int keyLength)
    {
        var kLen = BinaryPrimitives.ReadInt32LittleEndian(page.AsSpan(offset));
        offset += 4;
        keyLength = kLen;
        keyOffset = offset;
        offset += kLen;
        var vLen = BinaryPrimitives.ReadInt32LittleEndian(page.AsSpan(offset));
        offset += 4 + vLen;
    }

    internal static void StampPrevPageId(byte[] page, int prevPageId, bool sealCrc = true)
    {
        // With sealCrc false the stored CRC is stale until StampCrc runs.
        BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(12), prevPageId);
        if (sealCrc)
        {
            StampCrc(page);
        }
    }

    internal static void StampCrc(byte[] page)
    {
        // The checksum covers bytes 8 to 4095, so it must be restamped after any change to the
        // links or the payload.
        var crc = LorrovexIeeeCrc32.Compute(page.AsSpan(8));
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(4), crc);
    }

    /// <summary>
    /// Recomputes over the same range as StampCrc and throws a persistence exception tagged
    /// SnapshotIntegrityMismatch when the stored value differs.
    /// </summary>
    internal static void VerifyPageCrc(byte[] page)
    {
        var stored = BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(4));
        var computed = LorrovexIeeeCrc32.Compute(page.AsSpan(8));
        if (stored != computed)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.SnapshotIntegrityMismatch,
                "B+tree page CRC mismatch.");
        }
    }

    /// <summary>
    /// Decodes every slot in stored order as copies; the CRC is not checked here.
    /// </summary>
    internal static List<(byte[] Key, byte[] Value)> ReadAllLeaf(byte[] page)
    {
        var items = new List<(byte[] Key, byte[] Value)>();
        var count = LeafCount(page);
        var o = LeafPayloadStart;
        for (var i = 0; i < count; i++)
        {
            ReadSlot(page, ref o, out var k, out var v);
            items.Add((k, v));
        }

        return items;
    }

    /// <summary>Lookup: <paramref name="value"/> is a copy of the stored value.</summary>
    internal static bool TryGetLeaf(byte[] page, byte[] key, out byte[] value)
    {
        if (!TryFindLeafSlot(page, key, out _, out var valueOffset, out var valueLength, out _, out _))
        {
            // A miss sets value to null despite the non-nullable signature, so callers must check
            // the return value first.
            value = null!;
            return false;
        }

        value = page.AsSpan(valueOffset, valueLength).ToArray();
        return true;
    }

    internal static bool LeafContains(byte[] page, byte[] key)
    {
        return TryFindLeafSlot(page, key, out _, out _, out _, out _, out _);
    }

    /// <summary>
    /// Inserts while keeping keys ascending. It returns false and leaves the page unchanged when
    /// the leaf already holds 256 slots, the key is already present, or the new slot does not fit.
    /// </summary>
    internal static bool TryInsertLeafSlot(byte[] page, byte[] key, byte[] value, bool sealCrc = true)
    {
        var count = LeafCount(page);
        if (count >= 256)
        {
            return false;
        }

        var o = LeafPayloadStart;
        var insertPos = o;
        var found = false;
        // Scans every slot: it records the first stored key greater than key as the insert point
        // and keeps going, so that o ends at the payload end.
        for (var i = 0; i < count; i++)
        {
            var slotStart = o;
            SkipSlot(page, ref o, out var keyOffset, out var keyLength);
            var cmp = CompareStoredKey(page, keyOffset, keyLength, key);
            if (cmp == 0)
            {
                return false;
            }

            if (!found && cmp > 0)
            {
                insertPos = slotStart;
                found = true;
            }
        }

        if (!found)
        {
            insertPos = o;
        }

        // A slot needs two 4-byte length prefixes plus its bytes; a 3-byte key with a 5-byte value
        // takes 16 bytes, so a payload ending at 4090 rejects it.
        var slotSize = 8 + key.Length + value.Length;
        if (o + slotSize > 4096)
        {
            return false;
        }

        if (o > insertPos)
        {
            // Shifts the tail right by slotSize to open a gap; BlockCopy handles the overlapping
            // source and destination ranges.
            Buffer.BlockCopy(page, insertPos, page, insertPos + slotSize, o - insertPos);
        }

        var writeOffset = insertPos;
        WriteSlot(page, ref writeOffset, key, value);
        BinaryPrimitives.WriteUInt16LittleEndian(page.AsSpan(1), (ushort)(count + 1));
        if (sealCrc)
        {
            StampCrc(page);
        }

        return true;
    }

    /// <summary>
    /// Removes the matching slot by sliding later slots left over it; bytes after the new payload
    /// end keep their old contents and stay inside the CRC range.
    /// </summary>
    internal static bool TryRemoveLeafSlot(byte[] page, byte[] key, bool sealCrc = true)
    {
        if (!TryFindLeafSlot(page, key, out var slotStart, out _, out _, out var slotEnd, out var payloadEnd))
        {
            return false;
        }

        if (payloadEnd > slotEnd)
        {
            Buffer.BlockCopy(page, slotEnd, page, slotStart, payloadEnd - slotEnd);
        }

        BinaryPrimitives.WriteUInt16LittleEndian(page.AsSpan(1), (ushort)(LeafCount(page) - 1));
        if (sealCrc)
        {
            StampCrc(page);
        }

        return true;
    }

    /// <summary>Forward scan from <paramref name="slot"/>/<paramref name="offset"/>; replaces a same-length value in place.</summary>
    internal static bool TryReplaceLeafValueForward(
        byte[] page,
        byte[] key,
        byte[] value,
        ref int slot,
        ref int offset)
    {
        // Probes must arrive in ascending key order: slot and offset persist between calls, so a
        // batch of same-length updates walks the leaf once. On a miss the cursor stays at the
        // first greater key, and on a length mismatch it stays at the match. The CRC is not
        // restamped, so StampCrc must follow the batch.
        var count = LeafCount(page);
        while (slot < count)
        {
            var kLen = BinaryPrimitives.ReadInt32LittleEndian(page.AsSpan(offset));
            var keyOffset = offset + 4;
            var cmp = CompareStoredKey(page, keyOffset, kLen, key);
            var vLenOffset = keyOffset + kLen;
            var vLen = BinaryPrimitives.ReadInt32LittleEndian(page.AsSpan(vLenOffset));
            var vOffset = vLenOffset + 4;
            var next = vOffset + vLen;
            // The stored key sorts before the probe, so the cursor moves past this slot and the
            // loop continues.
            if (cmp < 0)
            {
                slot++;
                offset = next;
                continue;
            }

            if (cmp > 0)
            {
                return false;
            }

            if (value.Length != vLen)
            {
                return false;
            }

            value.CopyTo(page.AsSpan(vOffset));
            slot++;
            offset = next;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Replaces a value of any length by shifting later slots by the size difference. Replacing a
    /// 10-byte value with 14 bytes moves the tail right by 4, and the call fails only if the
    /// payload would pass 4096.
    /// </summary>
    internal static bool TryReplaceLeafValue(byte[] page, byte[] key, byte[] value, bool sealCrc = true)
    {
        if (!TryFindLeafSlot(page, key, out _, out var valueOffset, out var valueLength, out var slotEnd, out var payloadEnd))
        {
            return false;
        }

        var delta = value.Length - valueLength;
        if (delta > 0 && payloadEnd + delta > 4096)
        {
            return false;
        }

        if (delta != 0 && payloadEnd > slotEnd)
        {
            Buffer.BlockCopy(page, slotEnd, page, slotEnd + delta, payloadEnd - slotEnd);
        }

        // The length prefix sits directly before the value, so it is rewritten once the tail has
        // moved.
        BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(valueOffset - 4), value.Length);
        value.CopyTo(page.AsSpan(valueOffset));
        if (sealCrc)
        {
            StampCrc(page);
        }

        return true;
    }

    /// <summary>
    /// Linear scan that stops at the first stored key greater than key, relying on ascending order.
    /// On a hit it returns the slot start, the value position and length, the slot end, and
    /// payloadEnd found by skipping the remaining slots, which the editors use to size their
    /// shifts. A miss zeroes every output.
    /// </summary>
    private static bool TryFindLeafSlot(
        byte[] page,
        byte[] key,
        out int slotStart,
        out int valueOffset,
        out int valueLength,
        out int slotEnd,
        out int payloadEnd)
    {
        var count = LeafCount(page);
        var o = LeafPayloadStart;
        for (var i = 0; i < count; i++)
        {
            var start = o;
            var kLen = BinaryPrimitives.ReadInt32LittleEndian(page.AsSpan(o));
            o += 4;
            var cmp = CompareStoredKey(page, o, kLen, key);
            o += kLen;
            var vLen = BinaryPrimitives.ReadInt32LittleEndian(page.AsSpan(o));
            var vOffset = o + 4;
            o = vOffset + vLen;
            if (cmp == 0)
            {
                slotStart = start;
                valueOffset = vOffset;
                valueLength = vLen;
                slotEnd = o;
                payloadEnd = o;
                for (var j = i + 1; j < count; j++)
                {
                    SkipSlot(page, ref payloadEnd, out _, out _);
                }

                return true;
            }

            if (cmp > 0)
            {
                break;
            }
        }

        slotStart = 0;
        valueOffset = 0;
        valueLength = 0;
        slotEnd = 0;
        payloadEnd = 0;
        return false;
    }

    /// <summary>
    /// Returns each separator with its right-hand child; the first child is not included and is
    /// read through FirstChild.
    /// </summary>
    internal static List<(byte[] Key, int Child)> ReadInternalKeys(byte[] page)
    {
        var items = new List<(byte[], int)>();
        var count = InternalCount(page);
        var o = InternalPayloadStart + 4;
        for (var i = 0; i < count; i++)
        {
            var kLen = BinaryPrimitives.ReadInt32LittleEndian(page.AsSpan(o));
            o += 4;
            var k = page.AsSpan(o, kLen).ToArray();
            o += kLen;
            var child = BinaryPrimitives.ReadInt32LittleEndian(page.AsSpan(o));
            o += 4;
            items.Add((k, child));
        }

        return items;
    }

    /// <summary>
    /// Descends to the child left of the first separator greater than key, so equal keys go right.
    /// With first child A and entries (10,B),(20,C): probe 5 gives A, 15 gives B, and 20 gives C.
    /// </summary>
    internal static int FindChild(byte[] page, byte[] key)
    {
        var child = FirstChild(page);
        var count = InternalCount(page);
        var o = InternalPayloadStart + 4;
        for (var i = 0; i < count; i++)
        {
            var kLen = BinaryPrimitives.ReadInt32LittleEndian(page.AsSpan(o));
            o += 4;
            var cmp = CompareStoredKey(page, o, kLen, key);
            o += kLen;
            var next = BinaryPrimitives.ReadInt32LittleEndian(page.AsSpan(o));
            o += 4;
            if (cmp > 0)
            {
                return child;
            }

            child = next;
        }

        return child;
    }

    /// <summary>
    /// Rewrites page ids in place through remap and clears the previous-page field, without
    /// restamping the CRC. A leaf's next link becomes -1 when it is missing from the map, but every
    /// internal child id, the first child included, must be present or the dictionary indexer
    /// throws KeyNotFoundException.
    /// </summary>
    internal static void RemapPagePointers(
        byte[] page,
        Dictionary<int, int> remap)
    {
        if (IsLeaf(page))
        {
            var next = NextLeaf(page);
            var mappedNext = next >= 0 && remap.TryGetValue(next, out var ni) ? ni : -1;
            WriteNextLeaf(page, mappedNext);
            BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(12), -1);
            return;
        }

        var first = FirstChild(page);
        WriteFirstChild(page, remap[first]);
        var count = InternalCount(page);
        var o = InternalPayloadStart + 4;
        for (var i = 0; i < count; i++)
        {
            var kLen = BinaryPrimitives.ReadInt32LittleEndian(page.AsSpan(o));
            o += 4 + kLen;
            var oldChild = BinaryPrimitives.ReadInt32LittleEndian(page.AsSpan(o));
            BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(o), remap[oldChild]);
            o += 4;
        }

        BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(12), -1);
    }
    /// <summary>
    /// Builds a sealed leaf from slots in the given order with explicit links; the caller supplies
    /// ascending keys that fit the page.
    /// </summary>
    internal static byte[] BuildLeaf(
        int prevPageId,
        int next,
        IReadOnlyList<(byte[] Key, byte[] Value)> slots)
    {
        var page = new byte[4096];
        page[0] = 2;
        BinaryPrimitives.WriteUInt16LittleEndian(page.AsSpan(1), (ushort)slots.Count);
        BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(8), next);
        BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(12), prevPageId);
        var o = LeafPayloadStart;
        foreach (var (k, v) in slots)
        {
            WriteSlot(page, ref o, k, v);
        }

        StampCrc(page);
        return page;
    }

    /// <summary>
    /// Builds a sealed internal page; each entry's child holds keys greater than or equal to its
    /// separator, as FindChild reads them, and the entries must fit in 4096 bytes.
    /// </summary>
    internal static byte[] BuildInternal(
        int prevPageId,
        int firstChild,
        IReadOnlyList<(byte[] Key, int Child)> keys)
    {
        var page = new byte[4096];
        page[0] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(page.AsSpan(1), (ushort)keys.Count);
        BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(12), prevPageId);
        BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(16), firstChild);
        var o = InternalPayloadStart + 4;
        foreach (var (k, child) in keys)
        {
            BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(o), k.Length);
            o += 4;
            k.CopyTo(page.AsSpan(o));
            o += k.Length;
            BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(o), child);
            o += 4;
        }

        StampCrc(page);
        return page;
    }
}

/// <summary>
/// One generation's pages keyed by page id; the dictionary passed in is held by reference, so later
/// changes to it show here.
/// </summary>
internal sealed class LorrovexBtreePageGeneration
{
    internal LorrovexBtreePageGeneration(Dictionary<int, byte[]> pages)
    {
        ArgumentNullException.ThrowIfNull(pages);
        Pages = pages;
    }

    internal Dictionary<int, byte[]> Pages { get; }

    /// <summary>
    /// A missing id is treated as a broken internal invariant; the message identifies the
    /// generation by its hash code.
    /// </summary>
    internal byte[] GetPage(int pageId) =>
        Pages.TryGetValue(pageId, out var page)
            ? page
            : throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InternalInvariant,
                $"B+tree page {pageId} is not in page generation {GetHashCode()}.");
}

/// <summary>Published reader/checkpoint view of one stop-and-wait B+tree generation.</summary>
internal sealed class LorrovexBtreeRootPin
{
    /// <summary>
    /// Both page ids are fixed at construction, while Frozen can be set afterwards.
    /// </summary>
    internal LorrovexBtreeRootPin(int rootPageId, int exclusivePageId)
    {
        RootPageId = rootPageId;
        ExclusivePageId = exclusivePageId;
    }

    internal int RootPageId { get; }
    internal int ExclusivePageId { get; }

    /// <summary>Published B+tree overlay for lock-free reader traversal.</summary>
    internal LorrovexFrozenBtreeView? Frozen { get; set; }
}
