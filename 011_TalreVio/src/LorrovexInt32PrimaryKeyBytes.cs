using System.Buffers.Binary;

namespace TalreVio;

/// <summary>Canonical logical Int32 key to ordered primary-key byte conversion.</summary>
internal static class LorrovexInt32PrimaryKeyBytes
{
    internal const int EncodedLength = 4;

    /// <summary>
    /// One array shared by every caller of Get, so each call overwrites the bytes the previous call
    /// returned.
    /// </summary>
    private static readonly byte[] Scratch = new byte[EncodedLength];

    /// <summary>
    /// Non-reentrant single-writer encode to four-byte scratch and return a span over it.
    /// Do not interleave between encode and consumption of this span.
    /// </summary>
    internal static ReadOnlySpan<byte> Get(int key)
    {
        Write(key, Scratch);
        // The span aliases the shared scratch array, so the next Get call changes what this span
        // reads.
        return Scratch;
    }

    /// <summary>Encode into caller-owned destination.</summary>
    internal static void Write(int key, Span<byte> dest)
    {
        // Longer spans are accepted; only the first four bytes are written.
        if (dest.Length < EncodedLength)
        {
            throw new ArgumentException("Primary key span too small.", nameof(dest));
        }

        // For example, key 1 becomes bytes 01 00 00 00 and key -1 becomes FF FF FF FF.
        BinaryPrimitives.WriteInt32LittleEndian(dest, key);
    }

    /// <summary>Decode canonical four-byte Int32 primary key bytes without row decode.</summary>
    internal static int Read(ReadOnlySpan<byte> encoded)
    {
        // Only the first four bytes are read; any trailing bytes are ignored.
        if (encoded.Length < EncodedLength)
        {
            throw new ArgumentException("Primary key span too small.", nameof(encoded));
        }

        return BinaryPrimitives.ReadInt32LittleEndian(encoded);
    }
}
