using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace DallaBex;

/// <summary>
/// Canonical type tagging for <see cref="LorrovexIndexablePayload"/> values:
/// <c>u:</c> undefined, <c>z:</c> null, <c>b:1</c> / <c>b:0</c> booleans, <c>n:i:</c> integers,
/// <c>n:d:</c> floats, <c>s:</c> strings, and <c>x:</c> raw JSON for
/// <see cref="JsonValueKind.Object"/> and <see cref="JsonValueKind.Array"/>. Used as the stored index key
/// payload token.
/// </summary>
public static class LorrovexCanonicalIndexValue
{
    /// <summary>
    /// Each thread keeps its own cache, so lookups and adds need no locking.
    /// </summary>
    [System.ThreadStatic] private static List<(byte[] Utf8, string Canonical)>? t_shortStrings;

    /// <summary>
    /// Numbers that fit in a long become "n:i:" and all others "n:d:", so 3 gives "n:i:3" and 3.5
    /// gives "n:d:3.5".
    /// </summary>
    public static string Format(JsonElement element) =>
        element.ValueKind switch
        {
            JsonValueKind.String => FormatString(element.GetString() ?? string.Empty),
            JsonValueKind.Number => element.TryGetInt64(out var l)
                ? FormatInt64(l)
                : FormatDouble(element.GetDouble()),
            JsonValueKind.True => "b:1",
            JsonValueKind.False => "b:0",
            JsonValueKind.Null => "z:",
            JsonValueKind.Object => "x:" + element.GetRawText(),
            JsonValueKind.Array => "x:" + element.GetRawText(),
            JsonValueKind.Undefined => "u:",
            _ => "x:" + element.GetRawText()
        };

    /// <summary>
    /// Canonical string key for a UTF-8 JSON string value (unescaped contents), using a per-thread cache
    /// for short strings to avoid redundant <see cref="Encoding.GetString(ReadOnlySpan{byte})"/> for
    /// repeated values.
    /// </summary>
    public static string FormatUtf8String(ReadOnlySpan<byte> utf8)
    {
        var cache = t_shortStrings ??= new List<(byte[] Utf8, string Canonical)>(32);
        // Only values of at most 16 UTF-8 bytes are looked up, and the lookup is a linear scan, so
        // the list is kept small.
        if (utf8.Length <= 16)
        {
            for (var i = 0; i < cache.Count; i++)
            {
                if (utf8.SequenceEqual(cache[i].Utf8))
                    return cache[i].Canonical;
            }
        }

        var full = "s:" + Encoding.UTF8.GetString(utf8);
        // The cache stops growing at 64 entries and nothing is ever evicted. Later short strings
        // are then decoded each time. The bytes are copied because the span cannot be stored.
        if (utf8.Length <= 16 && cache.Count < 64)
            cache.Add((utf8.ToArray(), full));
        return full;
    }

    public static string FormatInt64(long value)
    {
        return "n:i:" + value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Orders two canonical values by number when both are integers, so "n:i:5" comes before
    /// "n:i:15", and ordinally otherwise.
    /// </summary>
    internal static int Compare(string left, string right) =>
        left.StartsWith("n:i:", StringComparison.Ordinal) && right.StartsWith("n:i:", StringComparison.Ordinal)
            ? long.Parse(left.AsSpan(4), CultureInfo.InvariantCulture).CompareTo(long.Parse(right.AsSpan(4), CultureInfo.InvariantCulture))
            : string.CompareOrdinal(left, right);

    public static string FormatString(string value)
    {
        // A null value gives the same key as an empty string, "s:".
        return "s:" + (value ?? string.Empty);
    }

    public static string FormatDouble(double value)
    {
        // Prefix keeps a distinct lexicographic class.
        return "n:d:" + value.ToString((IFormatProvider)CultureInfo.InvariantCulture);
    }
}
