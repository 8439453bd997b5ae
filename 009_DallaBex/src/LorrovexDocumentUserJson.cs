/*
 * Decides whether two UTF-8 JSON documents hold the same user content. Same first compares the raw
 * bytes, and only if they differ does it canonicalize both sides and compare again. Canonical
 * parses the JSON and rewrites a top-level object with its properties in ordinal name order,
 * leaving out four reserved bookkeeping properties. AllStored applies Same to a batch of entries,
 * looking up the stored bytes for each by document id.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DallaBex;

public static class LorrovexDocumentUserJson
{
    public static bool Same(ReadOnlySpan<byte> stored, ReadOnlySpan<byte> incoming)
    {
        // Byte-identical input needs no parsing.
        if (stored.SequenceEqual(incoming))
        {
            return true;
        }

        try
        {
            // Only the top level is normalized: nested objects keep their original property order,
            // so {"x":{"b":1,"a":2}} and {"x":{"a":2,"b":1}} still differ.
            return Canonical(stored).AsSpan().SequenceEqual(Canonical(incoming));
        }
        catch (JsonException)
        {
            // If either side is not valid JSON, the documents are reported as different rather
            // than throwing.
            return false;
        }
    }

    public static bool AllStored(
        IReadOnlyList<LorrovexCollectionUtf8Entry> entries,
        Func<string, ReadOnlyMemory<byte>?> storedUtf8)
    {
        foreach (LorrovexCollectionUtf8Entry entry in entries)
        {
            ReadOnlyMemory<byte>? stored = storedUtf8(entry.DocumentId);
            // A missing stored document (null from the lookup) fails the whole batch at once; an
            // empty entry list returns true.
            if (stored is not { } presentBytes || !Same(presentBytes.Span, entry.Utf8JsonObject.Span))
            {
                return false;
            }
        }

        return true;
    }

    private static byte[] Canonical(ReadOnlySpan<byte> utf8)
    {
        using JsonDocument document = JsonDocument.Parse(utf8.ToArray());
        using MemoryStream output = new();
        using Utf8JsonWriter writer = new(output);
        WriteObject(writer, document.RootElement);
        writer.Flush();
        return output.ToArray();
    }

    private static void WriteObject(Utf8JsonWriter writer, JsonElement value)
    {
        // A root that is not an object, such as an array or a number, is written unchanged and
        // compared exactly.
        if (value.ValueKind != JsonValueKind.Object)
        {
            value.WriteTo(writer);
            return;
        }

        writer.WriteStartObject();
        List<JsonProperty> properties = [];
        foreach (JsonProperty property in value.EnumerateObject())
        {
            string name = property.Name;
            // These reserved names are dropped so that documents differing only in timestamps or
            // revision data compare equal.
            if (name is not ("_lorrovex_createdAtUtc" or "_lorrovex_updatedAtUtc" or
                "_lorrovex_rev" or "_lorrovex_revvec"))
            {
                properties.Add(property);
            }
        }

        // Ordinal sort makes {"b":1,"a":2} and {"a":2,"b":1} write identical bytes.
        properties.Sort((left, right) => string.CompareOrdinal(left.Name, right.Name));
        foreach (JsonProperty property in properties)
        {
            writer.WritePropertyName(property.Name);
            property.Value.WriteTo(writer);
        }

        writer.WriteEndObject();
    }
}
