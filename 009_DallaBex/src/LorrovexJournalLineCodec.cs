/*
 * Encodes a commit's write operations as one journal line and decodes such lines back into
 * operations. SerializeCommit first asks CanUseBinaryJournal whether every operation fits the
 * binary codec and delegates to it if so. Otherwise it builds wire DTOs, wraps them in a record
 * with the sequence number, stamps a CRC-32 from ComputeLineIntegrityCrc and emits compact UTF-8
 * JSON ending in a newline. On the read side, VerifyLineIntegrityCrc recomputes the same CRC from
 * a deserialized record, and ParseOperations checks each DTO's fields and payload against its kind
 * before rebuilding operations. Validation failures raise a persistence exception tagged with the
 * journal-replay stage, the file path, the line number and, where known, the operation index.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using Robotico.Result;
using ValmeDor.Hashing;

namespace DallaBex;

internal static class LorrovexJournalLineCodec
{
    /// <summary>
    /// Shared by the CRC input and the line body: compact output with no naming policy keeps
    /// property names exactly as declared on the DTOs, and the CRC depends on those exact bytes.
    /// </summary>
    internal static readonly JsonSerializerOptions WireOptions = new JsonSerializerOptions
    {
        WriteIndented = false,
        PropertyNamingPolicy = null
    };

    /// <summary>
    /// One operation the binary codec cannot take sends the whole commit to JSON; an empty list
    /// passes CanUseBinaryJournal and so goes to the binary codec.
    /// </summary>
    public static byte[] SerializeCommit(IReadOnlyList<LorrovexWriteOperation> operations, ulong sequence)
    {
        ArgumentNullException.ThrowIfNull(operations);
        if (CanUseBinaryJournal(operations))
            return LorrovexBinaryJournalLineCodec.SerializeCommit(operations, sequence);
        var list = new List<LorrovexJournalOperationWireDto>(operations.Count);
        foreach (var operation in operations)
        {
            // Kind is written as the enum member name, which ParseKind matches back
            // case-insensitively. Payload is kept only for Upsert and the five field-patch kinds;
            // Delete, RegisterSecondaryIndex and SchemaVersionBump are written with a null
            // payload, which ParseOperations requires of them.
            list.Add(new LorrovexJournalOperationWireDto
            {
                Kind = operation.Kind.ToString(),
                CollectionName = operation.CollectionName,
                DocumentId = operation.DocumentId,
                Payload = operation.Kind
                    is LorrovexWriteOperationKind.Upsert
                        or LorrovexWriteOperationKind.IncrementInt64Field
                        or LorrovexWriteOperationKind.SetBoolField
                        or LorrovexWriteOperationKind.SetInt64Field
                        or LorrovexWriteOperationKind.SetStringField
                        or LorrovexWriteOperationKind.UnsetField
                    ? operation.Payload
                    : null
            });
        }

        // The CRC field starts null and is filled in afterwards; ComputeLineIntegrityCrc does not
        // read it, so the hash covers only magic, version, sequence and operations.
        var record = new LorrovexJournalWireRecord
        {
            LorrovexJournalMagic = "MISHJ1",
            FormatVersion = 1,
            Sequence = sequence,
            Operations = list,
            LineIntegrityCrc32 = null
        };
        record.LineIntegrityCrc32 = ComputeLineIntegrityCrc(record);
        var json = JsonSerializer.Serialize(record, WireOptions);
        // Compact JSON contains no raw newlines, so the trailing newline makes each JSON commit
        // exactly one line.
        return Encoding.UTF8.GetBytes(json + "\n");
    }

    /// <summary>CRC-32 (IEEE, reflected) over length-prefixed fields and envelope JSON per design line integrity.</summary>
    internal static uint ComputeLineIntegrityCrc(LorrovexJournalWireRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (record.Operations is null)
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.JournalReplayFailed,
                "Journal record has no operations for integrity hash.",
                JournalReplayFailureContext(null, null));

        // Bytes hashed, in order: a 4-byte little-endian length and the UTF-8 magic, the 4-byte
        // version, the 8-byte sequence, and a 4-byte length followed by the operations JSON. For
        // magic "MISHJ1", version 1 and sequence 5, the 26 bytes before the JSON are 06 00 00 00,
        // the six magic bytes, 01 00 00 00, 05 with seven zero bytes, and then the JSON length. A
        // null magic hashes as a zero length with no bytes.
        using var ms = new MemoryStream();
        WriteLengthPrefixedUtf8(ms, record.LorrovexJournalMagic ?? string.Empty);
        WriteInt32LittleEndian(ms, record.FormatVersion);
        WriteUInt64LittleEndian(ms, record.Sequence);
        // The operations are re-serialized rather than taken from the line text, so on
        // verification the hash matches only if the deserialized DTOs serialize back to the same
        // bytes; changing DTO properties, their order or WireOptions changes every hash.
        var opsJson = JsonSerializer.SerializeToUtf8Bytes(record.Operations, WireOptions);
        WriteInt32LittleEndian(ms, opsJson.Length);
        ms.Write(opsJson);
        return LorrovexIeeeCrc32.Compute(ms.ToArray());
    }

    internal static void VerifyLineIntegrityCrc(LorrovexJournalWireRecord record, string? databaseFilePath = null, int? journalLineNumber = null)
    {
        // Records without a CRC are accepted unchecked.
        if (!record.LineIntegrityCrc32.HasValue)
            return;
        var computed = ComputeLineIntegrityCrc(record);
        // A mismatch carries the path and line number but no operation index, since the hash
        // covers all operations together.
        if (computed != record.LineIntegrityCrc32.Value)
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.LineIntegrityMismatch,
                "Journal line integrity CRC mismatch.",
                JournalReplayFailureContext(databaseFilePath, journalLineNumber: journalLineNumber));
    }

    /// <summary>
    /// The length prefix is the UTF-8 byte count, not the character count.
    /// </summary>
    private static void WriteLengthPrefixedUtf8(MemoryStream ms, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        WriteInt32LittleEndian(ms, bytes.Length);
        ms.Write(bytes);
    }

    private static void WriteInt32LittleEndian(MemoryStream ms, int value)
    {
        // Little-endian regardless of host byte order, so the hashed bytes are the same on every
        // platform.
        Span<byte> buf = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(buf, value);
        ms.Write(buf);
    }

    private static void WriteUInt64LittleEndian(MemoryStream ms, ulong value)
    {
        Span<byte> buf = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(buf, value);
        ms.Write(buf);
    }

    public static IReadOnlyList<LorrovexWriteOperation> ParseOperations(
        LorrovexJournalWireRecord record,
        string? databaseFilePath = null,
        int? journalLineNumber = null)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Null and empty operation lists are both rejected, so a replayed line always yields at
        // least one operation.
        if (record.Operations is null || record.Operations.Count == 0)
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.JournalReplayFailed,
                "Journal record has no operations.",
                JournalReplayFailureContext(databaseFilePath, journalLineNumber: journalLineNumber));

        var list = new List<LorrovexWriteOperation>(record.Operations.Count);
        for (var i = 0; i < record.Operations.Count; i++)
        {
            var dto = record.Operations[i];
            if (dto.Kind is null)
                throw new LorrovexPersistenceException(
                    LorrovexPersistenceErrorCode.JournalReplayFailed,
                    "Journal operation missing required fields.",
                    JournalReplayFailureContext(databaseFilePath, journalLineNumber, i));
            // Kind is resolved before the other checks because which fields are required depends
            // on it.
            var kind = ParseKind(dto.Kind, databaseFilePath, journalLineNumber, i);
            // Every kind except SchemaVersionBump needs both a collection name and a document id.
            if (kind != LorrovexWriteOperationKind.SchemaVersionBump
                && (dto.CollectionName is null || dto.DocumentId is null))
                throw new LorrovexPersistenceException(
                    LorrovexPersistenceErrorCode.JournalReplayFailed,
                    "Journal operation missing required fields.",
                    JournalReplayFailureContext(databaseFilePath, journalLineNumber, i));
            // A schema bump may omit the collection name but must carry DocumentId, which the
            // error message treats as the version.
            if (kind == LorrovexWriteOperationKind.SchemaVersionBump && dto.DocumentId is null)
                throw new LorrovexPersistenceException(
                    LorrovexPersistenceErrorCode.JournalReplayFailed,
                    "Journal schema bump missing version.",
                    JournalReplayFailureContext(databaseFilePath, journalLineNumber, i));

            var payload = dto.Payload;
            // Payload presence must match the kind exactly, mirroring what SerializeCommit writes:
            // it is required for Upsert and the field patches and forbidden for the rest.
            switch (kind)
            {
                case LorrovexWriteOperationKind.Upsert:
                    if (payload is null)
                        throw new LorrovexPersistenceException(
                            LorrovexPersistenceErrorCode.JournalReplayFailed,
                            "Journal upsert missing payload.",
                            JournalReplayFailureContext(databaseFilePath, journalLineNumber, i));
                    break;
                case LorrovexWriteOperationKind.IncrementInt64Field:
                case LorrovexWriteOperationKind.SetBoolField:
                case LorrovexWriteOperationKind.SetInt64Field:
                case LorrovexWriteOperationKind.SetStringField:
                case LorrovexWriteOperationKind.UnsetField:
                    if (payload is null)
                        throw new LorrovexPersistenceException(
                            LorrovexPersistenceErrorCode.JournalReplayFailed,
                            "Journal patch missing payload.",
                            JournalReplayFailureContext(databaseFilePath, journalLineNumber, i));
                    break;
                case LorrovexWriteOperationKind.Delete:
                case LorrovexWriteOperationKind.RegisterSecondaryIndex:
                case LorrovexWriteOperationKind.SchemaVersionBump:
                    if (payload is not null)
                        throw new LorrovexPersistenceException(
                            LorrovexPersistenceErrorCode.JournalReplayFailed,
                            "Journal operation must not carry a payload.",
                            JournalReplayFailureContext(databaseFilePath, journalLineNumber, i));
                    break;
                // ParseKind returns none but the nine kinds handled above, so parsed lines do not
                // reach this branch; it treats any other kind as payload-free.
                default:
                    if (payload is not null)
                        throw new LorrovexPersistenceException(
                            LorrovexPersistenceErrorCode.JournalReplayFailed,
                            "Journal operation must not carry a payload.",
                            JournalReplayFailureContext(databaseFilePath, journalLineNumber, i));
                    break;
            }

            // Missing names become empty strings; after the checks above, only a schema bump's
            // collection name can be missing.
            list.Add(new LorrovexWriteOperation(
                kind,
                dto.CollectionName ?? string.Empty,
                dto.DocumentId ?? string.Empty,
                payload));
        }

        return list;
    }

    /// <summary>
    /// journalOperationIndex is the zero-based position within the record's operation list.
    /// </summary>
    private static LorrovexPersistenceFailureContext JournalReplayFailureContext(
        string? databaseFilePath,
        int? journalLineNumber,
        int? journalOperationIndex = null)
        => new(
            LorrovexPersistenceStage.JournalReplay,
            DatabaseFilePath: databaseFilePath,
            JournalLineNumber: journalLineNumber,
            JournalOperationIndex: journalOperationIndex);

    private static LorrovexWriteOperationKind ParseKind(
        string raw,
        string? databaseFilePath,
        int? journalLineNumber,
        int journalOperationIndex)
    {
        // Ordinal case-insensitive match on the nine names, so "upsert" and "UPSERT" both give
        // Upsert; numeric strings and any other text fall through to the error.
        if (string.Equals(raw, "Upsert", StringComparison.OrdinalIgnoreCase))
            return LorrovexWriteOperationKind.Upsert;
        if (string.Equals(raw, "Delete", StringComparison.OrdinalIgnoreCase))
            return LorrovexWriteOperationKind.Delete;
        if (string.Equals(raw, "RegisterSecondaryIndex", StringComparison.OrdinalIgnoreCase))
            return LorrovexWriteOperationKind.RegisterSecondaryIndex;
        if (string.Equals(raw, "SchemaVersionBump", StringComparison.OrdinalIgnoreCase))
            return LorrovexWriteOperationKind.SchemaVersionBump;
        if (string.Equals(raw, "IncrementInt64Field", StringComparison.OrdinalIgnoreCase))
            return LorrovexWriteOperationKind.IncrementInt64Field;
        if (string.Equals(raw, "SetBoolField", StringComparison.OrdinalIgnoreCase))
            return LorrovexWriteOperationKind.SetBoolField;
        if (string.Equals(raw, "SetInt64Field", StringComparison.OrdinalIgnoreCase))
            return LorrovexWriteOperationKind.SetInt64Field;
        if (string.Equals(raw, "SetStringField", StringComparison.OrdinalIgnoreCase))
            return LorrovexWriteOperationKind.SetStringField;
        if (string.Equals(raw, "UnsetField", StringComparison.OrdinalIgnoreCase))
            return LorrovexWriteOperationKind.UnsetField;

        throw new LorrovexPersistenceException(
            LorrovexPersistenceErrorCode.JournalReplayFailed,
            $"Unknown journal operation kind: {raw}.",
            JournalReplayFailureContext(databaseFilePath, journalLineNumber, journalOperationIndex));
    }

    /// <summary>
    /// Returns false at the first operation that rules out the binary codec: an Upsert with empty
    /// Utf8Payload, a field patch with neither Utf8Payload nor Payload, or a kind not listed here.
    /// Delete, RegisterSecondaryIndex and SchemaVersionBump never block it.
    /// </summary>
    internal static bool CanUseBinaryJournal(IReadOnlyList<LorrovexWriteOperation> operations)
    {
        foreach (var operation in operations)
        {
            switch (operation.Kind)
            {
                case LorrovexWriteOperationKind.Upsert:
                    if (operation.Utf8Payload.IsEmpty)
                        return false;
                    break;
                case LorrovexWriteOperationKind.Delete:
                case LorrovexWriteOperationKind.RegisterSecondaryIndex:
                case LorrovexWriteOperationKind.SchemaVersionBump:
                    break;
                case LorrovexWriteOperationKind.IncrementInt64Field:
                case LorrovexWriteOperationKind.SetBoolField:
                case LorrovexWriteOperationKind.SetInt64Field:
                case LorrovexWriteOperationKind.SetStringField:
                case LorrovexWriteOperationKind.UnsetField:
                    // Patches may fall back to the JSON Payload when they have no UTF-8 bytes;
                    // Upserts may not.
                    if (operation.Utf8Payload.IsEmpty && operation.Payload is null)
                        return false;
                    break;
                default:
                    return false;
            }
        }

        return true;
    }
}
