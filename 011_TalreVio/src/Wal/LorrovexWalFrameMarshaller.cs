/*
 * Encodes and decodes write-ahead-log frames and the payloads they carry. A frame is a 24-byte
 * little-endian header followed by the payload. The header holds a marker, a sequence, a kind, a
 * zero reserved field, a CRC-32 of the payload and the payload length. WriteFrame produces a
 * frame, and TryReadFrame or TryDecodeWalFrameFromSeparatedParts check the marker, length and CRC
 * before returning a decoded frame. The Build and Write payload methods lay out transaction ids,
 * UTF-8 type names, cells or row bodies, and the matching Get...ByteLength methods compute sizes
 * so callers can size buffers before handing a payload to WriteFrame.
 */
using System.Buffers.Binary;
using TalreVio.Hashing;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Wal;

public static class LorrovexWalFrameMarshaller
{
    /// <summary>
    /// Four-byte marker at offset 0 of every frame; both readers reject a frame whose first u32
    /// differs, with error code MDB_WAL_FRAME.
    /// </summary>
    private const uint WalFrameMagic = 0x3244464Du;

    /// <summary>WAL file header: magic (8) + revision u32 + encryption flags u32 = 16 bytes.</summary>
    internal const int WalFileHeaderByteLength = LorrovexWalFormatConstants.FileHeaderByteLength;

    /// <summary>ASCII <see cref="LorrovexWalMagicConstants.FileMagicAscii"/> at offset 0 of the WAL file header.</summary>
    internal static ReadOnlySpan<byte> MagicBytes => "MISHIWAL"u8;

    /// <summary>
    /// Must equal the length of MagicBytes, the file-header magic that fills the first eight of the
    /// sixteen header bytes.
    /// </summary>
    internal const int MagicByteLength = 8;

    /// <summary>Revision 1: data frames are written unencrypted and one row per insert frame.</summary>
    internal const uint WalFileRevisionUnencryptedDataFramesOnly = LorrovexWalFormatConstants.CurrentWalFormatRevision;

    /// <summary>Revision 2: the file may also hold batch-insert frames.</summary>
    internal const uint WalFileRevisionWithBatchInsertFrames = LorrovexWalFormatConstants.MaxSupportedWalFormatRevision;

    /// <summary>Header flag: frame payloads are sealed with the WAL key.</summary>
    internal const uint WalFileEncryptionFlagPayloadEncrypted = LorrovexWalFormatConstants.FileHeaderEncryptionFlagAes256GcmV1;

