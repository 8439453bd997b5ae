/*
 * Encodes and decodes the kind-2 schema TLV, which lists a type's secondary indexes. Write throws
 * on a descriptor it cannot encode. TryRead returns a Result error instead: it checks every index
 * against the limits and the type's column count, and it requires the payload to end exactly after
 * the last index. Key fields come back with no JSON path; the kind-4 overlay supplies those.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Binary;

/// <summary>
/// Parses and serializes secondary-index descriptors stored after field descriptors in the logical schema block.
/// </summary>
internal static class LorrovexSchemaSecondaryIndexesWireCodec
{
    /// <summary>
    /// Limit on the index count read from a payload, checked by TryRead.
    /// </summary>
    internal const int MaxIndexesPerType = 64;

    /// <summary>
    /// Limit on key fields per index, checked by both Write and TryRead.
    /// </summary>
    internal const int MaxFieldsPerIndex = 64;

    /// <summary>
    /// Each index is one unique byte (1 or 0), a u16 field count, then a u16 ordinal and one
    /// direction byte per key field. Example: a unique index on two fields takes 1 + 2 + 2 × 3 = 9
    /// bytes, so a payload holding only that index is 4 + 9 = 13 bytes.
    /// </summary>
    internal static void Write(ImmutableArray<LorrovexIndexDescriptor> indexes, MemoryStream stream)
    {
        WriteU32(stream, (uint)indexes.Length);
        foreach (var idx in indexes)
        {
            stream.WriteByte((byte)(idx.IsUnique ? 1 : 0));
            if (idx.Fields.IsDefault || idx.Fields.Length == 0)
            {
                throw new ArgumentException("Index must declare at least one field.", nameof(indexes));
            }

            if (idx.Fields.Length > MaxFieldsPerIndex)
            {
                throw new ArgumentException("Index field count exceeds limit.", nameof(indexes));
            }

            WriteU16(stream, (ushort)idx.Fields.Length);
            foreach (var f in idx.Fields)
            {
                WriteU16(stream, f.FieldOrdinal);
                stream.WriteByte((byte)f.Direction);
            }
        }
    }

    /// <summary>
    /// columnCount is the number of fields the type declares; it must lie between 1 and 4096, and
    /// every key ordinal must be below it.
    /// </summary>
    internal static Result<ImmutableArray<LorrovexIndexDescriptor>> TryRead(ReadOnlySpan<byte> payload, int columnCount)
    {
        if (columnCount <= 0 || columnCount > 4096)
        {
            return Result.Error<ImmutableArray<LorrovexIndexDescriptor>>(
                new SimpleError("Invalid column count for index validation.", "MDB_SCHEMA_INDEX"));
        }

        if (payload.Length < 4)
        {
            return Result.Error<ImmutableArray<LorrovexIndexDescriptor>>(
                new SimpleError("Secondary index TLV too small.", "MDB_SCHEMA_INDEX"));
        }

        var offset = 0;
        var indexCount = BinaryPrimitives.ReadUInt32LittleEndian(payload[offset..(offset + 4)]);
        offset += 4;
        if (indexCount > MaxIndexesPerType)
        {
            return Result.Error<ImmutableArray<LorrovexIndexDescriptor>>(
                new SimpleError("Secondary index count exceeds limit.", "MDB_SCHEMA_LIMIT"));
        }

        var builder = ImmutableArray.CreateBuilder<LorrovexIndexDescriptor>((int)indexCount);
        for (var i = 0; i < indexCount; i++)
        {
            if (offset + 2 + 1 > payload.Length)
            {
                return Result.Error<ImmutableArray<LorrovexIndexDescriptor>>(
                    new SimpleError("Unexpected end of secondary index payload.", "MDB_SCHEMA_INDEX"));
            }

            // Any non-zero byte reads as unique.
            var isUnique = payload[offset] != 0;
            offset++;
            var fieldCount = BinaryPrimitives.ReadUInt16LittleEndian(payload[offset..(offset + 2)]);
            offset += 2;
            if (fieldCount == 0 || fieldCount > MaxFieldsPerIndex)
            {
                return Result.Error<ImmutableArray<LorrovexIndexDescriptor>>(
                    new SimpleError("Invalid secondary index field count.", "MDB_SCHEMA_INDEX"));
            }

            // One check covers all the 3-byte key entries, so the loop below reads them without
            // further bounds tests; fieldCount is at most 64, so the product stays small.
            if (offset + fieldCount * 3 > payload.Length)
            {
                return Result.Error<ImmutableArray<LorrovexIndexDescriptor>>(
                    new SimpleError("Unexpected end of secondary index key fields.", "MDB_SCHEMA_INDEX"));
            }

            var keys = new LorrovexIndexSortField[fieldCount];
            for (var k = 0; k < fieldCount; k++)
            {
                var ordinal = BinaryPrimitives.ReadUInt16LittleEndian(payload[offset..(offset + 2)]);
                offset += 2;
                if (ordinal >= columnCount)
                {
                    return Result.Error<ImmutableArray<LorrovexIndexDescriptor>>(
                        new SimpleError("Secondary index ordinal out of range.", "MDB_SCHEMA_INDEX"));
                }

                // Only direction bytes 0 and 1 are accepted before the cast to the enum.
                var dir = payload[offset++];
                if (dir > 1)
                {
                    return Result.Error<ImmutableArray<LorrovexIndexDescriptor>>(
                        new SimpleError("Invalid secondary index sort direction.", "MDB_SCHEMA_INDEX"));
                }

                // The JSON path starts as null, and TryOverlay fills it in from a kind-4 TLV.
                keys[k] = new LorrovexIndexSortField(ordinal, (LorrovexIndexSortDirection)dir, null);
            }

            builder.Add(new LorrovexIndexDescriptor(isUnique, ImmutableArray.Create(keys)));
        }

        // Extra bytes after the last index fail the whole TLV.
        if (offset != payload.Length)
        {
            return Result.Error<ImmutableArray<LorrovexIndexDescriptor>>(
                new SimpleError("Trailing bytes in secondary index TLV.", "MDB_SCHEMA_INDEX"));
        }

        return Result.Success(builder.ToImmutable());
    }

    /// <summary>
    /// Writes the value little-endian through a stack buffer, so no heap array is allocated per
    /// call.
    /// </summary>
    internal static void WriteU32(MemoryStream s, uint value)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(b, value);
        s.Write(b);
    }

    internal static void WriteU16(MemoryStream s, ushort value)
    {
        Span<byte> b = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(b, value);
        s.Write(b);
    }
}
