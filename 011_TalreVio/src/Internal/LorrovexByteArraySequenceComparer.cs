/*
 * Compares byte arrays by content so they can key a dictionary, and lets a ReadOnlySpan<byte>
 * probe such a dictionary without allocating an array. Both GetHashCode overloads mix the length
 * and then the bytes in the same way, so equal content hashes equally whichever form is used.
 * Create copies the span only when a new key must be stored.
 */
namespace TalreVio.Internal;

using System.Runtime.CompilerServices;

/// <summary>Byte-sequence comparer usable for <c>byte[]</c> dictionaries, including span alternate lookup.</summary>
internal sealed class LorrovexByteArraySequenceComparer :
    IEqualityComparer<byte[]>,
    IAlternateEqualityComparer<ReadOnlySpan<byte>, byte[]>
{
    internal static readonly LorrovexByteArraySequenceComparer Instance = new();

    public bool Equals(byte[]? x, byte[]? y)
    {
        // Also covers both arguments being null.
        if (ReferenceEquals(x, y))
            return true;

        if (x is null || y is null || x.Length != y.Length)
            return false;

        return x.AsSpan().SequenceEqual(y.AsSpan());
    }

    public int GetHashCode(byte[] obj)
    {
        var h = new HashCode();
        h.Add(obj.Length);
        h.AddBytes(obj);
        return h.ToHashCode();
    }

    public bool Equals(ReadOnlySpan<byte> alternate, byte[] other) =>
        other is not null && alternate.SequenceEqual(other);

    public int GetHashCode(ReadOnlySpan<byte> alternate)
    {
        var h = new HashCode();
        h.Add(alternate.Length);
        h.AddBytes(alternate);
        return h.ToHashCode();
    }

    public byte[] Create(ReadOnlySpan<byte> alternate) => alternate.ToArray();
}
