/*
 * Adds or refreshes audit timestamps and revision fields in a JSON object document and returns the
 * rewritten UTF-8 bytes. EnrichUtf8 chooses the createdAt value from the incoming document, the
 * current instant on insert, or the stored document on update. It chooses an updatedAt value,
 * copies every other property in its original order, and writes both timestamps at the end.
 * StampUpdatedAtUtf8 only refreshes updatedAt and keeps it in place when present, and
 * EnrichJsonElement runs EnrichUtf8 on a JsonElement. StampRevisionUtf8 drops any caller-supplied
 * revision fields, writes the next integer revision, and writes a per-replica clock vector merged
 * from the incoming and stored documents.
 */
using System.Buffers;
using System.Globalization;
using System.Text.Json;

namespace DallaBex;

/// <summary>
/// Injects audit metadata (_lorrovex_createdAtUtc, _lorrovex_updatedAtUtc) into JSON object documents.
/// On updates without an incoming createdAt, the existing document's value is carried over.
/// </summary>
internal static class LorrovexDocumentMetadataEnricher
{
    /// <summary>
    /// Malformed JSON fails in JsonDocument.Parse, and a valid non-object root throws
    /// InvalidArgument. The span is copied to an array because JsonDocument.Parse takes memory, not
    /// a span.
    /// </summary>
    internal static byte[] EnrichUtf8(
        ReadOnlySpan<byte> incomingUtf8,
        bool isInsert,
        DateTimeOffset nowUtc,
        ReadOnlySpan<byte> existingUtf8 = default)
    {
        using JsonDocument document = JsonDocument.Parse(incomingUtf8.ToArray());
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Document must be a JSON object.");
        }

        // These lookups only capture the incoming values. The properties themselves are skipped in
        // the copy loop and written again after it.
        bool hasCreatedAt = document.RootElement.TryGetProperty("_lorrovex_createdAtUtc", out JsonElement incomingCreated);
        bool hasUpdatedAt = document.RootElement.TryGetProperty("_lorrovex_updatedAtUtc", out JsonElement incomingUpdated);

        string? existingCreatedAt = null;
        // The stored document is read only on update with non-empty bytes, so on insert a passed
        // existingUtf8 is ignored.
        if (!isInsert && !existingUtf8.IsEmpty)
        {
            using JsonDocument existing = JsonDocument.Parse(existingUtf8.ToArray());
            if (existing.RootElement.TryGetProperty("_lorrovex_createdAtUtc", out JsonElement prevCreated) &&
                prevCreated.ValueKind == JsonValueKind.String)
            {
                existingCreatedAt = prevCreated.GetString();
            }
        }

        // One string is shared by createdAt on insert and by updatedAt, so on insert both fields
        // hold identical text.
        string nowCanonical = FormatUtcInstant(nowUtc);
        // An incoming non-null createdAt always wins. On update without one, the value comes from the
        // existing document, and stays null if that has none or is not a string.
        string createdToWrite = hasCreatedAt && incomingCreated.ValueKind != JsonValueKind.Null
            ? incomingCreated.GetString()!
            : isInsert ? nowCanonical : existingCreatedAt!;

        // A JSON null updatedAt falls back to now. A number or other non-string value makes
        // GetString throw InvalidOperationException, and the same applies to a non-null non-string
        // createdAt.
        string updatedToWrite = hasUpdatedAt
            ? incomingUpdated.GetString() ?? nowCanonical
            : nowCanonical;

        using MemoryStream stream = new();
        using (Utf8JsonWriter writer = new(stream))
        {
            writer.WriteStartObject();
            // Skipping both metadata names means each occurrence, including duplicates, is
            // dropped, so the output holds each field at most once, after all other properties.
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                if (string.Equals(property.Name, "_lorrovex_createdAtUtc", StringComparison.Ordinal))
                {
                    continue;
                }

                if (string.Equals(property.Name, "_lorrovex_updatedAtUtc", StringComparison.Ordinal))
                {
                    continue;
                }

                writer.WritePropertyName(property.Name);
                property.Value.WriteTo(writer);
            }

            // On an update whose stored document has no string createdAt, the field is left out
            // entirely rather than written as null.
            if (createdToWrite is not null)
            {
                writer.WriteString("_lorrovex_createdAtUtc", createdToWrite);
            }

            writer.WriteString("_lorrovex_updatedAtUtc", updatedToWrite);
            writer.WriteEndObject();
            // The using block disposes the writer before stream.ToArray runs, so the stream
            // already holds the complete object.
            writer.Flush();
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Rewrites only updatedAt: each occurrence keeps its position with the new value, and if none
    /// exists the field is appended last. createdAt and all other properties pass through
    /// unchanged.
    /// </summary>
    internal static byte[] StampUpdatedAtUtf8(ReadOnlySpan<byte> utf8Object, DateTimeOffset nowUtc)
    {
        using JsonDocument document = JsonDocument.Parse(utf8Object.ToArray());
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Document must be a JSON object.");
        }

        string now = FormatUtcInstant(nowUtc);
        using MemoryStream stream = new();
        using Utf8JsonWriter writer = new(stream);
        writer.WriteStartObject();
        bool wroteUpdated = false;
        foreach (JsonProperty property in document.RootElement.EnumerateObject())
        {
            if (string.Equals(property.Name, "_lorrovex_updatedAtUtc", StringComparison.Ordinal))
            {
                writer.WriteString("_lorrovex_updatedAtUtc", now);
                wroteUpdated = true;
            }
            else
            {
                writer.WritePropertyName(property.Name);
                property.Value.WriteTo(writer);
            }
        }

