/*
 * Reads and writes the kind-4 schema TLV, which attaches an optional JSON path to each key field
 * of a type's secondary indexes. The layout is a u32 index count, then for each index a u16 field
 * count, then for each field a u16 byte length and that many UTF-8 bytes, all little-endian. Write
 * emits this layout from descriptors. TryOverlay reads it back onto indexes already decoded from
 * the kind-2 TLV, so the index and field counts in the two must agree.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Binary;

/// <summary>
/// Logical schema TLV: per-index and per-field optional JSON paths (same order as secondary-index TLV).
/// </summary>
internal static class LorrovexSchemaJsonPathIndexesWireCodec
{
    /// <summary>
    /// Returns true as soon as any key field of any index has a non-empty path; default or empty
    /// arrays, and indexes without fields, yield false.
    /// </summary>
    internal static bool HasAnyPath(ImmutableArray<LorrovexIndexDescriptor> indexes)
    {
        if (indexes.IsDefaultOrEmpty)
        {
            return false;
        }

        foreach (var idx in indexes)
        {
            if (idx.Fields.IsDefaultOrEmpty)
            {
                continue;
            }

            foreach (var field in idx.Fields)
            {
                if (!string.IsNullOrEmpty(field.JsonPath))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// A null path is written as length 0, just like an empty string, so both read back as null.
    /// Example: one index whose two fields have paths null and $.a takes 4 + 2 + 2 + (2 + 3) = 13
    /// bytes.
    /// </summary>
    internal static void Write(ImmutableArray<LorrovexIndexDescriptor> indexes, MemoryStream stream)
    {
        WriteU32(stream, (uint)indexes.Length);
        foreach (var idx in indexes)
        {
            WriteU16(stream, (ushort)idx.Fields.Length);
            foreach (var field in idx.Fields)
            {
                var raw = field.JsonPath ?? string.Empty;
                var bytes = Encoding.UTF8.GetBytes(raw);
                // A path over 65535 UTF-8 bytes cannot fit the u16 length prefix, so it throws
                // instead of being truncated.
                if (bytes.Length > ushort.MaxValue)
                {
                    throw new ArgumentException("JSON index path exceeds ushort length.", nameof(indexes));
                }

                WriteU16(stream, (ushort)bytes.Length);
                stream.Write(bytes);
            }
        }
    }

    /// <summary>
    /// Builds and returns a new array and leaves the input as it was; each merged field keeps the
    /// ordinal and direction of its base field and takes only its path from the payload.
    /// </summary>
    internal static Result<ImmutableArray<LorrovexIndexDescriptor>> TryOverlay(
        ImmutableArray<LorrovexIndexDescriptor> indexes,
        ReadOnlySpan<byte> payload)
    {
        // Default means no secondary-index TLV was parsed for this type; an empty, non-default
        // array passes and then needs an index count of zero.
        if (indexes.IsDefault)
        {
            return Result.Error<ImmutableArray<LorrovexIndexDescriptor>>(
                new SimpleError("JSON-path overlay requires the secondary-index TLV first.", "MDB_SCHEMA_INDEX"));
        }

        if (payload.Length < 4)
        {
            return Result.Error<ImmutableArray<LorrovexIndexDescriptor>>(
                new SimpleError("JSON-path index TLV is too small.", "MDB_SCHEMA_INDEX"));
        }

        var offset = 0;
        var indexCount = BinaryPrimitives.ReadUInt32LittleEndian(payload[offset..(offset + 4)]);
        offset += 4;
        // Counts must match exactly, here and per index below, because paths are paired with
        // fields by position alone.
        if (indexCount != indexes.Length)
        {
            return Result.Error<ImmutableArray<LorrovexIndexDescriptor>>(
                new SimpleError("JSON-path overlay index count does not match secondary indexes.", "MDB_SCHEMA_INDEX"));
        }

        var merged = new LorrovexIndexDescriptor[indexes.Length];
        for (var i = 0; i < indexes.Length; i++)
        {
            if (offset + 2 > payload.Length)
            {
                return Result.Error<ImmutableArray<LorrovexIndexDescriptor>>(
                    new SimpleError("Unexpected end of JSON-path index overlay.", "MDB_SCHEMA_INDEX"));
            }

            var fieldCount = BinaryPrimitives.ReadUInt16LittleEndian(payload[offset..(offset + 2)]);
            offset += 2;
            var baseFields = indexes[i].Fields;
            if (fieldCount != baseFields.Length)
            {
                return Result.Error<ImmutableArray<LorrovexIndexDescriptor>>(
                    new SimpleError("JSON-path overlay field count does not match the index.", "MDB_SCHEMA_INDEX"));
            }

            var mergedFields = new LorrovexIndexSortField[fieldCount];
            for (var j = 0; j < fieldCount; j++)
            {
                if (offset + 2 > payload.Length)
                {
                    return Result.Error<ImmutableArray<LorrovexIndexDescriptor>>(
                        new SimpleError("Unexpected end of JSON-path field.", "MDB_SCHEMA_INDEX"));
                }

                var pathLen = BinaryPrimitives.ReadUInt16LittleEndian(payload[offset..(offset + 2)]);
                offset += 2;
                if (offset + pathLen > payload.Length)
                {
                    return Result.Error<ImmutableArray<LorrovexIndexDescriptor>>(
                        new SimpleError("JSON-path field payload is truncated.", "MDB_SCHEMA_INDEX"));
                }

                // A zero length maps to null, so no merged field ends up with an empty-string
                // path.
                string? pathText = pathLen == 0
                    ? null
                    : Encoding.UTF8.GetString(payload.Slice(offset, pathLen));
                offset += pathLen;

                var baseField = baseFields[j];
                mergedFields[j] = new LorrovexIndexSortField(
                    baseField.FieldOrdinal,
                    baseField.Direction,
                    string.IsNullOrEmpty(pathText) ? null : pathText);
            }

            // The with expression copies the descriptor and replaces only its fields, keeping the
            // unique flag and any other members.
            merged[i] = indexes[i] with { Fields = ImmutableArray.Create(mergedFields) };
        }

        // Extra bytes after the last path fail the whole overlay.
        if (offset != payload.Length)
        {
            return Result.Error<ImmutableArray<LorrovexIndexDescriptor>>(
                new SimpleError("Trailing bytes in JSON-path index TLV.", "MDB_SCHEMA_INDEX"));
        }

        return Result.Success(ImmutableArray.Create(merged));
    }

    private static void WriteU32(MemoryStream stream, uint value)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(b, value);
        stream.Write(b);
    }

    private static void WriteU16(MemoryStream stream, ushort value)
    {
        Span<byte> b = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(b, value);
        stream.Write(b);
    }
}
