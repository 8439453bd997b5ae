/*
 * Holds one posting list of row indices in one of three forms, chosen by which constructor ran: a
 * mutable in-memory list, a contiguous range described by start and count, or a span of 4-byte
 * little-endian integers inside a durable payload. Readers such as Count, Contains and
 * EnumerateIndices work on every form. AsSpan, Add and MutableIndicesList work only on the list
 * form and throw otherwise. Callers that need to mutate must first call EnsureMutableList and keep
 * the bucket it returns, because contiguous and durable buckets are never changed in place.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TalreVio;

internal sealed class LorrovexIndexPostingBucket
{
    /// <summary>
    /// Non-null only in the list form; its presence decides the representation before the payload
    /// is checked.
    /// </summary>
    private readonly List<int>? _indices;
    /// <summary>
    /// Non-empty only in the durable form; an empty payload together with a null list means the
    /// contiguous form.
    /// </summary>
    private readonly ReadOnlyMemory<byte> _durablePayload;
    private readonly int _durableOffset;
    private readonly int _contiguousStart;
    /// <summary>
    /// Used by the contiguous and durable forms; the list form reads its count from the list
    /// instead.
    /// </summary>
    private readonly int _count;

    private LorrovexIndexPostingBucket(List<int> indices)
    {
        _indices = indices;
        _durablePayload = ReadOnlyMemory<byte>.Empty;
        _durableOffset = 0;
        _contiguousStart = 0;
        _count = indices.Count;
    }

    private LorrovexIndexPostingBucket(int contiguousStart, int contiguousCount)
    {
        _indices = null;
        _durablePayload = ReadOnlyMemory<byte>.Empty;
        _durableOffset = 0;
        _contiguousStart = contiguousStart;
        _count = contiguousCount;
    }

    private LorrovexIndexPostingBucket(ReadOnlyMemory<byte> durablePayload, int durableOffset, int durableCount)
    {
        _indices = null;
        _durablePayload = durablePayload;
        _durableOffset = durableOffset;
        _contiguousStart = 0;
        _count = durableCount;
    }

    /// <summary>
    /// The list count is read live, so later Add or Remove calls on the list form are reflected.
    /// </summary>
    public int Count => _indices?.Count ?? _count;

    public bool IsContiguous => _indices == null && _durablePayload.IsEmpty;

    public bool IsDurable => !_durablePayload.IsEmpty;

    public static LorrovexIndexPostingBucket FromContiguous(int startInclusive, int count)
        => new(startInclusive, count);

    public static LorrovexIndexPostingBucket FromList(List<int> indices)
        => new(indices);

    public static LorrovexIndexPostingBucket FromDurablePayload(
        ReadOnlyMemory<byte> payload,
        int indicesByteOffset,
        int count)
        => new(payload, indicesByteOffset, count);

    public bool TryGetContiguousRange(out int startInclusive, out int count)
    {
        if (!IsContiguous)
        {
            startInclusive = 0;
            count = 0;
            return false;
        }

        startInclusive = _contiguousStart;
        count = _count;
        // A contiguous bucket with zero rows still fills the out values but reports false, so
        // callers treat it as having no range.
        return count > 0;
    }

    /// <summary>Materialized in-memory list; contiguous and durable buckets do not expose a span.</summary>
    public ReadOnlySpan<int> AsSpan()
    {
        if (_indices != null)
        {
            return CollectionsMarshal.AsSpan(_indices);
        }

        throw new InvalidOperationException("Contiguous or durable bucket has no materialized span; use range iteration.");
    }

    public IEnumerable<int> EnumerateIndices()
    {
        if (_indices != null)
        {
            for (var i = 0; i < _indices.Count; i++)
            {
                yield return _indices[i];
            }

            yield break;
        }

        if (!_durablePayload.IsEmpty)
        {
            for (var i = 0; i < _count; i++)
            {
                yield return ReadDurableIndex(i);
            }

            yield break;
        }

        for (var i = 0; i < _count; i++)
        {
            yield return _contiguousStart + i;
        }
    }

    /// <summary>Materializes a mutable in-memory list from a contiguous or durable bucket (copy).</summary>
    public LorrovexIndexPostingBucket EnsureMutableList()
    {
        // The list form is already mutable, so the same instance is returned and no copy is made.
        if (_indices != null)
        {
            return this;
        }

        var list = new List<int>(_count);
        if (!_durablePayload.IsEmpty)
        {
            for (var i = 0; i < _count; i++)
            {
                list.Add(ReadDurableIndex(i));
            }
        }
        else
        {
            for (var i = 0; i < _count; i++)
            {
                list.Add(_contiguousStart + i);
            }
        }

        // Returns a new bucket and leaves this one unchanged; a caller that ignores the return
        // value keeps the read-only form.
        return FromList(list);
    }

    internal List<int> MutableIndicesList()
    {
        if (_indices == null)
        {
            throw new InvalidOperationException("Posting bucket is contiguous or durable; call EnsureMutableList first.");
        }

        return _indices;
    }

    public void Add(int rowIndex)
    {
        if (_indices == null)
        {
            throw new InvalidOperationException("Cannot mutate a contiguous or durable posting bucket without materializing.");
        }

        _indices.Add(rowIndex);
    }

    /// <summary>
    /// Contiguous and durable buckets return false here instead of throwing, so a false result does
    /// not prove the row was absent.
    /// </summary>
    public bool Remove(int rowIndex) => _indices != null && _indices.Remove(rowIndex);

    public bool Contains(int rowIndex)
    {
        if (_indices != null)
        {
            return _indices.Contains(rowIndex);
        }

        if (!_durablePayload.IsEmpty)
        {
            // The durable form has no lookup structure, so membership is a linear scan that
            // decodes each entry.
            for (var i = 0; i < _count; i++)
            {
                if (ReadDurableIndex(i) == rowIndex)
                {
                    return true;
                }
            }

            return false;
        }

        // Range test with an exclusive end: start 10 and count 3 accept rows 10, 11 and 12 and
        // reject 13.
        return rowIndex >= _contiguousStart && rowIndex < _contiguousStart + _count;
    }

    private int ReadDurableIndex(int i)
    {
        // Each entry is four bytes after the base offset; with offset 8, entry 2 is read from
        // bytes 16 to 19.
        var offset = _durableOffset + i * 4;
        return BinaryPrimitives.ReadInt32LittleEndian(_durablePayload.Span.Slice(offset, 4));
    }

    /// <summary>
    /// Reports whether the indices are strictly consecutive ascending: [5,6,7] yields start 5 and
    /// count 3, while [5,7] or [5,5] yields false with both outputs zero.
    /// </summary>
    internal static bool TryDetectContiguousAscending(ReadOnlySpan<int> indices, out int startInclusive, out int count)
    {
        startInclusive = 0;
        count = 0;
        if (indices.Length == 0)
        {
            // An empty input counts as contiguous, with start and count both zero.
            return true;
        }

        startInclusive = indices[0];
        count = 1;
        for (var i = 1; i < indices.Length; i++)
        {
            if (indices[i] != indices[i - 1] + 1)
            {
                startInclusive = 0;
                count = 0;
                return false;
            }

            count++;
        }

        return true;
    }
}
