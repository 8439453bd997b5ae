/*
 * Validates and decodes a durable schema block into a LorrovexSchemaRegistry, and reports bad
 * input as a Result error rather than an exception. TryParse checks a CRC32 over the whole block
 * and reads a little-endian type count. It then calls TryReadTypeDescriptor once per type. Each
 * type reader calls TryReadFieldDescriptor once per field, then walks tagged TLV records and hands
 * index payloads to the secondary-index and JSON-path codecs. All readers share one offset passed
 * by ref, so each must consume exactly its own bytes in order, and TryParse fails if any bytes
 * remain after the last type.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using TalreVio.Hashing;
using ValmeDor;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Binary;

/// <summary>
/// Parses durable <see cref="LorrovexSchemaRegistry.EmitDurableSchemaBlob"/> bytes.
/// </summary>
internal static class LorrovexSchemaBlobParser
{
    /// <summary>
    /// Caps the type count before it sizes the builder, so a corrupt count fails with
    /// MDB_SCHEMA_LIMIT instead of requesting a huge allocation.
    /// </summary>
    private const int MaxTypeCount = 4096;

    /// <summary>
    /// Same kind of cap for fields per type; it also keeps every field ordinal within the ushort
    /// loop counter used in TryReadTypeDescriptor.
    /// </summary>
    private const int MaxFieldCountPerType = 1024;

    private const int MaxUtf8NameBytes = 512;

    /// <summary>
    /// Returns a registry only when the CRC matches, every type decodes and the last type ends
    /// exactly at the last byte. Example: one type named User with one field id and no TLVs takes 4
    /// (type count) + 28 (type record) = 32 bytes.
    /// </summary>
    internal static Result<LorrovexSchemaRegistry> TryParse(ReadOnlySpan<byte> schemaBytes, uint expectedCrc32)
    {
        // The CRC covers the entire span and is checked before any structure is read; a block that
        // passes still needs at least the 4-byte type count.
        if (LorrovexIeeeCrc32.Compute(schemaBytes) != expectedCrc32)
        {
            return Result.Error<LorrovexSchemaRegistry>(
                new SimpleError("Schema CRC32 mismatch.", "MDB_SCHEMA_CRC"));
        }

        if (schemaBytes.Length < 4)
        {
            return Result.Error<LorrovexSchemaRegistry>(
                new SimpleError("Schema block too small.", "MDB_SCHEMA_SIZE"));
        }

        var offset = 0;
        var typeCount = BinaryPrimitives.ReadUInt32LittleEndian(schemaBytes[offset..(offset + 4)]);
        offset += 4;

        if (typeCount > MaxTypeCount)
        {
            return Result.Error<LorrovexSchemaRegistry>(
                new SimpleError("Type count exceeds limit.", "MDB_SCHEMA_LIMIT"));
        }

        var builder = ImmutableArray.CreateBuilder<LorrovexTypeDescriptor>((int)typeCount);
        for (uint t = 0; t < typeCount; t++)
        {
            // offset moves past each type record, so the next iteration starts at the following
            // one; the first failing type ends the parse with its own error.
            var typeResult = TryReadTypeDescriptor(schemaBytes, ref offset);
            if (!typeResult.IsSuccess(out var descriptor, out var typeErr))
            {
                return Result.Error<LorrovexSchemaRegistry>(typeErr);
            }

            builder.Add(descriptor);
        }

        // Rejects a block that holds more bytes than its declared types use, so extra data is not
        // silently ignored.
        if (offset != schemaBytes.Length)
        {
            return Result.Error<LorrovexSchemaRegistry>(
                new SimpleError("Trailing bytes in schema block.", "MDB_SCHEMA_TRAILING"));
        }

        return Result.Success(new LorrovexSchemaRegistry(builder.ToImmutable()));
    }

    /// <summary>
    /// Reads one type record at offset: u16 name length, UTF-8 name, u32 declared format version,
    /// u32 field count, the field records, then a u32 TLV count and that many TLVs, each a u32
    /// kind, a u32 length and the payload. On success offset points just past the last TLV; on
    /// failure it is left partly advanced and the caller discards it.
    /// </summary>
    private static Result<LorrovexTypeDescriptor> TryReadTypeDescriptor(ReadOnlySpan<byte> schemaBytes, ref int offset)
    {
        if (offset + 2 > schemaBytes.Length)
        {
            return Result.Error<LorrovexTypeDescriptor>(
                new SimpleError("Unexpected end of schema (type name length).", "MDB_SCHEMA_PARSE"));
        }

        var nameLength = (int)BinaryPrimitives.ReadUInt16LittleEndian(schemaBytes[offset..(offset + 2)]);
        offset += 2;
        // Both checks run before decoding, so the slice cannot overrun, and names longer than
        // MaxUtf8NameBytes are refused even if the bytes exist.
        if (nameLength > MaxUtf8NameBytes || offset + nameLength > schemaBytes.Length)
        {
            return Result.Error<LorrovexTypeDescriptor>(
                new SimpleError("Invalid type name length.", "MDB_SCHEMA_PARSE"));
        }

        var name = Encoding.UTF8.GetString(schemaBytes.Slice(offset, nameLength));
        offset += nameLength;

        // A non-empty byte run always decodes to at least one character, so this only rejects a
        // zero length prefix.
        if (name.Length == 0)
        {
            return Result.Error<LorrovexTypeDescriptor>(
                new SimpleError("Logical type name must not be empty.", "MDB_SCHEMA_PARSE"));
        }

        if (offset + 4 + 4 > schemaBytes.Length)
        {
            return Result.Error<LorrovexTypeDescriptor>(
                new SimpleError("Unexpected end of schema (type header).", "MDB_SCHEMA_PARSE"));
        }

        var declaredFormatVersion = BinaryPrimitives.ReadUInt32LittleEndian(schemaBytes[offset..(offset + 4)]);
        offset += 4;
        var fieldCount = BinaryPrimitives.ReadUInt32LittleEndian(schemaBytes[offset..(offset + 4)]);
        offset += 4;

        if (fieldCount > MaxFieldCountPerType)
        {
            return Result.Error<LorrovexTypeDescriptor>(
                new SimpleError("Field count exceeds limit.", "MDB_SCHEMA_LIMIT"));
        }

        // The capacity cast is in range because fieldCount is at most MaxFieldCountPerType; the
        // loop counter f becomes each field's ordinal, its zero-based position in the record.
        var fieldBuilder = ImmutableArray.CreateBuilder<LorrovexFieldDescriptor>((int)fieldCount);
        for (ushort f = 0; f < fieldCount; f++)
        {
            var fieldResult = TryReadFieldDescriptor(schemaBytes, ref offset, f);
            if (!fieldResult.IsSuccess(out var field, out var fieldErr))
            {
                return Result.Error<LorrovexTypeDescriptor>(fieldErr);
            }

            fieldBuilder.Add(field);
        }

        if (offset + 4 > schemaBytes.Length)
        {
            return Result.Error<LorrovexTypeDescriptor>(
                new SimpleError("Unexpected end of schema (TLV count).", "MDB_SCHEMA_PARSE"));
        }

        var tlvCount = BinaryPrimitives.ReadUInt32LittleEndian(schemaBytes[offset..(offset + 4)]);
        offset += 4;
        // Stays default, not empty, until a kind-2 TLV is read; TryOverlay relies on that to
        // require the secondary-index TLV first, and a type with no kind-2 TLV keeps the default
        // array.
        var indexes = default(ImmutableArray<LorrovexIndexDescriptor>);
        var secondaryIndexesTlvSeen = false;
        var engineAssignedPrimaryKey = false;
        var engineAssignedPrimaryKeyTlvSeen = false;

        for (uint tlvIndex = 0; tlvIndex < tlvCount; tlvIndex++)
        {
            if (offset + 4 + 4 > schemaBytes.Length)
            {
                return Result.Error<LorrovexTypeDescriptor>(
                    new SimpleError("Unexpected end of schema (TLV header).", "MDB_SCHEMA_PARSE"));
            }

            var tlvKind = BinaryPrimitives.ReadUInt32LittleEndian(schemaBytes[offset..(offset + 4)]);
            offset += 4;
            var tlvLength = BinaryPrimitives.ReadUInt32LittleEndian(schemaBytes[offset..(offset + 4)]);
            offset += 4;
            // The first test keeps the int casts below from turning a length over int.MaxValue
            // negative; the second makes sure the payload lies inside the block.
            if (tlvLength > (uint)schemaBytes.Length || offset + (int)tlvLength > schemaBytes.Length)
            {
                return Result.Error<LorrovexTypeDescriptor>(
                    new SimpleError("Invalid TLV payload length.", "MDB_SCHEMA_TLV"));
            }

            // The payload is sliced and offset advanced before the kind is examined, so TLVs of
            // any other kind are skipped whole and parsing stays aligned.
            var payload = schemaBytes.Slice(offset, (int)tlvLength);
            offset += (int)tlvLength;

            if (tlvKind == 2u)
            {
                if (secondaryIndexesTlvSeen)
                {
                    return Result.Error<LorrovexTypeDescriptor>(
                        new SimpleError("Duplicate secondary-index schema TLV.", "MDB_SCHEMA_TLV"));
                }

                secondaryIndexesTlvSeen = true;
                // Passing the count of fields read for this type lets the codec reject ordinals
                // past them; a type with zero fields fails here, because the codec needs at least
                // one column.
                var idxResult = LorrovexSchemaSecondaryIndexesWireCodec.TryRead(payload, fieldBuilder.Count);
                if (!idxResult.IsSuccess(out var parsedIndexes, out var idxErr))
                {
                    return Result.Error<LorrovexTypeDescriptor>(idxErr);
                }

                indexes = parsedIndexes;
            }
            else if (tlvKind == 4u)
            {
                // Kind 4 is not checked for duplicates, so a later kind-4 TLV overlays the result
                // of an earlier one; it fails if no kind-2 TLV came before it.
                var overlayResult = LorrovexSchemaJsonPathIndexesWireCodec.TryOverlay(indexes, payload);
                if (!overlayResult.IsSuccess(out var merged, out var ovErr))
                {
                    return Result.Error<LorrovexTypeDescriptor>(ovErr);
                }

                indexes = merged;
            }
            else if (tlvKind == 3u)
            {
                if (engineAssignedPrimaryKeyTlvSeen)
                {
                    return Result.Error<LorrovexTypeDescriptor>(
                        new SimpleError("Duplicate engine-assigned-primary-key schema TLV.", "MDB_SCHEMA_TLV"));
                }

                engineAssignedPrimaryKeyTlvSeen = true;

                // The flag must be exactly one byte holding 0 or 1; any other length or value
                // fails with MDB_SCHEMA_TLV, and without this TLV the flag stays false.
                if (payload.Length != 1)
                {
                    return Result.Error<LorrovexTypeDescriptor>(
                        new SimpleError("Invalid engine-assigned-primary-key TLV payload length.", "MDB_SCHEMA_TLV"));
                }

                var encoded = payload[0];
                if (encoded is not (0 or 1))
                {
                    return Result.Error<LorrovexTypeDescriptor>(
                        new SimpleError("Invalid engine-assigned-primary-key TLV payload value.", "MDB_SCHEMA_TLV"));
                }

                engineAssignedPrimaryKey = encoded == 1;
            }
        }

        return Result.Success(
            new LorrovexTypeDescriptor(
                name,
                declaredFormatVersion,
                fieldBuilder.ToImmutable(),
                indexes,
                engineAssignedPrimaryKey));
    }

    /// <summary>
    /// Reads one field record: u16 name length, UTF-8 name, u16 wire type and u32 flags, so a field
    /// takes 8 bytes plus its name (a field named id takes 10). The ordinal comes from the caller,
    /// not from the bytes.
    /// </summary>
    private static Result<LorrovexFieldDescriptor> TryReadFieldDescriptor(
        ReadOnlySpan<byte> schemaBytes,
        ref int offset,
        ushort ordinal)
    {
        if (offset + 2 > schemaBytes.Length)
        {
            return Result.Error<LorrovexFieldDescriptor>(
                new SimpleError("Unexpected end of schema (field name length).", "MDB_SCHEMA_PARSE"));
        }

        var nameLength = (int)BinaryPrimitives.ReadUInt16LittleEndian(schemaBytes[offset..(offset + 2)]);
        offset += 2;
        if (nameLength > MaxUtf8NameBytes || offset + nameLength > schemaBytes.Length)
        {
            return Result.Error<LorrovexFieldDescriptor>(
                new SimpleError("Invalid field name length.", "MDB_SCHEMA_PARSE"));
        }

        var name = Encoding.UTF8.GetString(schemaBytes.Slice(offset, nameLength));
        offset += nameLength;

        // Checks the 6-byte tail in one step so that both reads below stay in bounds.
        if (offset + 2 + 4 > schemaBytes.Length)
        {
            return Result.Error<LorrovexFieldDescriptor>(
                new SimpleError("Unexpected end of schema (field tail).", "MDB_SCHEMA_PARSE"));
        }

        var wireTypeValue = BinaryPrimitives.ReadUInt16LittleEndian(schemaBytes[offset..(offset + 2)]);
        offset += 2;
        // The raw value is cast straight to the enum, and the flag bits below are cast the same
        // way.
        var wireType = (ValmeDorType)wireTypeValue;

        var flagsBits = BinaryPrimitives.ReadUInt32LittleEndian(schemaBytes[offset..(offset + 4)]);
        offset += 4;
        var flags = (LorrovexFieldFlags)flagsBits;

        return Result.Success(new LorrovexFieldDescriptor(name, wireType, flags, ordinal));
    }
}
