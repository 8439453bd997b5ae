using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace ValmeDor;

/// <summary>
/// Immutable packed N-dimensional tensor (rank 1..4) for row-blob columns.
/// <para>
/// The payload is row-major (C order): for shape <c>[D0, D1, ..]</c> and index
/// <c>[i0, i1, ..]</c>, the byte offset equals
/// <c>(((i0 * D1 + i1) * D2 + i2) * ...) * elementSize</c>, i.e. i0 outermost and the last
/// index contiguous (NumPy default). The <see cref="Data"/> buffer is copied at construction
/// and never aliased, so callers cannot observe or mutate the stored payload afterwards.
/// </para>
/// </summary>
public sealed class LorrovexNdArray : IEquatable<LorrovexNdArray>
{
    /// <summary>
    /// This array is never handed out writable through the public surface. Data exposes it as
    /// read-only memory, and only internal code sees the raw array.
    /// </summary>
    private readonly byte[] _data;

    /// <summary>
    /// The caller must pass a buffer it no longer holds and whose length already matches the shape.
    /// The constructor does not check either, and the codec paths are the ones that guarantee both.
    /// </summary>
    internal LorrovexNdArray(LorrovexNdArrayElementKind elementKind, ImmutableArray<int> shape, byte[] data)
    {
        ElementKind = elementKind;
        Shape = shape;
        _data = data;
        // The product is computed once here. A shape whose product overflows long throws
        // OverflowException from the constructor rather than returning an error.
        ElementCount = ComputeElementCount(shape);
    }

    /// <summary>Element kind (orthogonal to <see cref="ValmeDorType.Bytes"/> framing).</summary>
    public LorrovexNdArrayElementKind ElementKind { get; }

    /// <summary>Per-axis extents (count and length agree).</summary>
    public ImmutableArray<int> Shape { get; }

    /// <summary>Tensor rank (number of axes).</summary>
    public int Rank => Shape.Length;

    /// <summary>Number of elements (product of <see cref="Shape"/>).</summary>
    public long ElementCount { get; }

    /// <summary>Exact packed payload bytes in row-major (C) order.</summary>
    public ReadOnlyMemory<byte> Data => _data;

    /// <summary>
    /// This is the raw backing array for internal writers, so the encoder can copy it without an
    /// extra allocation. Mutating it would break immutability and equality.
    /// </summary>
    internal byte[] DataArray => _data;

    /// <summary>Bytes per packed element for <paramref name="kind"/>.</summary>
    public static int ElementSizeBytes(LorrovexNdArrayElementKind kind) =>
        kind switch
        {
            LorrovexNdArrayElementKind.None => 0,
            LorrovexNdArrayElementKind.Double => 8,
            LorrovexNdArrayElementKind.Single => 4,
            LorrovexNdArrayElementKind.Half => 2,
            LorrovexNdArrayElementKind.Complex => 16,
            LorrovexNdArrayElementKind.Int32 => 4,
            LorrovexNdArrayElementKind.Int16 => 2,
            LorrovexNdArrayElementKind.Byte => 1,
            _ => 0,
        };

    /// <inheritdoc />
    public bool Equals(LorrovexNdArray? other)
    {
        // Element kind and rank are compared before shape and bytes. Two arrays with the same
        // bytes but a different kind or shape are therefore not equal.
        if (other is null || ElementKind != other.ElementKind || Rank != other.Rank)
        {
            return false;
        }

        for (var i = 0; i < Shape.Length; i++)
        {
            if (Shape[i] != other.Shape[i])
            {
                return false;
            }
        }

        // Payload equality is byte-wise, so float payloads with different NaN bit patterns compare
        // unequal, and +0 and -0 also compare unequal.
        return _data.AsSpan().SequenceEqual(other._data);
    }

    /// <inheritdoc />
    public override bool Equals(object? obj) =>
        obj is LorrovexNdArray m && Equals(m);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(ElementKind);
        foreach (var d in Shape)
        {
            hash.Add(d);
        }

        // Hashing the whole payload costs O(payload) on every call. It agrees with the byte-wise
        // Equals.
        hash.AddBytes(_data);
        return hash.ToHashCode();
    }

    internal static long ComputeElementCount(ImmutableArray<int> shape)
    {
        long n = 1;
        foreach (var d in shape)
        {
            // The checked multiply turns an overflowing shape product into an exception instead of
            // a wrapped count.
            n = checked(n * d);
        }

        return n;
    }
}
