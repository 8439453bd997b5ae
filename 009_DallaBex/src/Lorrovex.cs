/*
 * Replays captured mutations into an in-memory database state by switching on each operation's
 * kind and handing it to document, field, secondary-index or schema-version mutators. An operation
 * carries either a binary UTF-8 payload or a parsed JSON payload. For upsert, increment and
 * set-bool, a non-empty binary payload wins and the JSON form is the fallback. Set-int64,
 * set-string, unset and index registration read only the binary payload. Bad or unexpected input
 * is raised as a persistence exception with the internal-invariant code. State is changed in
 * place, and increments and deletes depend on earlier writes, so the order of Apply calls decides
 * the result.
 */
namespace DallaBex
{
    /// <summary>
    /// Represents one deterministic engine mutation captured for replay.
    /// </summary>
    public readonly record struct LorrovexWriteOperation(
        LorrovexWriteOperationKind Kind,
        string CollectionName,
        string DocumentId,
        System.Text.Json.JsonElement? Payload = null,
        System.ReadOnlyMemory<byte> Utf8Payload = default);

    /// <summary>
    /// Replay and snapshot-load mutations.
    /// </summary>
    internal static class LorrovexWriteOperationApplier
    {
        /// <summary>
        /// Applies one wire operation as a restore/replay mutation.
        /// </summary>
        public static void Apply(
            LorrovexWriteOperation operation,
            LorrovexInMemoryDatabaseState state)
        {
            // Each handled case returns right after applying. Any kind without a case, including a
            // numeric value outside the enum, reaches default and throws.
            switch (operation.Kind)
            {
                case LorrovexWriteOperationKind.Upsert:
                    // A non-empty binary payload takes precedence, so Payload is ignored when both
                    // forms are set.
                    if (!operation.Utf8Payload.IsEmpty)
                    {
                        LorrovexDocumentPlaceMutations.UpsertUtf8(
                            state,
                            operation.CollectionName,
                            operation.DocumentId,
                            operation.Utf8Payload,
                            true,
                            true,
                            false);
                        return;
                    }

                    // Reached only when the binary payload is empty. An upsert carrying neither
                    // form is rejected rather than treated as an empty document.
                    if (!operation.Payload.HasValue)
                    {
                        throw new LorrovexPersistenceException(
                            LorrovexPersistenceErrorCode.InternalInvariant,
                            "Upsert requires a payload.");
                    }

                    LorrovexDocumentPlaceMutations.Upsert(
                        state,
                        operation.CollectionName,
                        operation.DocumentId,
                        operation.Payload.Value);
                    return;

                // Delete uses only the collection name and document id; any payload on the
                // operation is ignored.
                case LorrovexWriteOperationKind.Delete:
                    LorrovexDocumentDeleteMutations.Delete(
                        state,
                        operation.CollectionName,
                        operation.DocumentId);
                    return;

                case LorrovexWriteOperationKind.IncrementInt64Field:
                    ApplyIncrement(operation, state);
                    return;

                case LorrovexWriteOperationKind.SetBoolField:
                    ApplySetBool(operation, state);
                    return;

                case LorrovexWriteOperationKind.SetInt64Field:
                    ApplySetInt64(operation, state);
                    return;

                case LorrovexWriteOperationKind.SetStringField:
                    ApplySetString(operation, state);
                    return;

                case LorrovexWriteOperationKind.UnsetField:
                    ApplyUnset(operation, state);
                    return;

                case LorrovexWriteOperationKind.RegisterSecondaryIndex:
                    ApplyRegisterSecondaryIndex(operation, state);
                    return;

                case LorrovexWriteOperationKind.SchemaVersionBump:
                    // This kind carries its value in DocumentId instead of a payload, so either
                    // payload form being present is an error.
                    if (operation.Payload.HasValue || !operation.Utf8Payload.IsEmpty)
                    {
                        throw new LorrovexPersistenceException(
                            LorrovexPersistenceErrorCode.InternalInvariant,
                            "SchemaVersionBump must not carry a payload.");
                    }

                    // The version is parsed as invariant-culture text, so "3" sets SchemaVersion
                    // to 3. Text such as "-1", "abc" or anything above 4294967295 makes uint.Parse
                    // throw, leaving SchemaVersion unchanged.
                    state.SchemaVersion = uint.Parse(
                        operation.DocumentId,
                        System.Globalization.CultureInfo.InvariantCulture);
                    return;

                default:
                    throw new LorrovexPersistenceException(
                        LorrovexPersistenceErrorCode.InternalInvariant,
                        $"Unknown operation kind: {operation.Kind}.");
            }
        }

