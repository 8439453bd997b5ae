/*
 * Supplies guard checks that turn a presence flag and stored JSON bytes into persistence
 * exceptions. Callers pass whether the document exists, and the guards map that to already-exists
 * or not-found errors. Field checks run only after the presence check passes.
 */
using System;
using System.Text.Json;

namespace DallaBex;

internal static class LorrovexStoredField
{
    public static void ThrowIfPresent(bool present, string documentId)
    {
        if (!present)
        {
            return;
        }

        throw new LorrovexPersistenceException(
            LorrovexPersistenceErrorCode.DocumentAlreadyExists,
            $"Document '{documentId}' already exists.");
    }

    public static void ThrowIfAbsent(bool present, string documentId)
    {
        if (present)
        {
            return;
        }

        throw new LorrovexPersistenceException(
            LorrovexPersistenceErrorCode.DocumentNotFound,
            $"Document '{documentId}' not found.");
    }

    /// <summary>
    /// The located callback decides whether the field exists in the expected form. The expectation
    /// text is only spliced into the message; for example, "an integer" gives "Field 'n' must exist
    /// as an integer."
    /// </summary>
    public static void ThrowUnlessField(
        bool present,
        ReadOnlySpan<byte> stored,
        string documentId,
        string fieldName,
        Func<ReadOnlySpan<byte>, bool> located,
        string expectation)
    {
        ThrowIfAbsent(present, documentId);
        if (located(stored))
        {
            return;
        }

        throw new LorrovexPersistenceException(
            LorrovexPersistenceErrorCode.InvalidArgument,
            $"Field '{fieldName}' must exist as {expectation}.");
    }

    public static void ThrowIfUnsetWouldFail(bool present, ReadOnlySpan<byte> stored, string documentId, string fieldName)
    {
        ThrowIfAbsent(present, documentId);
        // Field names containing a dot return here without inspecting the payload.
        if (fieldName.Contains('.', StringComparison.Ordinal))
        {
            return;
        }

        // Only JsonException is caught, so a payload that fails to parse passes this check without
        // an error.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(stored.ToArray());
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new LorrovexPersistenceException(
                    LorrovexPersistenceErrorCode.InvalidArgument,
                    "Document must be a JSON object.");
            }

            // TryGetProperty matches the name case-sensitively and looks only at top-level
            // properties.
            if (!doc.RootElement.TryGetProperty(fieldName, out root))
            {
                throw new LorrovexPersistenceException(
                    LorrovexPersistenceErrorCode.InvalidArgument,
                    $"Field '{fieldName}' was not found.");
            }
        }
        catch (JsonException)
        {
        }
    }
}
