/*
 * Encodes a commit of write operations as one binary journal line, and reads such lines back. A
 * line starts with an 18-byte header: the four ASCII bytes of Magic, a 16-bit format version, a
 * 64-bit commit sequence and a 32-bit operation count. The operations follow in order, then a
 * little-endian CRC of everything before it, then a closing newline. SerializeCommit builds that
 * layout through WriteOperation and its length-prefixed writers. ParseOperations and ReadSequence
 * both go first through GetVerifiedBody, which checks magic, CRC and version before any field is
 * read. TryMeasureLine walks the same layout without allocating or throwing, which lets a caller
 * find where one line ends inside a larger buffer.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;
using ValmeDor.Hashing;

namespace DallaBex;

/// <summary>Binary MJBL v1 journal line codec (single UTF-8 operation frame per line).</summary>
internal static class LorrovexBinaryJournalLineCodec
{
    internal const string Magic = "MJBL";
    internal const ushort FormatVersion = 1;

    /// <summary>
    /// Byte form of Magic, written at the start of every serialized line; IsBinaryLine compares the
    /// same four bytes one by one, so the two must stay equal.
    /// </summary>
    private static readonly byte[] MagicUtf8 = "MJBL"u8.ToArray();

    /// <summary>
    /// Wire values for each LorrovexWriteOperationKind, translated both ways by MapKind and
    /// UnmapKind; they are stored in journal lines, so changing one stops lines already written
    /// from reading back as the same kind.
    /// </summary>
    private const byte KindUpsert = 0x00;
    private const byte KindDelete = 0x01;
    private const byte KindRegisterSecondaryIndex = 0x02;
    private const byte KindSchemaVersionBump = 0x03;
    private const byte KindIncrementInt64Field = 0x04;
    private const byte KindSetBoolField = 0x05;
    private const byte KindSetInt64Field = 0x06;
    private const byte KindSetStringField = 0x07;
    private const byte KindUnsetField = 0x08;

    /// <summary>
    /// Checks only the four magic bytes, not length, version or CRC; a span shorter than four bytes
    /// is never treated as binary.
    /// </summary>
    internal static bool IsBinaryLine(ReadOnlySpan<byte> line)
    {
        return line.Length >= 4
            && line[0] == (byte)'M' && line[1] == (byte)'J' && line[2] == (byte)'B' && line[3] == (byte)'L';
    }

    /// <summary>
    /// Finds the length of the first complete line at the start of buffer, including its newline if
    /// present, by following the length prefixes without decoding strings or checking the CRC. It
    /// returns false instead of throwing when the header is under 18 bytes or any length points
    /// past the buffer, which also covers a buffer that ends partway through a line.
    /// </summary>
    internal static bool TryMeasureLine(ReadOnlySpan<byte> buffer, out int bytesConsumed)
    {
        bytesConsumed = 0;
        if (!IsBinaryLine(buffer) || buffer.Length < 18)
        {
            return false;
        }

        // The count sits at byte 14, after magic (4), version (2) and sequence (8); a stored count
        // above int.MaxValue turns negative in the cast and is refused.
        var opCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(buffer[14..]);
        if (opCount < 0)
        {
            return false;
        }

        var offset = 18;
        for (var i = 0; i < opCount; i++)
        {
            if (offset >= buffer.Length)
            {
                return false;
            }

            // Skips the kind byte, then collection name, document id and payload, in the order
            // WriteOperation emits them; e.g. a Delete of id "a1" in collection "users" spans 1 +
            // 2 + 5 + 2 + 2 + 4 = 16 bytes.
            offset++;
            if (!TrySkipUtf8(buffer, ref offset) || !TrySkipUtf8(buffer, ref offset) || !TrySkipBytes(buffer, ref offset))
            {
                return false;
            }
        }

        // The four CRC bytes must all be present for the line to count as complete; the newline
        // after them is optional.
        if (offset + 4 > buffer.Length)
        {
            return false;
        }

        offset += 4;
        if (offset < buffer.Length && buffer[offset] == (byte)'\n')
        {
            offset++;
        }

        bytesConsumed = offset;
        return true;
    }

    /// <summary>
    /// Advances past a 16-bit little-endian length and that many bytes; when false is returned,
    /// offset may already have moved past the prefix and should not be used.
    /// </summary>
    private static bool TrySkipUtf8(ReadOnlySpan<byte> body, ref int offset)
    {
        if (offset + 2 > body.Length)
        {
            return false;
        }

        var len = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]);
        offset += 2;
        if (len < 0 || offset + len > body.Length)
        {
            return false;
        }

        offset += len;
        return true;
    }

    /// <summary>
    /// Like TrySkipUtf8 but with a 32-bit prefix; a prefix above int.MaxValue becomes negative in
    /// the cast and is refused.
    /// </summary>
    private static bool TrySkipBytes(ReadOnlySpan<byte> body, ref int offset)
    {
        if (offset + 4 > body.Length)
        {
            return false;
        }

        var len = (int)BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]);
        offset += 4;
        if (len < 0 || len > body.Length - offset)
        {
            return false;
        }

        offset += len;
        return true;
    }

    /// <summary>
    /// Writes the header and each operation into a growable stream, then copies the result into an
    /// array five bytes longer and fills those five bytes with the body's CRC and a newline.
    /// Example: an empty list gives the 18 header bytes plus 5, a 23-byte line. The capacity passed
    /// to the stream only sizes its first buffer.
    /// </summary>
    internal static byte[] SerializeCommit(IReadOnlyList<LorrovexWriteOperation> operations, ulong sequence)
    {
        ArgumentNullException.ThrowIfNull(operations);

        using var ms = new MemoryStream(capacity: 64 + operations.Count * 128);
        ms.Write(MagicUtf8);
        Span<byte> meta = stackalloc byte[14];
        BinaryPrimitives.WriteUInt16LittleEndian(meta, FormatVersion);
        BinaryPrimitives.WriteUInt64LittleEndian(meta[2..], sequence);
        // The count is written ahead of the operations, so readers know how many frames to read
        // before reaching the CRC.
        BinaryPrimitives.WriteUInt32LittleEndian(meta[10..], (uint)operations.Count);
        ms.Write(meta);

        foreach (var op in operations)
        {
            WriteOperation(ms, op);
        }

        var bodyLen = (int)ms.Length;
        var bufferLen = bodyLen + 5;
        var buffer = new byte[bufferLen];
        ms.Position = 0;
        // A short read-back would leave zero bytes inside the line with a CRC computed over them,
        // so it is reported as an internal invariant failure.
        if (ms.Read(buffer.AsSpan(0, bodyLen)) != bodyLen)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InternalInvariant,
                "MJBL serialize read-back length mismatch.");
        }

        // The CRC covers magic, header and operations, but not itself or the newline;
        // GetVerifiedBody recomputes it over the same range.
        var crc = LorrovexIeeeCrc32.Compute(buffer.AsSpan(0, bodyLen));
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(bodyLen), crc);
        buffer[bodyLen + 4] = (byte)'\n';

        return buffer;
    }

    /// <summary>
    /// Verifies the whole line first, so a sequence is never returned from a line that fails the
    /// CRC or version check; the sequence sits at body offset 6, right after magic and version.
    /// </summary>
    internal static ulong ReadSequence(
        ReadOnlyMemory<byte> line,
        string? databaseFilePath = null,
        int? journalLineNumber = null)
    {
        var body = GetVerifiedBody(line, databaseFilePath, journalLineNumber);
        return BinaryPrimitives.ReadUInt64LittleEndian(body[6..]);
    }

    /// <summary>
    /// Decodes strictly: each reader throws JournalCorrupt on truncation, and bytes left between
    /// the last operation and the CRC are rejected too, so the stored count and the content must
    /// agree exactly.
    /// </summary>
    internal static IReadOnlyList<LorrovexWriteOperation> ParseOperations(
        ReadOnlyMemory<byte> line,
        string? databaseFilePath = null,
        int? journalLineNumber = null)
    {
        var body = GetVerifiedBody(line, databaseFilePath, journalLineNumber);
        var opCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(body[14..]);
        var offset = 18;
        var ops = new List<LorrovexWriteOperation>(opCount);
        for (var i = 0; i < opCount; i++)
        {
            ops.Add(ReadOperation(body, ref offset, databaseFilePath, journalLineNumber, i));
        }

        if (offset != body.Length)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.JournalCorrupt,
                "MJBL trailing bytes.",
                JournalFailure(databaseFilePath, journalLineNumber, null));
        }

        return ops;
    }

    /// <summary>
    /// Returns the line without its CRC and newline once magic, CRC and version check out, and
    /// otherwise throws a LorrovexPersistenceException carrying the path and line number. The CRC
    /// is checked before the version, so a damaged line reports a checksum mismatch rather than a
    /// version read from corrupt bytes.
    /// </summary>
    private static ReadOnlySpan<byte> GetVerifiedBody(
        ReadOnlyMemory<byte> line,
        string? databaseFilePath,
        int? journalLineNumber)
    {
        var span = line.Span;
        if (span.Length < 18 || !IsBinaryLine(span))
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.JournalCorrupt,
                "Not an MJBL journal line.",
                JournalFailure(databaseFilePath, journalLineNumber, null));
        }

        var payloadLen = span.Length;
        // One trailing '\n' is removed, so lines written with or without it verify the same way;
        // it counts as a newline only when the line measures complete without it, because the
        // CRC's last byte can itself be 0x0A.
        if (span[^1] == (byte)'\n' && TryMeasureLine(span[..^1], out var measured) && measured == span.Length - 1)
        {
            payloadLen--;
        }

        if (payloadLen < 18)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.JournalCorrupt,
                "MJBL line too short.",
                JournalFailure(databaseFilePath, journalLineNumber, null));
        }

        // The last four payload bytes hold the stored CRC; e.g. a 23-byte line with its newline
        // gives payloadLen 22, a CRC over bytes 0–17 and the stored value at bytes 18–21.
        var crcRegion = span[..(payloadLen - 4)];
        var expectedCrc = BinaryPrimitives.ReadUInt32LittleEndian(span[(payloadLen - 4)..payloadLen]);
        var actualCrc = LorrovexIeeeCrc32.Compute(crcRegion);
        if (expectedCrc != actualCrc)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.CorruptJournalChecksum,
                "MJBL line CRC mismatch.",
                JournalFailure(databaseFilePath, journalLineNumber, null));
        }

        ReadOnlySpan<byte> body = crcRegion;
        var version = BinaryPrimitives.ReadUInt16LittleEndian(body[4..]);
        if (version != FormatVersion)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.UnsupportedSnapshotFormatVersion,
                $"Unsupported MJBL version: {version}.",
                JournalFailure(databaseFilePath, journalLineNumber, null));
        }

        return body;
    }

    /// <summary>
    /// Every kind writes the same frame of kind byte, collection, id and length-prefixed payload,
    /// so readers need no per-kind layout. Delete always stores an empty payload, whatever
    /// op.Utf8Payload holds; other kinds copy the payload bytes as given.
    /// </summary>
    private static void WriteOperation(MemoryStream ms, LorrovexWriteOperation op)
    {
        ms.WriteByte(MapKind(op.Kind));
        WriteUtf8(ms, op.CollectionName);
        WriteUtf8(ms, op.DocumentId);
        switch (op.Kind)
        {
            case LorrovexWriteOperationKind.Upsert:
                WriteBytes(ms, op.Utf8Payload);
                break;
            case LorrovexWriteOperationKind.Delete:
                WriteBytes(ms, ReadOnlyMemory<byte>.Empty);
                break;
            case LorrovexWriteOperationKind.RegisterSecondaryIndex:
            case LorrovexWriteOperationKind.SchemaVersionBump:
                WriteBytes(ms, op.Utf8Payload);
                break;
            case LorrovexWriteOperationKind.IncrementInt64Field:
            case LorrovexWriteOperationKind.SetBoolField:
            case LorrovexWriteOperationKind.SetInt64Field:
            case LorrovexWriteOperationKind.SetStringField:
            case LorrovexWriteOperationKind.UnsetField:
                WriteBytes(ms, op.Utf8Payload);
                break;
            default:
                throw new LorrovexPersistenceException(
                    LorrovexPersistenceErrorCode.InternalInvariant,
                    $"Unknown operation kind: {op.Kind}.");
        }
    }

    /// <summary>
    /// Reads one frame starting at offset and leaves offset just past it, so successive calls walk
    /// the operation list; opIndex goes only into the failure context. The fourth constructor
    /// argument is left at its default because the frame does not store it.
    /// </summary>
    private static LorrovexWriteOperation ReadOperation(
        ReadOnlySpan<byte> body,
        ref int offset,
        string? databaseFilePath,
        int? journalLineNumber,
        int opIndex)
    {
        if (offset >= body.Length)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.JournalCorrupt,
                "MJBL op truncated.",
                JournalFailure(databaseFilePath, journalLineNumber, opIndex));
        }

        var kindByte = body[offset++];
        // An unknown kind byte throws JournalCorrupt from UnmapKind, without the path, line and
        // operation index that the other read failures carry.
        var kind = UnmapKind(kindByte);
        var col = ReadUtf8(body, ref offset, databaseFilePath, journalLineNumber, opIndex);
        var id = ReadUtf8(body, ref offset, databaseFilePath, journalLineNumber, opIndex);
        var payload = ReadBytes(body, ref offset, databaseFilePath, journalLineNumber, opIndex);
        return new LorrovexWriteOperation(kind, col, id, default, payload);
    }

    /// <summary>
    /// An unknown enum value is an internal error when writing, whereas UnmapKind treats an unknown
    /// byte as journal corruption when reading.
    /// </summary>
    private static byte MapKind(LorrovexWriteOperationKind kind) => kind switch
    {
        LorrovexWriteOperationKind.Upsert => KindUpsert,
        LorrovexWriteOperationKind.Delete => KindDelete,
        LorrovexWriteOperationKind.RegisterSecondaryIndex => KindRegisterSecondaryIndex,
        LorrovexWriteOperationKind.SchemaVersionBump => KindSchemaVersionBump,
        LorrovexWriteOperationKind.IncrementInt64Field => KindIncrementInt64Field,
        LorrovexWriteOperationKind.SetBoolField => KindSetBoolField,
        LorrovexWriteOperationKind.SetInt64Field => KindSetInt64Field,
        LorrovexWriteOperationKind.SetStringField => KindSetStringField,
        LorrovexWriteOperationKind.UnsetField => KindUnsetField,
        _ => throw new LorrovexPersistenceException(
            LorrovexPersistenceErrorCode.InternalInvariant,
            $"Unknown operation kind: {kind}.")
    };

    private static LorrovexWriteOperationKind UnmapKind(byte kindByte) => kindByte switch
    {
        KindUpsert => LorrovexWriteOperationKind.Upsert,
        KindDelete => LorrovexWriteOperationKind.Delete,
        KindRegisterSecondaryIndex => LorrovexWriteOperationKind.RegisterSecondaryIndex,
        KindSchemaVersionBump => LorrovexWriteOperationKind.SchemaVersionBump,
        KindIncrementInt64Field => LorrovexWriteOperationKind.IncrementInt64Field,
        KindSetBoolField => LorrovexWriteOperationKind.SetBoolField,
        KindSetInt64Field => LorrovexWriteOperationKind.SetInt64Field,
        KindSetStringField => LorrovexWriteOperationKind.SetStringField,
        KindUnsetField => LorrovexWriteOperationKind.UnsetField,
        _ => throw new LorrovexPersistenceException(
            LorrovexPersistenceErrorCode.JournalCorrupt,
            $"Unknown MJBL op kind: {kindByte}.")
    };

    /// <summary>
    /// Rejects strings by the UTF-8 worst case before encoding, so a string whose actual encoding
    /// would fit can still be refused. GetMaxByteCount allows about three bytes per character,
    /// which puts the limit near 21,800 characters whatever their content. Encodings that fit in
    /// 256 bytes use a stack buffer, and longer ones use a heap array.
    /// </summary>
    private static void WriteUtf8(MemoryStream ms, string value)
    {
        var maxBytes = Encoding.UTF8.GetMaxByteCount(value.Length);
        if (maxBytes > ushort.MaxValue)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "Journal string too long.");
        }

        Span<byte> encoded = maxBytes <= 256 ? stackalloc byte[256] : new byte[maxBytes];
        var written = Encoding.UTF8.GetBytes(value.AsSpan(), encoded);
        if (written > ushort.MaxValue)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "Journal string too long.");
        }

        Span<byte> lenBuf = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(lenBuf, (ushort)written);
        ms.Write(lenBuf);
        ms.Write(encoded[..written]);
    }

    /// <summary>
    /// Mirrors WriteUtf8: reads the 16-bit length, decodes that many bytes and moves offset past
    /// them. Invalid UTF-8 is decoded with replacement characters rather than rejected.
    /// </summary>
    private static string ReadUtf8(
        ReadOnlySpan<byte> body,
        ref int offset,
        string? databaseFilePath,
        int? journalLineNumber,
        int opIndex)
    {
        if (offset + 2 > body.Length)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.JournalCorrupt,
                "MJBL string length truncated.",
                JournalFailure(databaseFilePath, journalLineNumber, opIndex));
        }

        var len = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]);
        offset += 2;
        if (offset + len > body.Length)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.JournalCorrupt,
                "MJBL string truncated.",
                JournalFailure(databaseFilePath, journalLineNumber, opIndex));
        }

        var s = Encoding.UTF8.GetString(body.Slice(offset, len));
        offset += len;
        return s;
    }

    /// <summary>
    /// Writes a 32-bit length and then the bytes; an empty payload still gets its four zero length
    /// bytes, so every frame ends with a length prefix.
    /// </summary>
    private static void WriteBytes(MemoryStream ms, ReadOnlyMemory<byte> bytes)
    {
        if (bytes.Length > int.MaxValue)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "Journal payload too long.");
        }

        Span<byte> lenBuf = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(lenBuf, (uint)bytes.Length);
        ms.Write(lenBuf);
        if (!bytes.IsEmpty)
        {
            ms.Write(bytes.Span);
        }
    }

    /// <summary>
    /// Copies the payload out of the span into a new array, because the span lives only during
    /// parsing while the returned operation outlives it; a zero length returns Empty without
    /// allocating.
    /// </summary>
    private static ReadOnlyMemory<byte> ReadBytes(
        ReadOnlySpan<byte> body,
        ref int offset,
        string? databaseFilePath,
        int? journalLineNumber,
        int opIndex)
    {
        if (offset + 4 > body.Length)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.JournalCorrupt,
                "MJBL payload length truncated.",
                JournalFailure(databaseFilePath, journalLineNumber, opIndex));
        }

        var len = (int)BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]);
        offset += 4;
        if (offset + len > body.Length)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.JournalCorrupt,
                "MJBL payload truncated.",
                JournalFailure(databaseFilePath, journalLineNumber, opIndex));
        }

        var bytes = len == 0
            ? ReadOnlyMemory<byte>.Empty
            : body.Slice(offset, len).ToArray();
        offset += len;
        return bytes;
    }

    /// <summary>
    /// Builds the context attached to read errors and marks the JournalReplay stage; opIndex is
    /// null for line-level failures and holds the operation's position for per-operation ones.
    /// </summary>
    private static LorrovexPersistenceFailureContext JournalFailure(
        string? databaseFilePath,
        int? journalLineNumber,
        int? opIndex = null)
        => new(
            Stage: LorrovexPersistenceStage.JournalReplay,
            DatabaseFilePath: databaseFilePath,
            JournalLineNumber: journalLineNumber,
            JournalOperationIndex: opIndex);
}
