/*
 * Writes volume files and file checksums to disk. WriteVolumeV1 copies a primary file to a new
 * path and appends a fixed footer built from the primary's length, IEEE CRC-32 and an eight-byte
 * ASCII tag. RewriteFileCrc recomputes a trailing four-byte CRC over everything before it and
 * writes the whole buffer back.
 */
using System;

namespace DallaBex;

internal static class LorrovexCorpusLayout
{
    internal static void WriteVolumeV1(string primaryPath, string destinationPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(primaryPath);
        ArgumentException.ThrowIfNullOrEmpty(destinationPath);

        var primary = System.IO.File.ReadAllBytes(primaryPath);
        // The footer starts zeroed and only three fields are filled: a little-endian Int32 length
        // at offset 0, the CRC at offset 16 and the tag at offset 24. The tag write needs the
        // footer to be at least 32 bytes long. All other bytes stay zero.
        var footer = new byte[LorrovexVolumeLayout.FooterV1];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(footer, primary.Length);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(
            footer.AsSpan(16),
            ValmeDor.Hashing.LorrovexIeeeCrc32.Compute(primary));
        "MISHVOL1"u8.CopyTo(footer.AsSpan(24));
        // File.Create truncates any existing destination. The primary bytes come first and the
        // footer follows them directly.
        using var output = System.IO.File.Create(destinationPath);
        output.Write(primary);
        output.Write(footer);
    }

    internal static void RewriteFileCrc(string path, byte[] file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // Fewer than four bytes leaves no room for the CRC field.
        if (file.Length < 4)
        {
            throw new InvalidOperationException("primary is too short for a file CRC");
        }

        // Example: for a 100-byte file, the CRC covers bytes 0–95 and is written little-endian
        // into bytes 96–99. The caller's array is changed in place before the write.
        var crc = ValmeDor.Hashing.LorrovexIeeeCrc32.Compute(file.AsSpan(0, file.Length - 4));
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(file.Length - 4), crc);
        System.IO.File.WriteAllBytes(path, file);
    }

    private static void WriteUtf8(System.IO.Stream stream, string value)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        WriteInt32(stream, bytes.Length);
        stream.Write(bytes);
    }

    private static void WriteInt32(System.IO.Stream stream, int value)
    {
        Span<byte> bytes = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
        stream.Write(bytes);
    }

    private static void WriteInt64(System.IO.Stream stream, long value)
    {
        Span<byte> bytes = stackalloc byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(bytes, value);
        stream.Write(bytes);
    }

    private static void WriteUInt32(System.IO.Stream stream, uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
        stream.Write(bytes);
    }

    private static void WriteUInt64(System.IO.Stream stream, ulong value)
    {
        Span<byte> bytes = stackalloc byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(bytes, value);
        stream.Write(bytes);
    }
}
