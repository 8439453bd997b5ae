/*
 * Builds and parses the payload bytes carried by the field-patch operations of a journal frame.
 * Every layout begins with a 16-bit little-endian length and the UTF-8 field name. What follows
 * depends on the kind: an 8-byte signed integer for increment and set-int64, one byte for
 * set-bool, a second 16-bit length and UTF-8 text for set-string, and nothing for unset. Each
 * Decode method reverses its Encode partner. It throws JournalCorrupt when a length points past
 * the payload, and it ignores any trailing bytes.
 */
using System.Buffers.Binary;
using System.Text;

namespace DallaBex;

/// <summary>Serializes additive op payloads for MJBL (same byte layouts as legacy JSON patch helpers).</summary>
internal static class LorrovexBinaryJournalPatchPayload
{
    /// <summary>
    /// Example: field "n" with delta 5 gives 2 + 1 + 8 = 11 bytes: length 01 00, the one name byte,
    /// then 05 followed by seven zero bytes.
    /// </summary>
    internal static ReadOnlyMemory<byte> EncodeIncrement(string fieldName, long delta)
    {
        var fieldBytes = Encoding.UTF8.GetBytes(fieldName);
        var payload = new byte[2 + fieldBytes.Length + 8];
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(0, 2), (ushort)fieldBytes.Length);
        fieldBytes.CopyTo(payload, 2);
        BinaryPrimitives.WriteInt64LittleEndian(payload.AsSpan(2 + fieldBytes.Length), delta);
        return payload;
    }

    internal static ReadOnlyMemory<byte> EncodeSetBool(string fieldName, bool value)
    {
        var fieldBytes = Encoding.UTF8.GetBytes(fieldName);
        var payload = new byte[2 + fieldBytes.Length + 1];
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(0, 2), (ushort)fieldBytes.Length);
        fieldBytes.CopyTo(payload, 2);
        payload[^1] = value ? (byte)1 : (byte)0;
        return payload;
    }

    internal static void DecodeIncrement(ReadOnlyMemory<byte> payload, out string fieldName, out long delta)
    {
        var span = payload.Span;
        // Ten bytes is the smallest valid payload, an empty name plus the 8-byte delta; the second
        // check then accounts for the actual name length.
        if (span.Length < 10)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.JournalCorrupt, "Increment patch payload too short.");
        }

        var nameLen = BinaryPrimitives.ReadUInt16LittleEndian(span);
        if (span.Length < 2 + nameLen + 8)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.JournalCorrupt, "Increment patch payload truncated.");
        }

        fieldName = Encoding.UTF8.GetString(span.Slice(2, nameLen));
        delta = BinaryPrimitives.ReadInt64LittleEndian(span[(2 + nameLen)..]);
    }

    internal static void DecodeSetBool(ReadOnlyMemory<byte> payload, out string fieldName, out bool value)
    {
        var span = payload.Span;
        if (span.Length < 3)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.JournalCorrupt, "SetBool patch payload too short.");
        }

        var nameLen = BinaryPrimitives.ReadUInt16LittleEndian(span);
        if (span.Length < 2 + nameLen + 1)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.JournalCorrupt, "SetBool patch payload truncated.");
        }

        fieldName = Encoding.UTF8.GetString(span.Slice(2, nameLen));
        // Any nonzero byte reads as true, although EncodeSetBool writes only 0 or 1.
        value = span[2 + nameLen] != 0;
    }

    /// <summary>
    /// Set-int64 uses the increment layout byte for byte, so only the operation kind tells the two
    /// apart.
    /// </summary>
    internal static ReadOnlyMemory<byte> EncodeSetInt64(string fieldName, long value) =>
        EncodeIncrement(fieldName, value);

    internal static void DecodeSetInt64(ReadOnlyMemory<byte> payload, out string fieldName, out long value) =>
        DecodeIncrement(payload, out fieldName, out value);

    internal static ReadOnlyMemory<byte> EncodeSetString(string fieldName, string value)
    {
        var fieldBytes = Encoding.UTF8.GetBytes(fieldName);
        var valueBytes = Encoding.UTF8.GetBytes(value);
        // The value length must fit the 16-bit prefix written below, so longer text is refused
        // before any payload is built.
        if (valueBytes.Length > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "SetString value exceeds 65535 UTF-8 bytes.");
        }
        var payload = new byte[2 + fieldBytes.Length + 2 + valueBytes.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(0, 2), (ushort)fieldBytes.Length);
        fieldBytes.CopyTo(payload, 2);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(2 + fieldBytes.Length, 2), (ushort)valueBytes.Length);
        valueBytes.CopyTo(payload, 4 + fieldBytes.Length);
        return payload;
    }

    internal static void DecodeSetString(ReadOnlyMemory<byte> payload, out string fieldName, out string value)
    {
        var span = payload.Span;
        if (span.Length < 4)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.JournalCorrupt, "SetString patch payload too short.");
        }

        var nameLen = BinaryPrimitives.ReadUInt16LittleEndian(span);
        // The name and both length prefixes must be present before the value length at offset 2 +
        // nameLen is read; e.g. name "ab" needs at least 6 bytes.
        if (span.Length < 4 + nameLen)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.JournalCorrupt, "SetString patch payload truncated.");
        }

        fieldName = Encoding.UTF8.GetString(span.Slice(2, nameLen));
        var valueLenOffset = 2 + nameLen;
        var valueLen = BinaryPrimitives.ReadUInt16LittleEndian(span[valueLenOffset..]);
        // The value length is checked separately, because it becomes known only after the name has
        // been located.
        if (span.Length < 4 + nameLen + valueLen)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.JournalCorrupt, "SetString patch text truncated.");
        }

        value = Encoding.UTF8.GetString(span.Slice(4 + nameLen, valueLen));
    }

    internal static ReadOnlyMemory<byte> EncodeUnset(string fieldName)
    {
        var fieldBytes = Encoding.UTF8.GetBytes(fieldName);
        var payload = new byte[2 + fieldBytes.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(0, 2), (ushort)fieldBytes.Length);
        fieldBytes.CopyTo(payload, 2);
        return payload;
    }

    internal static void DecodeUnset(ReadOnlyMemory<byte> payload, out string fieldName)
    {
        var span = payload.Span;
        if (span.Length < 2)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.JournalCorrupt, "Unset patch payload too short.");
        }

        var nameLen = BinaryPrimitives.ReadUInt16LittleEndian(span);
        // Unset carries only the name, so the payload must hold at least the prefix plus nameLen
        // bytes.
        if (span.Length < 2 + nameLen)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.JournalCorrupt, "Unset patch payload truncated.");
        }

        fieldName = Encoding.UTF8.GetString(span.Slice(2, nameLen));
    }
}