    /// <summary>
    /// Writes the header and then the payload at the start of destination and returns the bytes
    /// written, which is 24 plus the payload length; a 10-byte payload returns 34. Bytes past that
    /// are left untouched.
    /// </summary>
    public static int WriteFrame(Span<byte> destination, ulong sequence, LorrovexWalPayloadKind kind, ReadOnlySpan<byte> payload)
    {
        // The whole frame must fit; a short destination throws before anything is written, so no
        // partial frame is left in it.
        if (destination.Length < 24 + payload.Length) {
            throw new ArgumentException("Destination span too small for frame + payload.", nameof(destination));
        }

        BinaryPrimitives.WriteUInt32LittleEndian(destination, WalFrameMagic);
        // Sequence goes at offset 4 and kind at offset 12 as a u16; both readers decode these same
        // offsets.
        BinaryPrimitives.WriteUInt64LittleEndian(destination[4..], sequence);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[12..], (ushort)kind);
        // Offset 14 is a reserved u16 written as zero; neither reader inspects it.
        BinaryPrimitives.WriteUInt16LittleEndian(destination[14..], 0);
        // The CRC-32 covers the payload bytes only; the readers recompute it over the same bytes
        // and compare it with the value stored at offset 16.
        var crc = LorrovexIeeeCrc32.Compute(payload);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[16..], crc);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[20..], (uint)payload.Length);
        payload.CopyTo(destination[24..]);
        return 24 + payload.Length;
    }

    /// <summary>
    /// Frame size for a single primary-key delete: the 24-byte header plus the payload length
    /// reported by the delete payload builder; the 24L literal makes the sum a long.
    /// </summary>
    public static long GetDeleteRowByPrimaryKeyFrameByteLength(string logicalTypeName, int primaryKeyByteLength)
    {
        var payload = LorrovexWalDeletePrimaryKeyPayloadBuilder.GetPayloadByteLength(logicalTypeName, primaryKeyByteLength);
        return 24L + payload;
    }

    /// <summary>
    /// Same as the string overload, for a name already encoded as UTF-8.
    /// </summary>
    public static long GetDeleteRowByPrimaryKeyFrameByteLength(ReadOnlySpan<byte> logicalTypeNameUtf8, int primaryKeyByteLength)
    {
        var payload = LorrovexWalDeletePrimaryKeyPayloadBuilder.GetPayloadByteLength(logicalTypeNameUtf8, primaryKeyByteLength);
        return 24L + payload;
    }
    /// <summary>
    /// Frame size for a batch of int32-key deletes, computed inline as txn id u64, name length u32,
    /// name bytes, key count u32 and four bytes per key; a 4-byte name with 3 keys gives a payload
    /// of 8+4+4+4+12 = 32 and a frame of 56.
    /// </summary>
    public static long GetDeleteInt32RowBatchFrameByteLength(ReadOnlySpan<byte> logicalTypeNameUtf8, int keyCount)
    {
        // A negative key count throws; zero keys gives a payload of just the fixed fields and the
        // name.
        ArgumentOutOfRangeException.ThrowIfNegative(keyCount);
        var payload = sizeof(ulong) + sizeof(uint) + logicalTypeNameUtf8.Length + sizeof(uint) + keyCount * sizeof(int);
        return 24L + payload;
    }

    /// <summary>
    /// Frame size for a batch of variable-length primary-key deletes; the payload size comes from
    /// the batch payload codec, given the name length, key count and total key bytes.
    /// </summary>
    public static long GetDeleteRowByPrimaryKeyBatchFrameByteLength(
        ReadOnlySpan<byte> logicalTypeNameUtf8,
        int keyCount,
        long primaryKeyBytesTotal)
    {
        var payload = LorrovexWalDeletePrimaryKeyBatchPayloadCodec.GetPayloadByteLength(
            logicalTypeNameUtf8.Length,
            keyCount,
            primaryKeyBytesTotal);
        return 24L + payload;
    }

    /// <summary>
    /// Begin-transaction payload: the 8-byte little-endian transaction id and nothing else.
    /// </summary>
    public static byte[] BuildBeginTxnPayload(ulong txnId)
    {
        var p = new byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(p, txnId);
        return p;
    }

    /// <summary>Payload for <see cref="LorrovexWalPayloadKind.CommitTxn"/> / <see cref="LorrovexWalPayloadKind.AbortTxn"/>: <c>txn_id u64 LE</c> only.</summary>
    public static byte[] BuildTxnIdPayload(ulong txnId)
    {
        // Produces the same bytes as BuildBeginTxnPayload; only the frame kind passed to
        // WriteFrame tells begin, commit and abort apart.
        var p = new byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(p, txnId);
        return p;
    }

    /// <summary>
    /// Single-row int32 insert payload: txn id u64, UTF-8 name length u32, name bytes, cell count
    /// u16, then each cell as a little-endian i32. A 3-byte name with 2 cells gives 8+4+3+2+8 = 25
    /// bytes.
    /// </summary>
    public static byte[] BuildInsertInt32RowPayload(ulong txnId, string logicalTypeName, ReadOnlySpan<int> cells)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logicalTypeName);
        // The UTF-8 byte count, not the char count, sizes both the length prefix and the buffer,
        // so names with multi-byte characters are laid out correctly.
        var nameBytes = System.Text.Encoding.UTF8.GetByteCount(logicalTypeName);
        var payloadLen = 8 + 4 + nameBytes + 2 + cells.Length * 4;
        var buf = new byte[payloadLen];
        Span<byte> w = buf;
        BinaryPrimitives.WriteUInt64LittleEndian(w, txnId);
        w = w[8..];
        BinaryPrimitives.WriteUInt32LittleEndian(w, (uint)nameBytes);
        w = w[4..];
        System.Text.Encoding.UTF8.GetBytes(logicalTypeName.AsSpan(), w);
        w = w[nameBytes..];
        BinaryPrimitives.WriteUInt16LittleEndian(w, (ushort)cells.Length);
        w = w[2..];
        for (var i = 0; i < cells.Length; i++) {
            BinaryPrimitives.WriteInt32LittleEndian(w, cells[i]);
            w = w[4..];
        }

        return buf;
    }

    /// <summary>Byte length of a typed single-row insert payload (same body as <see cref="BuildInsertInt32RowPayload(ulong,string,ReadOnlySpan{int})"/>).</summary>
    public static int GetInsertInt32RowPayloadByteLength(ReadOnlySpan<byte> logicalTypeNameUtf8, int cellCount)
    {
        // Matches the size BuildInsertInt32RowPayload allocates; checked makes an overflowing
        // cellCount*4 throw OverflowException instead of wrapping.
        ArgumentOutOfRangeException.ThrowIfNegative(cellCount);
        return 8 + 4 + logicalTypeNameUtf8.Length + 2 + checked(cellCount * 4);
    }

    /// <summary>Byte length of an opaque row-body insert payload.</summary>
    public static int GetInsertRowBodyPayloadByteLength(int logicalTypeNameUtf8ByteCount, int rowBodyByteLength)
    {
        // Differs from the int32 form by a u32 body length in place of the u16 cell count: txn id
        // 8, name length 4, name, body length 4, body. A 5-byte name with a 20-byte body gives 41.
        ArgumentOutOfRangeException.ThrowIfNegative(logicalTypeNameUtf8ByteCount);
        ArgumentOutOfRangeException.ThrowIfNegative(rowBodyByteLength);
        return 8 + 4 + logicalTypeNameUtf8ByteCount + 4 + rowBodyByteLength;
    }

    /// <summary>
    /// Same layout as the string overload for a caller that already holds the UTF-8 name; the bytes
    /// are copied as given with no encoding step.
    /// </summary>
    public static byte[] BuildInsertInt32RowPayload(ulong txnId, ReadOnlySpan<byte> logicalTypeNameUtf8, ReadOnlySpan<int> cells)
    {
        var nameBytes = logicalTypeNameUtf8.Length;
        var payloadLen = 8 + 4 + nameBytes + 2 + cells.Length * 4;
        var buf = new byte[payloadLen];
        Span<byte> w = buf;
        BinaryPrimitives.WriteUInt64LittleEndian(w, txnId);
        w = w[8..];
        BinaryPrimitives.WriteUInt32LittleEndian(w, (uint)nameBytes);
        w = w[4..];
        logicalTypeNameUtf8.CopyTo(w);
        w = w[nameBytes..];
        BinaryPrimitives.WriteUInt16LittleEndian(w, (ushort)cells.Length);
        w = w[2..];
        for (var i = 0; i < cells.Length; i++) {
            BinaryPrimitives.WriteInt32LittleEndian(w, cells[i]);
            w = w[4..];
        }

        return buf;
    }

    /// <summary>
    /// Opaque row-body insert payload; the body is copied verbatim after its u32 length prefix and
    /// is not interpreted here. Its size equals GetInsertRowBodyPayloadByteLength for the same name
    /// byte count and body length.
    /// </summary>
    public static byte[] BuildInsertRowBodyPayload(ulong txnId, string logicalTypeName, ReadOnlySpan<byte> rowBody)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logicalTypeName);
        var nameBytes = System.Text.Encoding.UTF8.GetByteCount(logicalTypeName);
        var payloadLen = 8 + 4 + nameBytes + 4 + rowBody.Length;
        var buf = new byte[payloadLen];
        Span<byte> w = buf;
        BinaryPrimitives.WriteUInt64LittleEndian(w, txnId);
        w = w[8..];
        BinaryPrimitives.WriteUInt32LittleEndian(w, (uint)nameBytes);
        w = w[4..];
        System.Text.Encoding.UTF8.GetBytes(logicalTypeName.AsSpan(), w);
        w = w[nameBytes..];
        BinaryPrimitives.WriteUInt32LittleEndian(w, (uint)rowBody.Length);
        w = w[4..];
        rowBody.CopyTo(w);
        return buf;
    }

    /// <summary>
    /// Same layout as the string overload, with the pre-encoded UTF-8 name copied verbatim.
    /// </summary>
    public static byte[] BuildInsertRowBodyPayload(ulong txnId, ReadOnlySpan<byte> logicalTypeNameUtf8, ReadOnlySpan<byte> rowBody)
    {
        var nameBytes = logicalTypeNameUtf8.Length;
        var payloadLen = 8 + 4 + nameBytes + 4 + rowBody.Length;
        var buf = new byte[payloadLen];
        Span<byte> w = buf;
        BinaryPrimitives.WriteUInt64LittleEndian(w, txnId);
        w = w[8..];
        BinaryPrimitives.WriteUInt32LittleEndian(w, (uint)nameBytes);
        w = w[4..];
        logicalTypeNameUtf8.CopyTo(w);
        w = w[nameBytes..];
        BinaryPrimitives.WriteUInt32LittleEndian(w, (uint)rowBody.Length);
        w = w[4..];
        rowBody.CopyTo(w);
        return buf;
    }

    /// <summary>Byte length of a batched opaque row-body insert payload (single logical type name).</summary>
    public static int GetInsertRowBatchPayloadByteLength(string logicalTypeName, IReadOnlyList<int> rowBodyLengths)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logicalTypeName);
        ArgumentNullException.ThrowIfNull(rowBodyLengths);
        // Delegates with the UTF-8 byte count, so the string and count overloads agree on the
        // size.
        var nameBytes = System.Text.Encoding.UTF8.GetByteCount(logicalTypeName);
        return GetInsertRowBatchPayloadByteLength(nameBytes, rowBodyLengths);
    }

    /// <summary>
    /// Batch body payload size: txn id 8, name length 4, name, row count 4, then a u32 length
    /// prefix and the body for each row. A 4-byte name with bodies of 10 and 0 bytes gives 20 + 14
    /// + 4 = 38; an empty list gives only the fixed fields and the name.
    /// </summary>
    public static int GetInsertRowBatchPayloadByteLength(int logicalTypeNameUtf8ByteCount, IReadOnlyList<int> rowBodyLengths)
    {
        ArgumentNullException.ThrowIfNull(rowBodyLengths);
        var nameBytes = logicalTypeNameUtf8ByteCount;
        // Accumulated as a long so the test below can see totals past int.MaxValue before the
        // final cast.
        long payload = 8 + 4 + nameBytes + 4;
        for (var i = 0; i < rowBodyLengths.Count; i++) {
            var bodyLen = rowBodyLengths[i];
            // Negative body lengths throw rather than shrinking the total.
            if (bodyLen < 0) {
                throw new ArgumentOutOfRangeException(nameof(rowBodyLengths));
            }

            payload += 4 + bodyLen;
            // Checked after every row, so the first row that pushes the running total past
            // int.MaxValue throws InvalidOperationException.
            if (payload > int.MaxValue) {
                throw new InvalidOperationException("Batch payload length overflow.");
            }
        }

        return (int)payload;
    }

    /// <summary>
    /// Span counterpart of the list overload with identical arithmetic and checks; the payload
    /// builders pass their collected length arrays here.
    /// </summary>
    public static int GetInsertRowBatchPayloadByteLength(int logicalTypeNameUtf8ByteCount, ReadOnlySpan<int> rowBodyLengths)
    {
        var nameBytes = logicalTypeNameUtf8ByteCount;
        long payload = 8 + 4 + nameBytes + 4;
        for (var i = 0; i < rowBodyLengths.Length; i++) {
            var bodyLen = rowBodyLengths[i];
            if (bodyLen < 0) {
                throw new ArgumentOutOfRangeException(nameof(rowBodyLengths));
            }

            payload += 4 + bodyLen;
            if (payload > int.MaxValue) {
                throw new InvalidOperationException("Batch payload length overflow.");
            }
        }

        return (int)payload;
    }

    /// <summary>
    /// Writes a typed batch insert payload from precomputed body templates.
    /// Replacement PK for row <paramref name="i"/> is <paramref name="firstReplacementPk"/> + i; it overwrites the first 4 bytes of each written body.
    /// </summary>
    internal static void WriteInsertRowBatchPayloadFromPkTemplates(
        Span<byte> destination,
        ulong txnId,
        ReadOnlySpan<byte> logicalTypeNameUtf8,
        byte[][] bodyTemplates,
        int firstReplacementPk,
        int rowCount)
    {
        // Writes into a caller-sized destination without allocating; size it with
        // GetInsertRowBatchPayloadByteLength over the template lengths. The first rowCount entries
        // of bodyTemplates are used, so the array must hold at least that many. The templates are
        // only read; the key is patched into the destination copy.
        ArgumentNullException.ThrowIfNull(bodyTemplates);
        Span<byte> w = destination;
        BinaryPrimitives.WriteUInt64LittleEndian(w, txnId);
        w = w[8..];
        BinaryPrimitives.WriteUInt32LittleEndian(w, (uint)logicalTypeNameUtf8.Length);
        w = w[4..];
        logicalTypeNameUtf8.CopyTo(w);
        w = w[logicalTypeNameUtf8.Length..];
        // Row count is the same u32 field that BuildInsertRowBatchPayload writes, so both produce
        // one layout.
        BinaryPrimitives.WriteUInt32LittleEndian(w, (uint)rowCount);
        w = w[4..];
        for (var i = 0; i < rowCount; i++) {
            var body = bodyTemplates[i];
            BinaryPrimitives.WriteUInt32LittleEndian(w, (uint)body.Length);
            w = w[4..];
            body.CopyTo(w);
            // After the template is copied, its first four bytes in destination are overwritten
            // with firstReplacementPk + i; with firstReplacementPk 100, rows 0 to 2 get keys 100,
            // 101 and 102.
            BinaryPrimitives.WriteInt32LittleEndian(w, firstReplacementPk + i);
            // Advances past the whole body, including the four patched bytes.
            w = w[body.Length..];
        }
    }

    /// <summary>
    /// Total on-wire byte length for a WAL frame holding one <see cref="LorrovexWalPayloadKind.InsertRowBatch"/> insert.
    /// </summary>
    public static long GetInsertRowBatchFrameByteLength(string logicalTypeName, IReadOnlyList<int> rowBodyLengths)
        => 24 + GetInsertRowBatchPayloadByteLength(logicalTypeName, rowBodyLengths);

    /// <inheritdoc cref="GetInsertRowBatchFrameByteLength(string, IReadOnlyList{int})"/>
    public static long GetInsertRowBatchFrameByteLength(int logicalTypeNameUtf8ByteCount, IReadOnlyList<int> rowBodyLengths)
        => 24 + GetInsertRowBatchPayloadByteLength(logicalTypeNameUtf8ByteCount, rowBodyLengths);

    /// <summary>
    /// Span overload: the 24-byte header plus the batch payload size.
    /// </summary>
    public static long GetInsertRowBatchFrameByteLength(int logicalTypeNameUtf8ByteCount, ReadOnlySpan<int> rowBodyLengths)
        => 24 + GetInsertRowBatchPayloadByteLength(logicalTypeNameUtf8ByteCount, rowBodyLengths);

    public static byte[] BuildInsertRowBatchPayload(ulong txnId, string logicalTypeName, IReadOnlyList<byte[]> rowBodies)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logicalTypeName);
        ArgumentNullException.ThrowIfNull(rowBodies);
        var nameBytes = System.Text.Encoding.UTF8.GetByteCount(logicalTypeName);
        // Encodes the name straight into the output buffer through the WriteTypeName callback,
        // with no separate UTF-8 byte array.
        return BuildInsertRowBatchPayload(
            txnId,
            nameBytes,
            writeName: dest => System.Text.Encoding.UTF8.GetBytes(logicalTypeName.AsSpan(), dest),
            rowBodies);
    }

    /// <summary>
    /// Two passes: the first collects every body length, and a null body throws
    /// ArgumentNullException. The size and overflow checks then run before allocation, and the
    /// second pass writes the header and each length-prefixed body.
    /// </summary>
    public static byte[] BuildInsertRowBatchPayload(ulong txnId, ReadOnlySpan<byte> logicalTypeNameUtf8, IReadOnlyList<byte[]> rowBodies)
    {
        ArgumentNullException.ThrowIfNull(rowBodies);
        var nameBytes = logicalTypeNameUtf8.Length;
        var lens = new int[rowBodies.Count];
        for (var i = 0; i < rowBodies.Count; i++) {
            lens[i] = (rowBodies[i] ?? throw new ArgumentNullException(nameof(rowBodies))).Length;
        }

        // Throws on a negative or overflowing total before the buffer is allocated.
        var payloadLen = GetInsertRowBatchPayloadByteLength(nameBytes, lens);
        var buf = new byte[payloadLen];
        Span<byte> w = buf;
        BinaryPrimitives.WriteUInt64LittleEndian(w, txnId);
        w = w[8..];
        BinaryPrimitives.WriteUInt32LittleEndian(w, (uint)nameBytes);
        w = w[4..];
        logicalTypeNameUtf8.CopyTo(w);
        w = w[nameBytes..];
        BinaryPrimitives.WriteUInt32LittleEndian(w, (uint)rowBodies.Count);
        w = w[4..];
        for (var i = 0; i < rowBodies.Count; i++) {
            var body = rowBodies[i];
            BinaryPrimitives.WriteUInt32LittleEndian(w, (uint)body.Length);
            w = w[4..];
            body.CopyTo(w);
            w = w[body.Length..];
        }

        return buf;
    }

    /// <summary>
    /// Must write exactly the announced number of name bytes at the start of destination; the
    /// private builders advance nameLen bytes after calling it, so a different count would misalign
    /// every later field.
    /// </summary>
    private delegate void WriteTypeName(Span<byte> destination);

    /// <summary>
    /// Shared body for the string overload; it matches the span overload except that the name is
    /// written by writeName, whose lambda captures the string.
    /// </summary>
    private static byte[] BuildInsertRowBatchPayload(
        ulong txnId,
        int nameLen,
        WriteTypeName writeName,
        IReadOnlyList<byte[]> rowBodies)
    {
        var lens = new int[rowBodies.Count];
        for (var i = 0; i < rowBodies.Count; i++) {
            lens[i] = (rowBodies[i] ?? throw new ArgumentNullException(nameof(rowBodies))).Length;
        }

        var payloadLen = GetInsertRowBatchPayloadByteLength(nameLen, lens);
        var buf = new byte[payloadLen];
        Span<byte> w = buf;
        BinaryPrimitives.WriteUInt64LittleEndian(w, txnId);
        w = w[8..];
        BinaryPrimitives.WriteUInt32LittleEndian(w, (uint)nameLen);
        w = w[4..];
        writeName(w);
        w = w[nameLen..];
        BinaryPrimitives.WriteUInt32LittleEndian(w, (uint)rowBodies.Count);
        w = w[4..];
        for (var i = 0; i < rowBodies.Count; i++) {
            var body = rowBodies[i];
            BinaryPrimitives.WriteUInt32LittleEndian(w, (uint)body.Length);
            w = w[4..];
            body.CopyTo(w);
            w = w[body.Length..];
        }

        return buf;
    }

    /// <summary>Byte length of a batched homogeneous <see cref="int"/> row insert (single <paramref name="logicalTypeName"/>).</summary>
    public static int GetInsertInt32RowBatchPayloadByteLength(string logicalTypeName, int rowCount, int columnCount)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logicalTypeName);
        // Delegates with the UTF-8 byte count so the sizes match what the builders allocate.
        var nameBytes = System.Text.Encoding.UTF8.GetByteCount(logicalTypeName);
        return GetInsertInt32RowBatchPayloadByteLength(nameBytes, rowCount, columnCount);
    }

    /// <summary>
    /// Int32 batch size: txn id 8, name length 4, name, column count u16, row count u32, then
    /// rowCount*columnCount cells of 4 bytes. A 5-byte name with 3 rows of 2 columns gives
    /// 8+4+5+2+4+24 = 47, and a frame of 71.
    /// </summary>
    public static int GetInsertInt32RowBatchPayloadByteLength(int logicalTypeNameUtf8ByteCount, int rowCount, int columnCount)
    {
        // Both counts must be at least 1, the same bounds the int32 batch builders enforce.
        if (rowCount < 1) {
            throw new ArgumentOutOfRangeException(nameof(rowCount), rowCount, "Must be at least 1.");
        }

        if (columnCount < 1) {
            throw new ArgumentOutOfRangeException(nameof(columnCount), columnCount, "Must be at least 1.");
        }

        // The cell product is computed in long so a large rowCount*columnCount is detected here
        // instead of wrapping.
        long cellBytes = (long)rowCount * columnCount * 4;
        if (cellBytes > int.MaxValue) {
            throw new InvalidOperationException("Batch payload length overflow.");
        }

        var nameBytes = logicalTypeNameUtf8ByteCount;
        return 8 + 4 + nameBytes + 2 + 4 + (int)cellBytes;
    }

    /// <summary>Total on-wire length for one batched typed insert frame (header + payload).</summary>
    public static long GetInsertInt32RowBatchFrameByteLength(string logicalTypeName, int rowCount, int columnCount)
        => 24 + GetInsertInt32RowBatchPayloadByteLength(logicalTypeName, rowCount, columnCount);

    /// <summary>
    /// Frame size is the 24-byte header plus the payload size from the count overload.
    /// </summary>
    public static long GetInsertInt32RowBatchFrameByteLength(int logicalTypeNameUtf8ByteCount, int rowCount, int columnCount)
        => 24 + GetInsertInt32RowBatchPayloadByteLength(logicalTypeNameUtf8ByteCount, rowCount, columnCount);

    public static byte[] BuildInsertInt32RowBatchPayload(
        ulong txnId,
        string logicalTypeName,
        ushort columnCount,
        int rowCount,
        ReadOnlySpan<int> flatCells)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logicalTypeName);
        var nameBytes = System.Text.Encoding.UTF8.GetByteCount(logicalTypeName);
        return BuildInsertInt32RowBatchPayload(
            txnId,
            nameBytes,
            writeName: dest => System.Text.Encoding.UTF8.GetBytes(logicalTypeName.AsSpan(), dest),
            columnCount,
            rowCount,
            flatCells);
    }

    /// <summary>
    /// Column count is stored once as a u16 and row count as a u32, then every cell of flatCells in
    /// span order with no per-row separators.
    /// </summary>
    public static byte[] BuildInsertInt32RowBatchPayload(
        ulong txnId,
        ReadOnlySpan<byte> logicalTypeNameUtf8,
        ushort columnCount,
        int rowCount,
        ReadOnlySpan<int> flatCells)
    {
        if (rowCount < 1) {
            throw new ArgumentOutOfRangeException(nameof(rowCount), rowCount, "Must be at least 1.");
        }

        if (columnCount < 1) {
            throw new ArgumentOutOfRangeException(nameof(columnCount), columnCount, "Must be at least 1.");
        }

        // The flat span must hold exactly rowCount*columnCount cells; 3 rows of 2 columns need 6.
        if (flatCells.Length != rowCount * columnCount) {
            throw new ArgumentException("Flat cell span length does not match rowCount * columnCount.", nameof(flatCells));
        }

        var nameBytes = logicalTypeNameUtf8.Length;
        // Same size that GetInsertInt32RowBatchPayloadByteLength returns for the name's byte
        // count.
        var payloadLen = 8 + 4 + nameBytes + 2 + 4 + flatCells.Length * 4;
        var buf = new byte[payloadLen];
        Span<byte> w = buf;
        BinaryPrimitives.WriteUInt64LittleEndian(w, txnId);
        w = w[8..];
        BinaryPrimitives.WriteUInt32LittleEndian(w, (uint)nameBytes);
        w = w[4..];
        logicalTypeNameUtf8.CopyTo(w);
        w = w[nameBytes..];
        BinaryPrimitives.WriteUInt16LittleEndian(w, columnCount);
        w = w[2..];
        BinaryPrimitives.WriteUInt32LittleEndian(w, (uint)rowCount);
        w = w[4..];
        for (var i = 0; i < flatCells.Length; i++) {
            BinaryPrimitives.WriteInt32LittleEndian(w, flatCells[i]);
            w = w[4..];
        }

        return buf;
    }

    /// <summary>
    /// Non-allocating form of the span builder, with the same checks and layout. Destination must
    /// be at least the size from GetInsertInt32RowBatchPayloadByteLength, and since nothing is
    /// returned the caller tracks the length.
    /// </summary>
    internal static void WriteInsertInt32RowBatchPayload(
        Span<byte> destination,
        ulong txnId,
        ReadOnlySpan<byte> logicalTypeNameUtf8,
        ushort columnCount,
        int rowCount,
        ReadOnlySpan<int> flatCells)
    {
        if (rowCount < 1) {
            throw new ArgumentOutOfRangeException(nameof(rowCount), rowCount, "Must be at least 1.");
        }
        if (columnCount < 1) {
            throw new ArgumentOutOfRangeException(nameof(columnCount), columnCount, "Must be at least 1.");
        }
        if (flatCells.Length != rowCount * columnCount) {
            throw new ArgumentException("Flat cell span length does not match rowCount * columnCount.", nameof(flatCells));
        }

        Span<byte> w = destination;
        BinaryPrimitives.WriteUInt64LittleEndian(w, txnId);
        w = w[8..];
        BinaryPrimitives.WriteUInt32LittleEndian(w, (uint)logicalTypeNameUtf8.Length);
        w = w[4..];
        logicalTypeNameUtf8.CopyTo(w);
        w = w[logicalTypeNameUtf8.Length..];
        BinaryPrimitives.WriteUInt16LittleEndian(w, columnCount);
        w = w[2..];
        BinaryPrimitives.WriteUInt32LittleEndian(w, (uint)rowCount);
        w = w[4..];
        for (var i = 0; i < flatCells.Length; i++) {
            BinaryPrimitives.WriteInt32LittleEndian(w, flatCells[i]);
            w = w[4..];
        }
    }

    /// <summary>
    /// Shared body for the string overload; the name is written by writeName right after its length
    /// prefix.
    /// </summary>
    private static byte[] BuildInsertInt32RowBatchPayload(
        ulong txnId,
        int nameLen,
        WriteTypeName writeName,
        ushort columnCount,
        int rowCount,
        ReadOnlySpan<int> flatCells)
    {
        if (rowCount < 1) {
            throw new ArgumentOutOfRangeException(nameof(rowCount), rowCount, "Must be at least 1.");
        }

        if (columnCount < 1) {
            throw new ArgumentOutOfRangeException(nameof(columnCount), columnCount, "Must be at least 1.");
        }

        if (flatCells.Length != rowCount * columnCount) {
            throw new ArgumentException("Flat cell span length does not match rowCount * columnCount.", nameof(flatCells));
        }

        var payloadLen = 8 + 4 + nameLen + 2 + 4 + flatCells.Length * 4;
        var buf = new byte[payloadLen];
        Span<byte> w = buf;
        BinaryPrimitives.WriteUInt64LittleEndian(w, txnId);
        w = w[8..];
        BinaryPrimitives.WriteUInt32LittleEndian(w, (uint)nameLen);
        w = w[4..];
        writeName(w);
        w = w[nameLen..];
        BinaryPrimitives.WriteUInt16LittleEndian(w, columnCount);
        w = w[2..];
        BinaryPrimitives.WriteUInt32LittleEndian(w, (uint)rowCount);
        w = w[4..];
        for (var i = 0; i < flatCells.Length; i++) {
            BinaryPrimitives.WriteInt32LittleEndian(w, flatCells[i]);
            w = w[4..];
        }

        return buf;
    }

    /// <summary>
    /// Decodes one frame from the start of source. On success consumed is 24 plus the payload
    /// length, so a caller can advance to the next frame; on any error consumed stays 0.
    /// </summary>
    public static Result<LorrovexWalDecodedFrame> TryReadFrame(ReadOnlySpan<byte> source, out int consumed)
    {
        consumed = 0;
        // Fewer than 24 bytes cannot hold a header, so this is reported as truncation
        // (MDB_WAL_TRUNC) rather than as a bad marker.
        if (source.Length < 24) {
            return Result.Error<LorrovexWalDecodedFrame>(new SimpleError("WAL frame truncated.", "MDB_WAL_TRUNC"));
        }

        if (BinaryPrimitives.ReadUInt32LittleEndian(source) != WalFrameMagic) {
            return Result.Error<LorrovexWalDecodedFrame>(new SimpleError("Invalid WAL frame marker.", "MDB_WAL_FRAME"));
        }

        var seq = BinaryPrimitives.ReadUInt64LittleEndian(source[4..]);
        var kind = (LorrovexWalPayloadKind)BinaryPrimitives.ReadUInt16LittleEndian(source[12..]);
        var crc = BinaryPrimitives.ReadUInt32LittleEndian(source[16..]);
        var plen = BinaryPrimitives.ReadUInt32LittleEndian(source[20..]);
        // Lengths above int.MaxValue cannot be sliced from a span and are refused before any cast
        // to int.
        if (plen > int.MaxValue) {
            return Result.Error<LorrovexWalDecodedFrame>(new SimpleError("WAL payload too large.", "MDB_WAL_SIZE"));
        }

        var total = 24 + (int)plen;
        // Compares the remaining bytes with the declared length; with 30 bytes of source and a
        // declared length of 10, only 6 remain, so truncation is reported.
        if (source.Length - 24 < plen) {
            return Result.Error<LorrovexWalDecodedFrame>(new SimpleError("WAL frame truncated.", "MDB_WAL_TRUNC"));
        }

        var payloadView = source.Slice(24, (int)plen);
        // A mismatch returns MDB_WAL_CRC, a separate code from truncation, so damaged payload
        // bytes are told apart from a short read.
        if (LorrovexIeeeCrc32.Compute(payloadView) != crc) {
            return Result.Error<LorrovexWalDecodedFrame>(new SimpleError("WAL payload CRC mismatch.", "MDB_WAL_CRC"));
        }

        // The payload is copied into a new array, so the decoded frame stays valid after the
        // source buffer is reused.
        var copy = payloadView.ToArray();
        var frame = new LorrovexWalDecodedFrame(seq, kind, copy);
        consumed = total;
        return Result.Success(frame);
    }

    /// <summary>
    /// Validates frame header + payload CRC when a contiguous 24-byte header read is stitched with a separate payload read. Zero-copy <see cref="LorrovexWalDecodedFrame.Payload"/> references <paramref name="payloadBacking"/>.
    /// </summary>
    internal static Result<LorrovexWalDecodedFrame> TryDecodeWalFrameFromSeparatedParts(
        ReadOnlySpan<byte> frameHeader24,
        Memory<byte> payloadBacking,
        int payloadLength)
    {
        // The header must be exactly 24 bytes, the caller's payload length must equal the header's
        // length field, and the backing memory must be at least that long.
        if (frameHeader24.Length != 24) {
            return Result.Error<LorrovexWalDecodedFrame>(new SimpleError("WAL frame header truncated.", "MDB_WAL_TRUNC"));
        }

        if (BinaryPrimitives.ReadUInt32LittleEndian(frameHeader24) != WalFrameMagic) {
            return Result.Error<LorrovexWalDecodedFrame>(new SimpleError("Invalid WAL frame marker.", "MDB_WAL_FRAME"));
        }

        var seq = BinaryPrimitives.ReadUInt64LittleEndian(frameHeader24[4..]);
        var kind = (LorrovexWalPayloadKind)BinaryPrimitives.ReadUInt16LittleEndian(frameHeader24[12..]);
        var crc = BinaryPrimitives.ReadUInt32LittleEndian(frameHeader24[16..]);
        var plen = BinaryPrimitives.ReadUInt32LittleEndian(frameHeader24[20..]);
        if (plen > int.MaxValue) {
            return Result.Error<LorrovexWalDecodedFrame>(new SimpleError("WAL payload too large.", "MDB_WAL_SIZE"));
        }

        if ((int)plen != payloadLength) {
            return Result.Error<LorrovexWalDecodedFrame>(new SimpleError("WAL payload length mismatch.", "MDB_WAL_FRAME"));
        }

        if (payloadBacking.Length < payloadLength) {
            return Result.Error<LorrovexWalDecodedFrame>(new SimpleError("WAL payload buffer undersized.", "MDB_WAL_FRAME"));
        }

        // A zero length gives an empty span, which is still checked against the stored CRC like
        // any other payload.
        var payloadView = payloadLength == 0
            ? ReadOnlySpan<byte>.Empty
            : payloadBacking.Span[..payloadLength];
        if (LorrovexIeeeCrc32.Compute(payloadView) != crc) {
            return Result.Error<LorrovexWalDecodedFrame>(new SimpleError("WAL payload CRC mismatch.", "MDB_WAL_CRC"));
        }

        // No copy is made: the frame's payload is a slice of payloadBacking, so that memory must
        // not be overwritten while the frame is in use.
        var slice = payloadBacking.Slice(0, payloadLength);
        return Result.Success(new LorrovexWalDecodedFrame(seq, kind, slice));
    }
}
