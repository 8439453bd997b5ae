/*
 * Compiles a restricted JSONPath string into an array of property names, then uses that array to
 * pull one scalar key out of a JSON text. TryCompile accepts only `$` followed by `.identifier` or
 * bracketed quoted names, within a length cap and a segment cap. Each rejection it reports is a
 * permanent MDB_JSON_PATH error. TryExtract parses the document and walks one object property per
 * compiled segment. It then hands the final element to TryMapLeaf, which turns strings, booleans
 * and finite numbers into a LorrovexCellValue. TryExtract does no path syntax checks of its own;
 * it relies on segments produced by TryCompile.
 */
using System.Text.Json;
using Robotico.Result;
using Robotico.Result.Errors;
using ValmeDor;

namespace TalreVio.Index;

internal static class LorrovexJsonPathKeyExtractor
{
    /// <summary>
    /// Checked before any parsing, so a 257-character path fails even if its syntax is valid.
    /// </summary>
    internal const int MaxPathChars = 256;
    /// <summary>
    /// Enforced at the top of each loop pass: a path with exactly eight segments compiles, but any
    /// character left after the eighth segment fails with the segment-limit error.
    /// </summary>
    internal const int MaxSegments = 8;

    internal static Result<string[]> TryCompile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > MaxPathChars)
        {
            return Result.Error<string[]>(new SimpleError(
                "JSON index path is empty or exceeds the length limit.",
                "MDB_JSON_PATH",
                ErrorSeverity.Permanent));
        }

        if (path[0] != '$')
        {
            return Result.Error<string[]>(new SimpleError(
                "JSON index path must start with $.",
                "MDB_JSON_PATH",
                ErrorSeverity.Permanent));
        }

        var segments = new List<string>();
        // Starts at 1 because index 0 was just verified to be the root marker `$`.
        var i = 1;
        while (i < path.Length)
        {
            if (segments.Count >= MaxSegments)
            {
                return Result.Error<string[]>(new SimpleError(
                    "JSON index path exceeds the segment limit.",
                    "MDB_JSON_PATH",
                    ErrorSeverity.Permanent));
            }

            if (path[i] == '.')
            {
                i++;
                var identStart = i;
                // Rejects a trailing dot and names that begin with a digit; e.g. `$.` and `$.1a`
                // both fail here.
                if (i >= path.Length || !IsIdentStart(path[i]))
                {
                    return Result.Error<string[]>(new SimpleError(
                        "JSON index path has an empty or invalid identifier.",
                        "MDB_JSON_PATH",
                        ErrorSeverity.Permanent));
                }

                // The first character was already validated by IsIdentStart, so the scan continues
                // with the looser IsIdentPart rule; it stops at the first other character, which
                // the next pass must accept as `.` or `[`.
                i++;
                while (i < path.Length && IsIdentPart(path[i]))
                {
                    i++;
                }

                segments.Add(path[identStart..i]);
                continue;
            }

            if (path[i] == '[')
            {
                i++;
                if (i >= path.Length)
                {
                    return Result.Error<string[]>(new SimpleError(
                        "JSON index path bracket segments must be quoted names.",
                        "MDB_JSON_PATH",
                        ErrorSeverity.Permanent));
                }

                // The opening quote is remembered so only the same character closes the name;
                // `['a"b']` yields the segment `a"b`.
                var quote = path[i];
                if (quote != '"' && quote != '\'')
                {
                    return Result.Error<string[]>(new SimpleError(
                        "JSON index path bracket segments must be quoted names.",
                        "MDB_JSON_PATH",
                        ErrorSeverity.Permanent));
                }

                i++;
                var nameStart = i;
                // Any character except the matching quote and a backslash is kept verbatim,
                // including dots, spaces and brackets; since escapes are refused, a name can never
                // contain its own quote character.
                while (i < path.Length && path[i] != quote)
                {
                    if (path[i] == '\\')
                    {
                        return Result.Error<string[]>(new SimpleError(
                            "JSON index path does not allow escapes.",
                            "MDB_JSON_PATH",
                            ErrorSeverity.Permanent));
                    }

                    i++;
                }

                // Reaching the end means the quote never closed; i == nameStart means an empty
                // name such as `['']`.
                if (i >= path.Length || i == nameStart)
                {
                    return Result.Error<string[]>(new SimpleError(
                        "JSON index path has an unterminated or empty quoted name.",
                        "MDB_JSON_PATH",
                        ErrorSeverity.Permanent));
                }

                segments.Add(path[nameStart..i]);
                i++;
                if (i >= path.Length || path[i] != ']')
                {
                    return Result.Error<string[]>(new SimpleError(
                        "JSON index path is missing a closing bracket.",
                        "MDB_JSON_PATH",
                        ErrorSeverity.Permanent));
                }

                i++;
                continue;
            }

            return Result.Error<string[]>(new SimpleError(
                "JSON index path has invalid syntax.",
                "MDB_JSON_PATH",
                ErrorSeverity.Permanent));
        }

        // A bare `$` reaches here with no segments and is rejected, whereas `$.a['b c']` compiles
        // to ["a", "b c"].
        if (segments.Count == 0)
        {
            return Result.Error<string[]>(new SimpleError(
                "JSON index path must name at least one property.",
                "MDB_JSON_PATH",
                ErrorSeverity.Permanent));
        }

        return Result.Success<string[]>(segments.ToArray());
    }

    internal static bool TryExtract(string jsonUtf8, string[] pathSegments, out LorrovexCellValue key)
    {
        key = default;
        // Null or empty text and an empty segment array both return false without parsing, leaving
        // key at its default.
        if (string.IsNullOrEmpty(jsonUtf8) || pathSegments.Length == 0)
        {
            return false;
        }

        try
        {
            // The document is disposed on every exit, so TryMapLeaf builds the key from plain
            // values (a new string, a bool or a number) before that happens.
            using var doc = JsonDocument.Parse(jsonUtf8);
            var element = doc.RootElement;
            foreach (var segment in pathSegments)
            {
                // The kind check must come first because TryGetProperty throws on non-object
                // elements; an array, scalar or missing property anywhere along the path makes
                // extraction return false.
                if (element.ValueKind != JsonValueKind.Object ||
                    !element.TryGetProperty(segment, out element))
                {
                    return false;
                }
            }

            return TryMapLeaf(element, out key);
        }
        catch (JsonException)
        {
            // Malformed JSON text ends here as a plain false, the same result as a missing path.
            return false;
        }
    }

    /// <summary>
    /// Objects, arrays and JSON null match no case and return false with a default key.
    /// </summary>
    private static bool TryMapLeaf(JsonElement leaf, out LorrovexCellValue key)
    {
        switch (leaf.ValueKind)
        {
            case JsonValueKind.String:
                key = LorrovexCellValue.Utf8String(leaf.GetString() ?? string.Empty);
                return true;
            case JsonValueKind.True:
                key = LorrovexCellValue.Boolean(true);
                return true;
            case JsonValueKind.False:
                key = LorrovexCellValue.Boolean(false);
                return true;
            case JsonValueKind.Number:
                // Numbers take the narrowest fitting type: 5 becomes Int32, 3000000000 becomes
                // Int64, and 1.5 becomes Double.
                if (leaf.TryGetInt32(out var int32))
                {
                    key = LorrovexCellValue.Int32(int32);
                    return true;
                }

                if (leaf.TryGetInt64(out var int64))
                {
                    key = LorrovexCellValue.Int64(int64);
                    return true;
                }

                // Only finite doubles are accepted; any other number leaves the switch and returns
                // false.
                if (leaf.TryGetDouble(out var dbl) && double.IsFinite(dbl))
                {
                    key = LorrovexCellValue.Double(dbl);
                    return true;
                }

                break;
        }

        key = default;
        return false;
    }

    /// <summary>
    /// Identifiers are ASCII only, so a name with other characters must use the bracket form, e.g.
    /// `$['café']`.
    /// </summary>
    private static bool IsIdentStart(char c) => char.IsAsciiLetter(c) || c == '_';

    private static bool IsIdentPart(char c) => char.IsAsciiLetterOrDigit(c) || c == '_';
}