        /// <summary>
        /// Gets the field name and delta from the binary payload when present, otherwise from the
        /// JSON payload via ParsePatchPayload. ParsePatchPayload yields a name, an int64, a bool
        /// and a flag saying which value kind was parsed.
        /// </summary>
        private static void ApplyIncrement(
            LorrovexWriteOperation operation,
            LorrovexInMemoryDatabaseState state)
        {
            if (!operation.Utf8Payload.IsEmpty)
            {
                LorrovexBinaryJournalPatchPayload.DecodeIncrement(
                    operation.Utf8Payload,
                    out string fieldName,
                    out long delta);
                LorrovexDocumentFieldMutations.IncrementField(
                    state,
                    operation.CollectionName,
                    operation.DocumentId,
                    fieldName,
                    delta);
                return;
            }

            if (!operation.Payload.HasValue)
            {
                throw new LorrovexPersistenceException(
                    LorrovexPersistenceErrorCode.InternalInvariant,
                    "IncrementInt64Field requires a payload.");
            }

            LorrovexUtf8JsonFieldAccess.ParsePatchPayload(
                operation.Payload.Value,
                out string f,
                out long d,
                out _,
                out bool isBool);
            // A JSON patch that parsed as a boolean is refused, so only numeric patches reach
            // IncrementField.
            if (isBool)
            {
                throw new LorrovexPersistenceException(
                    LorrovexPersistenceErrorCode.InternalInvariant,
                    "IncrementInt64Field payload invalid.");
            }

            LorrovexDocumentFieldMutations.IncrementField(
                state,
                operation.CollectionName,
                operation.DocumentId,
                f,
                d);
        }

        /// <summary>
        /// Mirrors ApplyIncrement: binary payload first, then the JSON fallback, but here the
        /// parsed patch must be boolean.
        /// </summary>
        private static void ApplySetBool(
            LorrovexWriteOperation operation,
            LorrovexInMemoryDatabaseState state)
        {
            if (!operation.Utf8Payload.IsEmpty)
            {
                LorrovexBinaryJournalPatchPayload.DecodeSetBool(
                    operation.Utf8Payload,
                    out string fieldName,
                    out bool value);
                LorrovexDocumentFieldMutations.SetBoolField(
                    state,
                    operation.CollectionName,
                    operation.DocumentId,
                    fieldName,
                    value);
                return;
            }

            if (!operation.Payload.HasValue)
            {
                throw new LorrovexPersistenceException(
                    LorrovexPersistenceErrorCode.InternalInvariant,
                    "SetBoolField requires a payload.");
            }

            LorrovexUtf8JsonFieldAccess.ParsePatchPayload(
                operation.Payload.Value,
                out string name,
                out _,
                out bool b,
                out bool isBool);
            // The reverse of the increment check: a numeric JSON patch is refused for a set-bool
            // operation.
            if (!isBool)
            {
                throw new LorrovexPersistenceException(
                    LorrovexPersistenceErrorCode.InternalInvariant,
                    "SetBoolField payload invalid.");
            }

            LorrovexDocumentFieldMutations.SetBoolField(
                state,
                operation.CollectionName,
                operation.DocumentId,
                name,
                b);
        }

