using System.Buffers.Binary;
using System.Text;

namespace TalreVio.Wal;

/// <summary>Builds WAL payloads for <see cref="LorrovexWalRecordType.DeleteRowByPrimaryKey"/>.</summary>
internal static class LorrovexWalDeletePrimaryKeyPayloadBuilder
{
    /// <summary>Returns the WAL payload byte length for a type name length and key length.</summary>
    /// <param name="logicalTypeName">Non-empty type name used to size UTF-8 encoding.</param>
    /// <param name="primaryKeyByteLength">Serialized primary key length in bytes.</param>
    internal static int GetPayloadByteLength(string logicalTypeName, int primaryKeyByteLength)
    {
        // The name must be non-blank, matching the check in the string Build overload, so both
        // agree on which names give a size.
        ArgumentException.ThrowIfNullOrWhiteSpace(logicalTypeName);
        return GetPayloadByteLength(Encoding.UTF8.GetByteCount(logicalTypeName), primaryKeyByteLength);
    }

    /// <summary>Returns the WAL payload byte length for precomputed UTF-8 type name length and key length.</summary>
    /// <param name="logicalTypeNameUtf8">UTF-8 encoded logical type name.</param>
    /// <param name="primaryKeyByteLength">Serialized primary key length in bytes.</param>
    internal static int GetPayloadByteLength(ReadOnlySpan<byte> logicalTypeNameUtf8, int primaryKeyByteLength) =>
        GetPayloadByteLength(logicalTypeNameUtf8.Length, primaryKeyByteLength);

    /// <summary>
    /// Layout size: 8 (txn id) + 4 (name length) + name + 4 (key length) + key. Example: a 6-byte
    /// name and a 16-byte key give 38. The sum is unchecked, so totals above int.MaxValue wrap.
    /// </summary>
    private static int GetPayloadByteLength(int logicalTypeNameUtf8ByteCount, int primaryKeyByteLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(primaryKeyByteLength);
        return sizeof(ulong) + sizeof(uint) + logicalTypeNameUtf8ByteCount + sizeof(uint) + primaryKeyByteLength;
    }

    /// <summary>
    /// Builds the WAL payload: transaction id, UTF-8 logical type name length and bytes,
    /// serialized primary key length and bytes.
    /// </summary>
    /// <param name="txnId">Write transaction id.</param>
    /// <param name="logicalTypeName">Logical row type name that owns the primary index.</param>
    /// <param name="primaryKeyBytes">Serialized primary key bytes as stored in the primary index.</param>
    internal static byte[] Build(ulong txnId, string logicalTypeName, ReadOnlySpan<byte> primaryKeyBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logicalTypeName);

        // The UTF-8 byte count can exceed the character count for non-ASCII names, so the buffer
        // and the length field use the encoded count.
        var typeNameUtf8ByteCount = Encoding.UTF8.GetByteCount(logicalTypeName);
        var buffer = new byte[sizeof(ulong) + sizeof(uint) + typeNameUtf8ByteCount + sizeof(uint) + primaryKeyBytes.Length];
        var span = buffer.AsSpan();

        BinaryPrimitives.WriteUInt64LittleEndian(span, txnId);
        span = span[sizeof(ulong)..];

        BinaryPrimitives.WriteUInt32LittleEndian(span, (uint)typeNameUtf8ByteCount);
        span = span[sizeof(uint)..];

        // Encodes straight into the buffer; it has exactly the counted length left, so the name
        // fills it before the key length.
        Encoding.UTF8.GetBytes(logicalTypeName.AsSpan(), span);
        span = span[typeNameUtf8ByteCount..];

        BinaryPrimitives.WriteUInt32LittleEndian(span, (uint)primaryKeyBytes.Length);
        span = span[sizeof(uint)..];

        // This write fills the rest of the buffer, so the span is not advanced afterwards.
        primaryKeyBytes.CopyTo(span);

        return buffer;
    }

    /// <summary>Builds a WAL payload with precomputed UTF-8 type name bytes.</summary>
    /// <param name="txnId">Write transaction id.</param>
    /// <param name="logicalTypeNameUtf8">UTF-8 encoded logical type name.</param>
    /// <param name="primaryKeyBytes">Serialized primary key bytes as stored in the primary index.</param>
    internal static byte[] Build(ulong txnId, ReadOnlySpan<byte> logicalTypeNameUtf8, ReadOnlySpan<byte> primaryKeyBytes)
    {
        // This overload does not check for an empty or blank name, unlike the string overload; the
        // caller supplies the bytes already encoded.
        var typeNameUtf8ByteCount = logicalTypeNameUtf8.Length;
        var buffer = new byte[sizeof(ulong) + sizeof(uint) + typeNameUtf8ByteCount + sizeof(uint) + primaryKeyBytes.Length];
        var span = buffer.AsSpan();

        BinaryPrimitives.WriteUInt64LittleEndian(span, txnId);
        span = span[sizeof(ulong)..];

        BinaryPrimitives.WriteUInt32LittleEndian(span, (uint)typeNameUtf8ByteCount);
        span = span[sizeof(uint)..];

        logicalTypeNameUtf8.CopyTo(span);
        span = span[typeNameUtf8ByteCount..];

        BinaryPrimitives.WriteUInt32LittleEndian(span, (uint)primaryKeyBytes.Length);
        span = span[sizeof(uint)..];

        primaryKeyBytes.CopyTo(span);

        return buffer;
    }
}
