/*
 * Checks a schema registry before it is checkpointed. Every field's wire type must be supported by
 * the slab codec, and every table must resolve a primary-key ordinal. Each secondary index must
 * name at least one field, refer only to declared field ordinals, and never repeat an ordinal and
 * JSON path pair. The first failure stops the check, with tables and fields visited in registry
 * order.
 */
using ValmeDor;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Checkpoint;

internal static class LorrovexCheckpointSchemaValidator {
    internal static Result TryValidateForCheckpoint(LorrovexSchemaRegistry schema) {
        ArgumentNullException.ThrowIfNull(schema);
        foreach (LorrovexTypeDescriptor table in schema.Types) {
            foreach (LorrovexFieldDescriptor field in table.Fields) {
                if (!LorrovexSlabV2Codec.IsSupportedWireType(field.WireType)) {
                    return Result.Error(new SimpleError("Unsupported wire type for checkpoint.", "MDB_WIRE_UNSUPPORTED"));
                }
            }

            if (!table.TryGetPrimaryKeyOrdinal(out _, out string? pkError)) {
                // A generic message is used when the primary-key lookup fails without giving a
                // reason.
                return Result.Error(new SimpleError(pkError ?? "Primary key required for checkpoint table.", "MDB_SCHEMA_PK"));
            }

            Result indexResult = TryValidateSecondaryIndexes(table);
            if (indexResult.IsError(out IError err)) {
                return Result.Error(err);
            }
        }

        return Result.Success();
    }

    private static Result TryValidateSecondaryIndexes(LorrovexTypeDescriptor table) {
        // Both a default array and an empty array of indexes pass.
        if (table.Indexes.IsDefaultOrEmpty) {
            return Result.Success();
        }

        // Index ordinals are checked for membership among the declared field ordinals, not against
        // a numeric range.
        HashSet<ushort> fieldOrdinals = [];
        foreach (LorrovexFieldDescriptor field in table.Fields) {
            fieldOrdinals.Add(field.Ordinal);
        }

        foreach (LorrovexIndexDescriptor index in table.Indexes) {
            if (index.Fields.IsDefault || index.Fields.Length == 0) {
                return Result.Error(new SimpleError("Secondary index must declare at least one field.",
                    "MDB_SCHEMA_INDEX"));
            }

            // Duplicates are tracked within a single index only, so different indexes may reuse
            // the same field.
            HashSet<string> compositeKeys = new(StringComparer.Ordinal);
            foreach (LorrovexIndexSortField field in index.Fields) {
                if (!fieldOrdinals.Contains(field.FieldOrdinal)) {
                    return Result.Error(new SimpleError("Secondary index ordinal out of range for checkpoint table.",
                        "MDB_SCHEMA_INDEX"));
                }

                // The NUL separator keeps the ordinal and the path apart, and a null path becomes
                // empty. For example, ordinal 3 with a null path and ordinal 3 with an empty path
                // both produce the same key, so the second is rejected.
                string compositeKey = $"{field.FieldOrdinal}\0{field.JsonPath ?? string.Empty}";
                if (!compositeKeys.Add(compositeKey)) {
                    return Result.Error(new SimpleError(
                        string.IsNullOrEmpty(field.JsonPath)
                            ? "Secondary index must not repeat the same field ordinal."
                            : "Secondary index must not repeat the same field ordinal and JSON path.",
                        "MDB_SCHEMA_INDEX"));
                }
            }
        }

        return Result.Success();
    }
}
