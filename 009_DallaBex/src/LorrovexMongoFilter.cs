/*
 * Turns a JSON filter in MongoDB driver style into a flat list of (field, query) clauses that
 * apply together. ParseAll walks the top-level properties. It splices $and items into the same
 * list and wraps each $or or $nor array as one group clause with an empty field name. Every other
 * property goes to ParseField, which maps a bare value to equality and a one-operator object to
 * FromOperator. Parse wraps ParseAll and accepts only filters that reduce to exactly one clause.
 * Malformed input throws LorrovexPersistenceException with InvalidArgument.
 */
using System.Text.Json;

namespace DallaBex;

/// <summary>Driver-style Mongo filter fragment → indexed query AST.</summary>
internal static class LorrovexMongoFilter
{
    /// <summary>
    /// Items inside $and are counted individually, so {"$and":[{"a":1}]} passes as one clause while
    /// {"a":1,"b":2} throws.
    /// </summary>
    internal static (string FieldName, LorrovexIndexedFieldQuery Query) Parse(ReadOnlySpan<byte> utf8Json)
    {
        var clauses = ParseAll(utf8Json);
        if (clauses.Count != 1)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "Mongo filter Parse requires exactly one predicate; use ParseAll for $and.");
        }

        return clauses[0];
    }

    internal static IReadOnlyList<(string FieldName, LorrovexIndexedFieldQuery Query)> ParseAll(ReadOnlySpan<byte> utf8Json)
    {
        // An empty span is rejected before parsing, with the same message as a root that is not an
        // object.
        if (utf8Json.IsEmpty)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Mongo filter must be a JSON object.");
        }

        // The bytes are copied into an array for JsonDocument, which is disposed on return. This
        // works because every clause keeps strings and numbers extracted from the document, not
        // JsonElement values.
        using var doc = JsonDocument.Parse(utf8Json.ToArray());
        return ParseAll(doc.RootElement);
    }

    internal static (string FieldName, LorrovexIndexedFieldQuery Query) Parse(JsonElement filter)
    {
        var clauses = ParseAll(filter);
        if (clauses.Count != 1)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "Mongo filter Parse requires exactly one predicate; use ParseAll for $and.");
        }

        return clauses[0];
    }

    internal static IReadOnlyList<(string FieldName, LorrovexIndexedFieldQuery Query)> ParseAll(JsonElement filter)
    {
        if (filter.ValueKind != JsonValueKind.Object)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Mongo filter must be a JSON object.");
        }

        var predicates = new List<(string FieldName, LorrovexIndexedFieldQuery Query)>();

        // Clauses follow document order; for example {"a":1,"$and":[{"b":"x"},{"c":{"$gt":3}}]}
        // yields a equal to Int64 1, b equal to string x, then c greater than 3.
        foreach (var property in filter.EnumerateObject())
        {
            if (property.Name == "$and")
            {
                if (property.Value.ValueKind != JsonValueKind.Array)
                {
                    throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "$and requires a JSON array.");
                }

                // Each $and item is parsed recursively and must itself be a non-empty object, so
                // an item {} throws rather than being skipped.
                foreach (var item in property.Value.EnumerateArray())
                {
                    predicates.AddRange(ParseAll(item));
                }

                continue;
            }

            if (property.Name == "$or")
            {
                // The whole $or array becomes one clause with an empty field name, holding one
                // parsed clause list per array element.
                predicates.Add((string.Empty, new LorrovexIndexedFieldOrGroupQuery(ParseBooleanGroups(property.Value, "$or"))));
            }
            else if (property.Name == "$nor")
            {
                predicates.Add((string.Empty, new LorrovexIndexedFieldNorGroupQuery(ParseBooleanGroups(property.Value, "$nor"))));
            }
            else
            {
                predicates.Add(ParseField(property.Name, property.Value));
            }
        }

        // Reached by {} or by a filter whose only property is an empty $and array, since neither
        // adds a clause.
        if (predicates.Count == 0)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Mongo filter must contain a field, $and, $or, or $nor.");
        }

        return predicates;
    }

    private static List<IReadOnlyList<(string FieldName, LorrovexIndexedFieldQuery Query)>> ParseBooleanGroups(
        JsonElement value,
        string op)
    {
        // An empty array is accepted and yields zero groups, while any element that is not an
        // object throws from ParseAll.
        if (value.ValueKind != JsonValueKind.Array)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, op + " requires a JSON array.");
        }

        var groups = new List<IReadOnlyList<(string FieldName, LorrovexIndexedFieldQuery Query)>>();
        foreach (var item in value.EnumerateArray())
        {
            groups.Add(ParseAll(item));
        }

        return groups;
    }

    private static (string FieldName, LorrovexIndexedFieldQuery Query) ParseField(string field, JsonElement value)
    {
        // A bare value such as {"name":"x"} or {"age":5} is an implicit $eq; arrays, booleans and
        // null pass to Equality and throw there.
        if (value.ValueKind != JsonValueKind.Object)
        {
            return (field, Equality(value));
        }

        var enumerator = value.EnumerateObject();
        if (!enumerator.MoveNext())
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Mongo operator object must not be empty.");
        }

        var op = enumerator.Current;
        // Only one operator is allowed per field, so {"age":{"$gt":1,"$lt":5}} throws; a range
        // needs two clauses under $and.
        if (enumerator.MoveNext())
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Mongo filter supports a single operator per field.");
        }

        return (field, FromOperator(op.Name, op.Value));
    }

    private static LorrovexIndexedFieldQuery FromOperator(string name, JsonElement value)
    {
        // Range bounds must be Int64, so {"$gt":1.5} or a string bound throws from ReadInt64.
        return name switch
        {
            "$eq" => Equality(value),
            "$gt" => LorrovexIndexedFieldQuery.GreaterThanInt64(ReadInt64(value, "$gt")),
            "$gte" => LorrovexIndexedFieldQuery.GreaterThanOrEqualInt64(ReadInt64(value, "$gte")),
            "$lt" => LorrovexIndexedFieldQuery.LessThanInt64(ReadInt64(value, "$lt")),
            "$lte" => LorrovexIndexedFieldQuery.LessThanOrEqualInt64(ReadInt64(value, "$lte")),
            "$in" => InValues(value),
            "$exists" => LorrovexIndexedFieldQuery.Exists(ReadBoolean(value, "$exists")),
            "$regex" => LorrovexIndexedFieldQuery.Regex(ReadString(value, "$regex")),
            _ => throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Unsupported Mongo operator '" + name + "'. Supported: $eq, $gt, $gte, $lt, $lte, $in, $exists, $regex, $and, $or, $nor."),
        };
    }

    private static LorrovexIndexedFieldQuery Equality(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.String)
        {
            return LorrovexIndexedFieldQuery.EqualToJsonString(value.GetString() ?? string.Empty);
        }

        // A number outside Int64, such as 2.5, fails in ReadInt64, and the message names $eq even
        // when the equality was implicit.
        if (value.ValueKind == JsonValueKind.Number)
        {
            return LorrovexIndexedFieldQuery.EqualToInt64(ReadInt64(value, "$eq"));
        }

        throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Mongo equality supports string or Int64 values.");
    }

    private static LorrovexIndexedFieldQuery InValues(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "$in requires a JSON array.");
        }

        // Values are kept in canonical index form so strings and Int64s share one list; an empty
        // array yields an $in query with no values.
        var values = new List<string>();
        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                values.Add(LorrovexCanonicalIndexValue.FormatString(item.GetString() ?? string.Empty));
            }
            else if (item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out var int64))
            {
                values.Add(LorrovexCanonicalIndexValue.FormatInt64(int64));
            }
            else
            {
                throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "$in supports string or Int64 values.");
            }
        }

        return new LorrovexIndexedFieldInValuesQuery(values.ToArray());
    }

    private static long ReadInt64(JsonElement value, string op)
    {
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var int64))
        {
            return int64;
        }

        throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, op + " requires an Int64 number.");
    }

    private static bool ReadBoolean(JsonElement value, string op)
    {
        if (value.ValueKind == JsonValueKind.True)
        {
            return true;
        }

        if (value.ValueKind == JsonValueKind.False)
        {
            return false;
        }

        throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, op + " requires a boolean.");
    }

    private static string ReadString(JsonElement value, string op)
    {
        if (value.ValueKind == JsonValueKind.String)
        {
            // A null from GetString and the empty string both fall through to the throw, so $regex
            // never carries an empty pattern.
            var text = value.GetString();
            if (!string.IsNullOrEmpty(text))
            {
                return text;
            }
        }

        throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, op + " requires a non-empty string.");
    }
}
