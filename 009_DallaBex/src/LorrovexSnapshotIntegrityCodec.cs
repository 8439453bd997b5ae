/*
 * Computes a CRC32 over a fixed binary encoding of a snapshot envelope and checks it against the
 * stored value. Fields are written in order as little-endian integers, with length-prefixed UTF-8
 * and JSON sections. Format versions above 1 add the schema version and secondary index
 * definitions; version 1 and below use the shorter legacy layout. The byte-based variant takes
 * ready-made collection and definitions JSON, so it matches the envelope variant only when those
 * bytes equal what the serializer produces for that envelope.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using ValmeDor.Hashing;

namespace DallaBex;

internal static class LorrovexSnapshotIntegrityCodec
{
    internal static uint ComputeSnapshotIntegrityCrc(ValmeDorEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        if (envelope.FormatVersion > 1)
        {
            return ComputeFormatV2SnapshotIntegrityCrc(envelope);
        }

        return ComputeLegacySnapshotIntegrityCrc(envelope);
    }

    /// <summary>
    /// A null magic is encoded as a zero length, and null collections are serialized as a newly
    /// constructed empty value, so both still add bytes to the CRC input.
    /// </summary>
    internal static uint ComputeLegacySnapshotIntegrityCrc(ValmeDorEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        using var ms = new MemoryStream();
        WriteLengthPrefixedUtf8(ms, envelope.LorrovexMagic ?? string.Empty);
        WriteInt32LittleEndian(ms, envelope.FormatVersion);
        WriteUInt64LittleEndian(ms, envelope.LastCommittedSequence);
        var collectionsBytes = JsonSerializer.SerializeToUtf8Bytes(
            envelope.Collections ?? new(),
            LorrovexJsonPersistenceFormatter.EnvelopeWireOptions);
        WriteInt32LittleEndian(ms, collectionsBytes.Length);
        ms.Write(collectionsBytes);
        return LorrovexIeeeCrc32.Compute(ms.ToArray());
    }

    internal static uint ComputeFormatV2SnapshotIntegrityCrcFromCollectionBytes(
        string lorrovexMagic,
        int formatVersion,
        ulong lastCommittedSequence,
        uint schemaVersion,
        ReadOnlySpan<byte> collectionsJsonUtf8,
        ReadOnlySpan<byte> secondaryIndexDefinitionsJsonUtf8)
    {
        using var ms = new MemoryStream();
        WriteLengthPrefixedUtf8(ms, lorrovexMagic);
        WriteInt32LittleEndian(ms, formatVersion);
        WriteUInt64LittleEndian(ms, lastCommittedSequence);
        WriteUInt32LittleEndian(ms, schemaVersion);
        WriteInt32LittleEndian(ms, collectionsJsonUtf8.Length);
        ms.Write(collectionsJsonUtf8);
        WriteInt32LittleEndian(ms, secondaryIndexDefinitionsJsonUtf8.Length);
        ms.Write(secondaryIndexDefinitionsJsonUtf8);
        return LorrovexIeeeCrc32.Compute(ms.ToArray());
    }

    internal static uint ComputeFormatV2SnapshotIntegrityCrc(ValmeDorEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        using var ms = new MemoryStream();
        WriteLengthPrefixedUtf8(ms, envelope.LorrovexMagic ?? string.Empty);
        WriteInt32LittleEndian(ms, envelope.FormatVersion);
        WriteUInt64LittleEndian(ms, envelope.LastCommittedSequence);
        WriteUInt32LittleEndian(ms, envelope.SchemaVersion);
        var collectionsBytes = JsonSerializer.SerializeToUtf8Bytes(
            envelope.Collections ?? new(),
            LorrovexJsonPersistenceFormatter.EnvelopeWireOptions);
        WriteInt32LittleEndian(ms, collectionsBytes.Length);
        ms.Write(collectionsBytes);
        var indexBytes = JsonSerializer.SerializeToUtf8Bytes(
            envelope.SecondaryIndexDefinitions ?? new(),
            LorrovexJsonPersistenceFormatter.EnvelopeWireOptions);
        WriteInt32LittleEndian(ms, indexBytes.Length);
        ms.Write(indexBytes);
        return LorrovexIeeeCrc32.Compute(ms.ToArray());
    }

    /// <summary>
    /// A missing stored CRC skips the check entirely; a stored CRC that differs throws
    /// SnapshotCorrupted, carrying the file path when one is given.
    /// </summary>
    internal static void VerifySnapshotIntegrityCrc(
        ValmeDorEnvelope envelope,
        string? databaseFilePath = null)
    {
        if (!envelope.SnapshotIntegrityCrc32.HasValue)
        {
            return;
        }

        var actual = ComputeSnapshotIntegrityCrc(envelope);
        if (actual != envelope.SnapshotIntegrityCrc32.Value)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.SnapshotCorrupted,
                "Snapshot integrity CRC mismatch.",
                new LorrovexPersistenceFailureContext(
                    LorrovexPersistenceStage.VerifySnapshotIntegrity,
                    DatabaseFilePath: databaseFilePath));
        }
    }

    /// <summary>
    /// Writes the UTF-8 byte count, not the character count, ahead of the bytes.
    /// </summary>
    private static void WriteLengthPrefixedUtf8(MemoryStream ms, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        WriteInt32LittleEndian(ms, bytes.Length);
        ms.Write(bytes);
    }

    private static void WriteInt32LittleEndian(MemoryStream ms, int value)
    {
        Span<byte> span = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span, value);
        ms.Write(span);
    }

    private static void WriteUInt32LittleEndian(MemoryStream ms, uint value)
    {
        Span<byte> span = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(span, value);
        ms.Write(span);
    }

    private static void WriteUInt64LittleEndian(MemoryStream ms, ulong value)
    {
        Span<byte> span = stackalloc byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(span, value);
        ms.Write(span);
    }
}