        /// <summary>
        /// No JSON fallback here. The binary payload is decoded unconditionally, so an operation
        /// carrying only Payload hands empty bytes to DecodeSetInt64.
        /// </summary>
        private static void ApplySetInt64(
            LorrovexWriteOperation operation,
            LorrovexInMemoryDatabaseState state)
        {
            LorrovexBinaryJournalPatchPayload.DecodeSetInt64(
                operation.Utf8Payload,
                out string fieldName,
                out long value);
            LorrovexDocumentFieldMutations.SetInt64Field(
                state,
                operation.CollectionName,
                operation.DocumentId,
                fieldName,
                value);
        }

        /// <summary>
        /// Like ApplySetInt64, this reads only the binary payload, decoding a field name and string
        /// value before setting the field.
        /// </summary>
        private static void ApplySetString(
            LorrovexWriteOperation operation,
            LorrovexInMemoryDatabaseState state)
        {
            LorrovexBinaryJournalPatchPayload.DecodeSetString(
                operation.Utf8Payload,
                out string fieldName,
                out string value);
            LorrovexDocumentFieldMutations.SetStringField(
                state,
                operation.CollectionName,
                operation.DocumentId,
                fieldName,
                value);
        }

        /// <summary>
        /// Reads only the binary payload, which supplies just the field name to remove from the
        /// document.
        /// </summary>
        private static void ApplyUnset(
            LorrovexWriteOperation operation,
            LorrovexInMemoryDatabaseState state)
        {
            LorrovexBinaryJournalPatchPayload.DecodeUnset(
                operation.Utf8Payload,
                out string fieldName);
            LorrovexDocumentFieldMutations.UnsetField(
                state,
                operation.CollectionName,
                operation.DocumentId,
                fieldName);
        }

        /// <summary>
        /// The decoder receives the operation's collection name and document id along with the
        /// bytes. The decoded definition must end up with a non-empty collection and field before
        /// it is stored.
        /// </summary>
        private static void ApplyRegisterSecondaryIndex(
            LorrovexWriteOperation operation,
            LorrovexInMemoryDatabaseState state)
        {
            LorrovexSecondaryIndexDefinitionWire definition =
                LorrovexSecondaryIndexRegistrationPayload.Decode(
                    operation.CollectionName,
                    operation.DocumentId,
                    operation.Utf8Payload);
            if (string.IsNullOrEmpty(definition.CollectionName) ||
                string.IsNullOrEmpty(definition.FieldName))
            {
                throw new LorrovexPersistenceException(
                    LorrovexPersistenceErrorCode.InternalInvariant,
                    "RegisterSecondaryIndex requires collection and field.");
            }

            // The definition list stays free of duplicates under the full key checked by
            // ContainsDefinition. Replaying the same registration twice adds nothing new.
            if (!ContainsDefinition(state.SecondaryIndexDefinitions, definition))
            {
                state.SecondaryIndexDefinitions.Add(definition.Clone());
            }

            // Materialization runs even when the definition was already listed, so a repeated
            // registration still reaches MaterializeDefinition.
            state.MaterializeDefinition(definition);
        }

        /// <summary>
        /// Entries first match on collection and field with ordinal comparison, then on kind, sort
        /// field and sort direction. A null and an empty Kind or SortFieldName count as equal. For
        /// example, the same collection and field with only SortDescending differing is not a
        /// match, so both definitions are kept.
        /// </summary>
        private static bool ContainsDefinition(
            System.Collections.Generic.List<LorrovexSecondaryIndexDefinitionWire> list,
            LorrovexSecondaryIndexDefinitionWire candidate)
        {
            foreach (LorrovexSecondaryIndexDefinitionWire item in list)
            {
                if (!string.Equals(item.CollectionName, candidate.CollectionName, System.StringComparison.Ordinal)
                    || !string.Equals(item.FieldName, candidate.FieldName, System.StringComparison.Ordinal))
                {
                    continue;
                }

                if (string.Equals(item.Kind ?? string.Empty, candidate.Kind ?? string.Empty, System.StringComparison.Ordinal)
                    && string.Equals(item.SortFieldName ?? string.Empty, candidate.SortFieldName ?? string.Empty, System.StringComparison.Ordinal)
                    && item.SortDescending == candidate.SortDescending)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
