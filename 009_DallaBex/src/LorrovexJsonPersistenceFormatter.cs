/*
 * Converts an in-memory database state to snapshot bytes and back. Serialize delegates to the
 * UTF-8 snapshot builder. Deserialize parses a JSON envelope and then checks, in order, that it is
 * non-null, carries the magic "MISH", has format version 1 or 2, and passes the integrity CRC
 * check. Only then does it build the state from the envelope. Each failed check throws a
 * persistence exception tagged with the envelope stage and the database path, if one was given.
 */
using System.Text.Json;
using DallaBex.IO;

namespace DallaBex;

internal static class LorrovexJsonPersistenceFormatter
{
    /// <summary>
    /// With no naming policy, JSON property names must match the C# property names exactly.
    /// </summary>
    internal static readonly JsonSerializerOptions EnvelopeWireOptions =
        new() { WriteIndented = false, PropertyNamingPolicy = null };

    public static byte[] Serialize(LorrovexInMemoryDatabaseState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        return LorrovexSnapshotUtf8Builder.Serialize(state);
    }

    public static LorrovexInMemoryDatabaseState Deserialize(
        ReadOnlySpan<byte> utf8Bytes,
        string? databaseFilePath = null)
    {
        var wireNullable = JsonSerializer.Deserialize<ValmeDorEnvelope>(utf8Bytes, EnvelopeWireOptions);

        if (wireNullable is null)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.SnapshotDeserializationFailed,
                "Envelope deserialized to null.",
                new LorrovexPersistenceFailureContext(
                    LorrovexPersistenceStage.DeserializeSnapshotEnvelope,
                    databaseFilePath));
        }

        var wire = wireNullable;

        if (!string.Equals(wire.LorrovexMagic, "MISH", StringComparison.Ordinal))
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.SnapshotDeserializationFailed,
                "Invalid or missing lorrovexMagic.",
                new LorrovexPersistenceFailureContext(
                    LorrovexPersistenceStage.DeserializeSnapshotEnvelope,
                    databaseFilePath));
        }

        // An unknown version is reported as UnsupportedFormatVersion rather than
        // SnapshotDeserializationFailed, which keeps it apart from a bad magic.
        if (wire.FormatVersion is not (1 or 2))
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.UnsupportedFormatVersion,
                $"Unsupported formatVersion: {wire.FormatVersion}.",
                new LorrovexPersistenceFailureContext(
                    LorrovexPersistenceStage.DeserializeSnapshotEnvelope,
                    databaseFilePath));
        }

        // The CRC is checked only after the magic and version have been accepted.
        LorrovexSnapshotIntegrityCodec.VerifySnapshotIntegrityCrc(wire, databaseFilePath);

        return LorrovexInMemoryDatabaseState.FromEnvelope(wire);
    }
}
