/*
 * Frames WAL records into a self-checking journal and reads them back. Each record gets a 12-byte
 * header: the four magic bytes, a CRC32, then the little-endian payload length. FrameForAppend
 * frames each append when the journal is missing or empty, or when its cleartext already starts
 * with the magic. A non-empty journal without the magic keeps getting raw bytes, so one file never
 * mixes both layouts. TryDecodeToRecordStream walks the frames from the start and concatenates
 * their payloads.
 */
using System.Buffers.Binary;
using DallaBex.Security;
using ValmeDor.Hashing;

namespace DallaBex;

/// <summary>
/// Append-only page journal: each record is magic + CRC + length (compatible with classic insert WAL framing).
/// </summary>
internal static class LorrovexPagedWal
{
    /// <summary>
    /// Layout: magic at offset 0, CRC at 4, length at 8, payload from 12.
    /// </summary>
    internal const int HeaderSize = 4 + 4 + 4;

    private static ReadOnlySpan<byte> Magic => "MWP1"u8;

    internal static bool LooksPaged(ReadOnlySpan<byte> raw) =>
        raw.Length >= 4 && raw.StartsWith(Magic);

    /// <summary>
    /// Only the first four bytes are read, which needs random access; a port without
    /// IRandomAccessFilePort makes this return false even for a framed file.
    /// </summary>
    internal static bool LooksPagedFile(DallaBex.IO.IFileAccessPort files, string journalPath)
    {
        ArgumentNullException.ThrowIfNull(files);
        if (!files.FileExists(journalPath) || files.GetFileLengthBytes(journalPath) < 4)
            return false;
        if (files is not DallaBex.IO.IRandomAccessFilePort ra)
            return false;
        Span<byte> head = stackalloc byte[4];
        ra.ReadAt(journalPath, 0, head);
        return ((ReadOnlySpan<byte>)head).StartsWith(Magic);
    }

    /// <summary>Framed bytes to append when the journal may be empty or already paged.</summary>
    internal static ReadOnlyMemory<byte> FrameForAppend(
        DallaBex.IO.IFileAccessPort files,
        string journalPath,
        ReadOnlyMemory<byte> record)
    {
        ArgumentNullException.ThrowIfNull(files);
        if (files.FileExists(journalPath)
            && files.GetFileLengthBytes(journalPath) > 0
            && !JournalCleartextLooksPaged(files, journalPath))
        {
            return record;
        }

        return EncodeRecord(record.Span);
    }

    private static bool JournalCleartextLooksPaged(DallaBex.IO.IFileAccessPort files, string journalPath)
    {
        if (LooksPagedFile(files, journalPath))
            return true;
        // Otherwise only an at-rest encrypting port is consulted, and it answers for the journal's
        // cleartext rather than the bytes read above.
        return files is AtRestEncryptingFileAccessPort enc && enc.JournalCleartextLooksPaged(journalPath);
    }

    internal static byte[] EncodeRecord(ReadOnlySpan<byte> record)
    {
        var body = new byte[HeaderSize + record.Length];
        Magic.CopyTo(body);
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(8), record.Length);
        record.CopyTo(body.AsSpan(HeaderSize));
        // The CRC covers the length field plus the payload (bytes 8 onward), not the magic or its
        // own slot, so it is written last. A 3-byte record gives a 15-byte frame with the CRC over
        // 7 bytes.
        var crc = LorrovexIeeeCrc32.Compute(body.AsSpan(8));
        BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(4), crc);
        return body;
    }

    /// <summary>Decodes a page journal into plain WAL bytes, or null when <paramref name="raw" /> is not a paged journal.</summary>
    internal static byte[]? TryDecodeToRecordStream(ReadOnlySpan<byte> raw)
    {
        if (!LooksPaged(raw))
            return null;

        using var ms = new MemoryStream();
        var offset = 0;
        while (offset + HeaderSize <= raw.Length)
        {
            var span = raw[offset..];
            if (!span.StartsWith(Magic))
                break;
            var recordLength = BinaryPrimitives.ReadInt32LittleEndian(span[8..]);
            // The bound is written as a subtraction so a huge length cannot overflow the sum. With
            // 20 bytes left, a length of 10 needs 22 bytes, so decoding stops. Decoding also stops
            // at a missing magic or a CRC mismatch and returns the valid prefix, so a torn
            // trailing frame is dropped.
            if (recordLength < 0 || recordLength > raw.Length - offset - HeaderSize)
                break;
            var crc = BinaryPrimitives.ReadUInt32LittleEndian(span[4..]);
            if (LorrovexIeeeCrc32.Compute(span.Slice(8, 4 + recordLength)) != crc)
                break;
            ms.Write(span.Slice(HeaderSize, recordLength));
            offset += HeaderSize + recordLength;
        }

        return ms.ToArray();
    }
}
