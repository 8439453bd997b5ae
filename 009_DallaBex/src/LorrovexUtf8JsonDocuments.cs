/*
 * Parses UTF-8 JSON and returns a clone of the root element, so the element stays usable after the
 * JsonDocument is disposed; TryParseObject returns null without parsing when found is false.
 */
using System;
using System.Text.Json;

namespace DallaBex;

internal static class LorrovexUtf8JsonDocuments
{
    internal static JsonElement? TryParseObject(bool found, ReadOnlyMemory<byte> utf8JsonObject) =>
        found ? ParseClone(utf8JsonObject) : null;

    internal static JsonElement ParseClone(ReadOnlyMemory<byte> utf8JsonObject)
    {
        using var document = JsonDocument.Parse(utf8JsonObject);
        return document.RootElement.Clone();
    }

    internal static JsonElement ParseClone(byte[] utf8JsonObject)
    {
        using var document = JsonDocument.Parse(utf8JsonObject);
        return document.RootElement.Clone();
    }
}
