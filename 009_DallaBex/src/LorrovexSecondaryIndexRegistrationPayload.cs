/*
 * Converts a definition to registration bytes and back. A plain equality definition with no
 * partial filter encodes as an empty array. Every other definition becomes a compact JSON object
 * that holds only the properties that are set. Decode takes the collection and field names from
 * the caller because the payload never carries them. An empty payload therefore round-trips to a
 * definition whose null Kind still reads as equality.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;

namespace DallaBex;

/// <summary>
/// Registration payload: v1 equality definitions use empty payload; equality extensions and
/// typed int64 definitions encode canonical JSON on the control sidecar without a wire version bump.
/// </summary>
internal static class LorrovexSecondaryIndexRegistrationPayload
{
    /// <summary>Empty payload is equality-only v1; do not send an int64 def with empty payload.</summary>
    internal static byte[] Encode(LorrovexSecondaryIndexDefinitionWire def)
    {
        // Both partial properties must be empty for the shortcut; an equality definition with a
        // partial filter falls through and is written as JSON.
        if (LorrovexSecondaryIndexDefinitionWire.IsEquality(def)
            && string.IsNullOrEmpty(def.PartialEqualField)
            && string.IsNullOrEmpty(def.PartialEqualCanonical))
        {
            return Array.Empty<byte>();
        }

        using var ms = new MemoryStream();
        using var writer = new Utf8JsonWriter(ms);
        writer.WriteStartObject();
        // Kind is written whenever it is non-empty, including an explicit "equality" for
        // partial-equal definitions.
        if (!string.IsNullOrEmpty(def.Kind))
        {
            writer.WriteString("kind", def.Kind);
        }

        if (!string.IsNullOrEmpty(def.SortFieldName))
        {
            writer.WriteString("sortField", def.SortFieldName);
        }

        // Only true is written; an absent key decodes to the default false.
        if (def.SortDescending)
        {
            writer.WriteBoolean("sortDescending", true);
        }

        if (!string.IsNullOrEmpty(def.PartialEqualField))
        {
            writer.WriteString("partialField", def.PartialEqualField);
        }

        if (!string.IsNullOrEmpty(def.PartialEqualCanonical))
        {
            writer.WriteString("partialCanonical", def.PartialEqualCanonical);
        }

        writer.WriteEndObject();
        // Disposing the writer flushes its buffered bytes into the stream, so it must happen
        // before ToArray. The later using-dispose has nothing left to do.
        writer.Dispose();
        return ms.ToArray();
    }

    internal static LorrovexSecondaryIndexDefinitionWire Decode(
        string collectionName,
        string fieldName,
        ReadOnlyMemory<byte> payload)
    {
        var def = new LorrovexSecondaryIndexDefinitionWire
        {
            CollectionName = collectionName,
            FieldName = fieldName,
        };

        if (payload.IsEmpty)
        {
            return def;
        }

        // A malformed non-empty payload makes Parse throw. Keys that are missing, unknown or of
        // the wrong JSON type are ignored, and their properties keep their defaults.
        using var doc = JsonDocument.Parse(payload);
        var root = doc.RootElement;
        if (root.TryGetProperty("kind", out var kind) && kind.ValueKind == JsonValueKind.String)
        {
            def.Kind = kind.GetString();
        }

        if (root.TryGetProperty("sortField", out var sortField) && sortField.ValueKind == JsonValueKind.String)
        {
            def.SortFieldName = sortField.GetString();
        }

        if (root.TryGetProperty("sortDescending", out var sortDescending)
            && sortDescending.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            def.SortDescending = sortDescending.GetBoolean();
        }

        if (root.TryGetProperty("partialField", out var partialField) && partialField.ValueKind == JsonValueKind.String)
        {
            def.PartialEqualField = partialField.GetString();
        }

        if (root.TryGetProperty("partialCanonical", out var partialCanon) && partialCanon.ValueKind == JsonValueKind.String)
        {
            def.PartialEqualCanonical = partialCanon.GetString();
        }

        return def;
    }
}
