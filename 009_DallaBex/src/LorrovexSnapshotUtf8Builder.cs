/*
 * Writes a format version 2 JSON envelope for a database state. The collection and definition JSON
 * are each built once as UTF-8 bytes, passed to the integrity codec's byte-based CRC and then
 * embedded raw, so the stored CRC covers exactly the bytes in the output. The CRC property is
 * written last, after the sections it covers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace DallaBex;

internal static class LorrovexSnapshotUtf8Builder
{
    private static readonly JsonSerializerOptions EnvelopeWireOptions =
        LorrovexJsonPersistenceFormatter.EnvelopeWireOptions;

    public static byte[] Serialize(LorrovexInMemoryDatabaseState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var collectionsJson = BuildCollectionsJson(state);
        // Only the collection and field names are copied into the wire definitions.
        var secondaryIndexDefinitions = new List<LorrovexSecondaryIndexDefinitionWire>();
        foreach (var def in state.SecondaryIndexDefinitions)
        {
            secondaryIndexDefinitions.Add(new LorrovexSecondaryIndexDefinitionWire
            {
                CollectionName = def.CollectionName,
                FieldName = def.FieldName
            });
        }

        var secondaryJson = JsonSerializer.SerializeToUtf8Bytes(secondaryIndexDefinitions, EnvelopeWireOptions);
        // The magic and version passed here must equal the values written into the envelope below,
        // or a recomputation from the envelope fields will not match the stored CRC.
        var crc = LorrovexSnapshotIntegrityCodec.ComputeFormatV2SnapshotIntegrityCrcFromCollectionBytes(
            "MISH",
            2,
            state.LastCommittedSequence,
            state.SchemaVersion,
            collectionsJson,
            secondaryJson);

        using var output = new MemoryStream();
        using var writer = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = false });
        writer.WriteStartObject();
        writer.WriteString("LorrovexMagic", "MISH");
        writer.WriteNumber("FormatVersion", 2);
        writer.WriteNumber("LastCommittedSequence", state.LastCommittedSequence);
        writer.WriteNumber("SchemaVersion", state.SchemaVersion);
        writer.WritePropertyName("SecondaryIndexDefinitions");
        writer.WriteRawValue(secondaryJson);
        writer.WritePropertyName("Collections");
        writer.WriteRawValue(collectionsJson);
        writer.WriteNumber("SnapshotIntegrityCrc32", crc);
        writer.WriteEndObject();
        writer.Flush();
        return output.ToArray();
    }

    /// <summary>
    /// Produces one JSON object per merged collection name, mapping document ids to their raw
    /// payloads; ids whose lookup returns null are left out. WriteRawValue validates each payload
    /// as JSON by default, so a malformed payload throws.
    /// </summary>
    internal static byte[] BuildCollectionsJson(LorrovexInMemoryDatabaseState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        using var output = new MemoryStream();
        using var jsonWriter = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = false });
        jsonWriter.WriteStartObject();
        foreach (var collection in state.EnumerateCollectionNamesMerged())
        {
            jsonWriter.WritePropertyName(collection);
            jsonWriter.WriteStartObject();
            foreach (var documentId in state.EnumerateDocumentIdsMerged(collection))
            {
                var stored = state.TryGetDocument(collection, documentId);
                if (stored != null)
                {
                    jsonWriter.WritePropertyName(documentId);
                    jsonWriter.WriteRawValue(stored.Utf8Payload);
                }
            }

            jsonWriter.WriteEndObject();
        }

        jsonWriter.WriteEndObject();
        jsonWriter.Flush();
        return output.ToArray();
    }
}
