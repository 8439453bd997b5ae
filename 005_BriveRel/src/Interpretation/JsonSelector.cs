/*
 * Produces activity inputs and condition values from the workflow's JSON state. DefaultChain picks
 * the value passed along from the last step, ResolveInput turns a mapping string into JSON text,
 * and IsTruthy evaluates a path as a condition. Both of the last two read paths through ReadPath,
 * first against the chained value and then against the start input.
 */
using System.Text.Json;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Interpretation;

/// <summary>BCL-only JSON helpers for activity chaining and choice conditions.</summary>
internal static class JsonSelector
{
    /// <summary>
    /// The last output wins; with no output the start input is used, and with neither an empty JSON
    /// object.
    /// </summary>
    internal static string DefaultChain(InterpreterState state)
    {
        if (!string.IsNullOrEmpty(state.OutputJson))
            return state.OutputJson;
        return string.IsNullOrEmpty(state.InputJson) ? "{}" : state.InputJson;
    }

    internal static Result<string> ResolveInput(
        InterpreterState state,
        string? mapping)
    {
        if (string.IsNullOrWhiteSpace(mapping) || mapping == "$last")
            return Result.Success(DefaultChain(state));

        if (mapping == "$start")
            return Result.Success(string.IsNullOrEmpty(state.InputJson) ? "{}" : state.InputJson);

        // Text after the nine-character prefix is returned unparsed, so "$literal:abc" gives
        // "abc".
        if (mapping.StartsWith("$literal:", StringComparison.Ordinal))
            return Result.Success(mapping[9..]);

        // A mapping that begins like an object, array, string, true, false or number is passed
        // through as literal JSON without parsing.
        if (mapping[0] is '{' or '[' or '"' or 't' or 'f' or '-' or >= '0' and <= '9')
            return Result.Success(mapping);

        if (mapping.StartsWith("$.", StringComparison.Ordinal))
        {
            // A path missing from the chained value falls back to the start input; the result is
            // raw JSON text, so a string keeps its quotes.
            var fromChain = ReadPath(DefaultChain(state), mapping);
            if (fromChain.IsError(out _))
                fromChain = ReadPath(state.InputJson ?? "{}", mapping);

            if (fromChain.IsError(out var error))
                return Result.Error<string>(error!);

            return Result.Success(fromChain.GetValue().GetRawText());
        }

        return Result.Error<string>(new SimpleError(
            $"Unknown activity input mapping '{mapping}'.",
            BriveRelErrors.InvalidDefinition));
    }

    internal static bool IsTruthy(InterpreterState state, string path)
    {
        var result = ReadPath(DefaultChain(state), path);
        if (result.IsError(out _))
            result = ReadPath(state.InputJson ?? "{}", path);
        if (result.IsError(out _))
            return false;

        var value = result.GetValue();
        // A missing path, null, false, zero, an empty string or an empty array is false; any
        // object, even an empty one, is true, and so is the string "false".
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => false,
            JsonValueKind.Number => value.TryGetInt64(out var number) ? number != 0 : value.GetDouble() != 0,
            JsonValueKind.String => !string.IsNullOrEmpty(value.GetString()),
            JsonValueKind.Array => value.GetArrayLength() > 0,
            JsonValueKind.Object => true,
            _ => false
        };
    }

    private static Result<JsonElement> ReadPath(string json, string path)
    {
        if (!path.StartsWith("$.", StringComparison.Ordinal))
        {
            return Result.Error<JsonElement>(new SimpleError(
                "JSON path must start with '$.'.",
                BriveRelErrors.InvalidDefinition));
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var current = document.RootElement.Clone();
            // Segments are object property names only: "$.a.b" reads a and then b, empty segments
            // from ".." are dropped, and "$." alone gives the root; an array on the way fails the
            // lookup.
            foreach (var segment in path[2..].Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(segment, out current))
                {
                    return Result.Error<JsonElement>(new SimpleError(
                        $"JSON path '{path}' was not found.",
                        BriveRelErrors.InterpreterInvariant));
                }
            }

            // Cloned so the element stays valid after the document is disposed.
            return Result.Success(current.Clone());
        }
        catch (JsonException)
        {
            return Result.Error<JsonElement>(new SimpleError(
                "JSON path target is not JSON.",
                BriveRelErrors.InterpreterInvariant));
        }
    }
}
