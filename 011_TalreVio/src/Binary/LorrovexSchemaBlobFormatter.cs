/*
 * Serializes logical type descriptors into the binary schema blob and rejects invalid schemas as
 * fatal error results. The blob starts with a type count. Each type then writes its name, schema
 * version and its fields in ordinal order, followed by a counted list of typed sections. Section 2
 * carries the secondary indexes, and section 4 carries JSON-path indexes when any index field has
 * a path. Section 3 is a one-byte flag for an engine-assigned primary key. ComputeCrc32 hashes
 * finished blobs and is separate from serialization.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text;
using TalreVio.Hashing;
using ValmeDor;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Binary;

/// <summary>Serializes <see cref="LorrovexTypeDescriptor"/> collections to binary schema blobs.</summary>
internal static class LorrovexSchemaBlobFormatter
{
    /// <summary>Serializes logical types to the canonical binary schema format.</summary>
    internal static Result<byte[]> TrySerialize(ImmutableArray<LorrovexTypeDescriptor> types)
    {
        // A default, uninitialized array counts as empty, so it is rejected instead of failing on
        // access.
        if (types.IsDefaultOrEmpty)
        {
            return Result.Error<byte[]>(new SimpleError(
                "Schema must contain at least one logical type.",
                "MDB_SCHEMA_EMPTY",
                ErrorSeverity.Fatal));
        }

        try
        {
            using var stream = new MemoryStream();
            WriteLeUInt32(stream, (uint)types.Length);

            foreach (var typeDescriptor in types)
            {
                // Whitespace-only type names are rejected, while field names below need only be
                // non-empty.
                if (string.IsNullOrWhiteSpace(typeDescriptor.LogicalTypeName))
                {
                    return Result.Error<byte[]>(new SimpleError(
                        "Logical type name must not be empty.",
                        "MDB_SCHEMA_PARSE",
                        ErrorSeverity.Fatal));
                }

                WriteUtf8Prefixed(stream, typeDescriptor.LogicalTypeName);
                WriteLeUInt32(stream, typeDescriptor.SchemaVersion);

                if (typeDescriptor.Fields.IsDefaultOrEmpty)
                {
                    return Result.Error<byte[]>(new SimpleError(
                        "Logical type must declare at least one field.",
                        "MDB_SCHEMA_PARSE",
                        ErrorSeverity.Fatal));
                }

                // The count is taken before sorting; sorting reorders the fields but keeps the
                // same number.
                WriteLeUInt32(stream, (uint)typeDescriptor.Fields.Length);

                // Sorting lets any input order work, and the check below then demands ordinals 0
                // to n-1, each exactly once. For example, {1, 0, 2} passes, {0, 2} fails at i = 1
                // (expected 1, got 2), and {0, 0} also fails at i = 1.
                var sorted = SortFieldsByOrdinal(typeDescriptor.Fields);
                for (var i = 0; i < sorted.Length; i++)
                {
                    var field = sorted[i];
                    if (field.Ordinal != i)
                    {
                        return Result.Error<byte[]>(new SimpleError(
                            $"Field ordinals must be contiguous starting at 0; expected {i}, got {field.Ordinal}.",
                            "MDB_SCHEMA_PARSE",
                            ErrorSeverity.Fatal));
                    }

                    if (string.IsNullOrEmpty(field.NameUtf8))
                    {
                        return Result.Error<byte[]>(new SimpleError(
                            "Field name must not be empty.",
                            "MDB_SCHEMA_PARSE",
                            ErrorSeverity.Fatal));
                    }

                    WriteUtf8Prefixed(stream, field.NameUtf8);
                    // Each field is written as its name, then a 2-byte wire type, then 4-byte
                    // flags.
                    WriteLeUInt16(stream, (ushort)field.WireType);
                    WriteLeUInt32(stream, (uint)field.Flags);
                }

                // Sections are collected first so their count can be written ahead of them.
                var sectionWrites = new List<(uint SectionType, byte[] Payload)>();
                if (!typeDescriptor.Indexes.IsDefault && !typeDescriptor.Indexes.IsEmpty)
                {
                    foreach (var index in typeDescriptor.Indexes)
                    {
                        if (index.Fields.IsDefault || index.Fields.Length == 0)
                        {
                            return Result.Error<byte[]>(new SimpleError(
                                "Secondary index must declare at least one field.",
                                "MDB_SCHEMA_INDEX",
                                ErrorSeverity.Fatal));
                        }

                        foreach (var sort in index.Fields)
                        {
                            if (sort.FieldOrdinal >= sorted.Length)
                            {
                                return Result.Error<byte[]>(new SimpleError(
                                    "Secondary index ordinal out of range for declared fields.",
                                    "MDB_SCHEMA_INDEX",
                                    ErrorSeverity.Fatal));
                            }
                        }
                    }

                    using var secondaryIndexPayload = new MemoryStream();
                    LorrovexSchemaSecondaryIndexesWireCodec.Write(typeDescriptor.Indexes, secondaryIndexPayload);
                    // Section 2 holds every index, including those that also carry JSON paths.
                    sectionWrites.Add((2u, secondaryIndexPayload.ToArray()));

                    // JSON-path validation runs only when some path exists, and section 4 is
                    // always written after section 2.
                    if (LorrovexSchemaJsonPathIndexesWireCodec.HasAnyPath(typeDescriptor.Indexes))
                    {
                        var jsonPathValidation = TryValidateJsonPathIndexes(typeDescriptor, sorted);
                        if (jsonPathValidation.IsError(out var jsonPlanError))
                        {
                            return Result.Error<byte[]>(jsonPlanError);
                        }

                        using var jsonPathIndexPayload = new MemoryStream();
                        LorrovexSchemaJsonPathIndexesWireCodec.Write(typeDescriptor.Indexes, jsonPathIndexPayload);
                        sectionWrites.Add(
                            (4u, jsonPathIndexPayload.ToArray()));
                    }
                }

                // Section 3 is written whenever the flag is set, even for a type with no indexes.
                if (typeDescriptor.EngineAssignedPrimaryKey)
                {
                    sectionWrites.Add((3u, [(byte)1]));
                }

                // Each section is written as type, byte length, then payload, so it can be stepped
                // over by its length.
                WriteLeUInt32(stream, (uint)sectionWrites.Count);
                foreach (var (sectionType, payload) in sectionWrites)
                {
                    WriteLeUInt32(stream, sectionType);
                    WriteLeUInt32(stream, (uint)payload.Length);
                    stream.Write(payload);
                }
            }

            return Result.Success(stream.ToArray());
        }
        catch (ArgumentException exception)
        {
            return Result.Error<byte[]>(new SimpleError(
                exception.Message,
                "MDB_SCHEMA_PARSE",
                ErrorSeverity.Fatal));
        }
    }

    /// <summary>
    /// Sort fields without a JSON path are skipped. Each path must sit on a JsonUtf8 column and
    /// must compile, and the first failure is returned.
    /// </summary>
    private static Result TryValidateJsonPathIndexes(
        LorrovexTypeDescriptor type,
        ImmutableArray<LorrovexFieldDescriptor> sortedFields)
    {
        foreach (var index in type.Indexes)
        {
            foreach (var sort in index.Fields)
            {
                if (string.IsNullOrEmpty(sort.JsonPath))
                {
                    continue;
                }

                // The ordinal is bounded again before it indexes the sorted fields.
                if (sort.FieldOrdinal >= sortedFields.Length ||
                    sortedFields[(int)sort.FieldOrdinal].WireType != ValmeDorType.JsonUtf8)
                {
                    return Result.Error(new SimpleError(
                        "JSON-path indexes require a JsonUtf8 column.",
                        "MDB_SCHEMA_INDEX",
                        ErrorSeverity.Fatal));
                }

                var compile = TalreVio.Index.LorrovexJsonPathKeyExtractor.TryCompile(sort.JsonPath);
                if (compile.IsError(out var compileError))
                {
                    return Result.Error(compileError!);
                }
            }
        }

        return Result.Success();
    }

    /// <summary>Computes the CRC32 used when appending schema blobs.</summary>
    internal static uint ComputeCrc32(ReadOnlySpan<byte> schemaBytes)
    {
        return LorrovexIeeeCrc32.Compute(schemaBytes);
    }

    /// <summary>
    /// Copies the fields and sorts them by ordinal. The caller rejects equal ordinals, so their
    /// relative order never matters.
    /// </summary>
    private static ImmutableArray<LorrovexFieldDescriptor> SortFieldsByOrdinal(ImmutableArray<LorrovexFieldDescriptor> fields)
    {
        var sorted = new LorrovexFieldDescriptor[fields.Length];
        for (var i = 0; i < fields.Length; i++)
        {
            sorted[i] = fields[i];
        }

        Array.Sort(sorted, (first, second) => first.Ordinal.CompareTo(second.Ordinal));
        return ImmutableCollectionsMarshal.AsImmutableArray(sorted.ToArray());
    }

    private static void WriteLeUInt32(MemoryStream stream, uint value)
    {
        Span<byte> scratch = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(scratch, value);
        stream.Write(scratch);
    }

    private static void WriteLeUInt16(MemoryStream stream, ushort value)
    {
        Span<byte> scratch = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(scratch, value);
        stream.Write(scratch);
    }

    /// <summary>
    /// Names carry a 2-byte length prefix, capping them at 65,535 UTF-8 bytes, while counts use 4
    /// bytes.
    /// </summary>
    private static void WriteUtf8Prefixed(MemoryStream stream, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        if (bytes.Length > ushort.MaxValue)
        {
            throw new ArgumentException("UTF-8 name exceeds ushort length.", nameof(text));
        }

        WriteLeUInt16(stream, (ushort)bytes.Length);
        stream.Write(bytes);
    }
}