        if (!wroteUpdated)
        {
            writer.WriteString("_lorrovex_updatedAtUtc", now);
        }

        writer.WriteEndObject();
        // The writer is a using declaration that is disposed only after the return, so without
        // this Flush stream.ToArray could miss buffered bytes.
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Serializes the element to UTF-8, enriches it, and parses the result back, with the same
    /// rules and exceptions as EnrichUtf8.
    /// </summary>
    internal static JsonElement EnrichJsonElement(
        JsonElement document,
        bool isInsert,
        DateTimeOffset nowUtc,
        ReadOnlySpan<byte> existingUtf8 = default)
    {
        byte[] incoming = JsonSerializer.SerializeToUtf8Bytes(document);
        byte[] enriched = EnrichUtf8(incoming, isInsert, nowUtc, existingUtf8);
        using JsonDocument parsed = JsonDocument.Parse(enriched);
        // Clone detaches the element from the JsonDocument, which is disposed when this method
        // returns.
        return parsed.RootElement.Clone();
    }

    /// <summary>
    /// Builds the per-key maximum from the incoming vector, then from the stored one, and then
    /// overwrites this replica's entry with localClock. Example: incoming {a:3}, stored {a:5,b:2},
    /// replica a, clock 7 gives a=3, then 5, b=2, then a=7.
    /// </summary>
    private static void WriteMergedRevisionVector(Utf8JsonWriter writer, JsonElement incoming, ReadOnlySpan<byte> existingUtf8, string replicaId, long localClock)
    {
        Dictionary<string, long> clocks = new(StringComparer.Ordinal);
        MergeRevisionVectorObject(clocks, incoming);

        if (!existingUtf8.IsEmpty)
        {
            using JsonDocument existing = JsonDocument.Parse(existingUtf8.ToArray());
            MergeRevisionVectorObject(clocks, existing.RootElement);
        }

        string stampReplica = string.IsNullOrWhiteSpace(replicaId) ? "local" : replicaId;
        // Plain assignment, not a maximum, so a merged value of 9 is replaced by a localClock of
        // 4.
        clocks[stampReplica] = localClock;

        writer.WriteStartObject();
        foreach (KeyValuePair<string, long> pair in clocks)
        {
            writer.WriteNumber(pair.Key, pair.Value);
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// Non-object roots, a missing vector and a non-object vector add nothing. Entries that are not
    /// Int64 integers, such as 1.5 or 1e30, are skipped. For each ordinal key the larger clock
    /// wins.
    /// </summary>
    private static void MergeRevisionVectorObject(Dictionary<string, long> clocks, JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("_lorrovex_revvec", out JsonElement vector) ||
            vector.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (JsonProperty property in vector.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.Number || !property.Value.TryGetInt64(out long clock))
            {
                continue;
            }

            if (!clocks.TryGetValue(property.Name, out long existing) || clock > existing)
            {
                clocks[property.Name] = clock;
            }
        }
    }

    /// <summary>
    /// The round-trip "o" pattern keeps the offset of the passed instant. No conversion to UTC
    /// happens here.
    /// </summary>
    internal static string FormatUtcInstant(DateTimeOffset instant)
        => instant.ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// Sets _lorrovex_rev to the existing revision plus one, or to 1 on insert or when no readable
    /// revision exists. Incoming rev fields are dropped so the caller cannot set them.
    /// </summary>
    internal static byte[] StampRevisionUtf8(
        ReadOnlySpan<byte> utf8Object,
        bool isInsert,
        ReadOnlySpan<byte> existingUtf8,
        string replicaId = "local")
    {
        // Revision 1 is used on insert, on empty stored bytes, or when no Int64 revision can be
        // read. Otherwise a stored 41 becomes 42.
        long nextRev = 1;
        if (!isInsert && !existingUtf8.IsEmpty &&
            LorrovexUtf8JsonFieldAccess.TryReadInt64(existingUtf8, "_lorrovex_rev", out long existingRev))
        {
            nextRev = existingRev + 1;
        }

        using JsonDocument incomingDocument = JsonDocument.Parse(utf8Object.ToArray());
        using MemoryStream stream = new();
        using Utf8JsonWriter writer = new(stream);
        writer.WriteStartObject();

        // There is no object check here, so a non-object root makes EnumerateObject throw
        // InvalidOperationException.
        foreach (JsonProperty property in incomingDocument.RootElement.EnumerateObject())
        {
            if (string.Equals(property.Name, "_lorrovex_rev", StringComparison.Ordinal) ||
                string.Equals(property.Name, "_lorrovex_revvec", StringComparison.Ordinal))
            {
                continue;
            }

            writer.WritePropertyName(property.Name);
            property.Value.WriteTo(writer);
        }

        writer.WriteNumber("_lorrovex_rev", nextRev);
        writer.WritePropertyName("_lorrovex_revvec");
        // The merge reads the incoming root directly, so an incoming vector still contributes its
        // clocks even though its property was dropped from the output above.
        WriteMergedRevisionVector(writer, incomingDocument.RootElement, existingUtf8, replicaId, nextRev);

        writer.WriteEndObject();
        writer.Flush();
        return stream.ToArray();
    }
}
