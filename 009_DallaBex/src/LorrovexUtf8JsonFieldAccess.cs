/*
 * Reads, indexes and patches fields of UTF-8 JSON objects by forward scans with Utf8JsonReader,
 * building no document tree except when a field is removed. Read paths walk top-level properties
 * or follow dotted paths into nested objects and turn values into canonical index keys via
 * LorrovexCanonicalIndexValue. Given a LorrovexHotColumnCatalog, they also store int64 values and
 * a parsed expiry per collection and document in the same pass. Patch paths locate one value
 * token's byte offset and length and splice new bytes into a fresh copy of the buffer.
 * Thread-static arrays cache the UTF-8 encoding of each thread's last wanted field set.
 */
namespace DallaBex;

using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

internal static class LorrovexUtf8JsonFieldAccess
{
    /// <summary>
    /// Compared byte-for-byte with raw property-name bytes in TryExtractAndHarvest, so there the
    /// expiry property is recognised only when its name is written without JSON escapes.
    /// </summary>
    private static readonly byte[] ExpiresUtf8 = Encoding.UTF8.GetBytes("_lorrovex_expiresAtUtc");
    /// <summary>
    /// Lets KnownHotName hand back a shared string for these three names instead of decoding a new
    /// one each time an unwanted int64 property is harvested.
    /// </summary>
    private static readonly (byte[] Utf8, string Name)[] KnownHotNames =
    [
        ("seq"u8.ToArray(), "seq"),
        ("qty"u8.ToArray(), "qty"),
        ("counter"u8.ToArray(), "counter")
    ];

    /// <summary>
    /// Names and UTF-8 bytes of the last wanted field set used on this thread, aligned by index;
    /// LoadWantedUtf8 reuses both arrays when the next set enumerates to the same names in the same
    /// order. Each thread starts with null and fills its own copy, so no locking is involved.
    /// </summary>
    [ThreadStatic] private static string[] t_wantedNames;
    [ThreadStatic] private static byte[][] t_wantedUtf8;

    #region Field read (indexed extraction)

    /// <summary>
    /// Scans only top-level properties and stops at the first name equal to fieldName as decoded
    /// text. It returns true only when that value is a JSON number fitting in a long; a fraction,
    /// an out-of-range number or a non-number returns false without looking at later duplicates.
    /// For {"a":{"qty":1},"qty":5} and "qty", the nested object is skipped whole and the result is
    /// 5.
    /// </summary>
    public static bool TryReadInt64(ReadOnlySpan<byte> utf8Object, string fieldName, out long value)
    {
        value = 0;
        // Empty input or an empty name is a plain miss rather than an error.
        if (utf8Object.IsEmpty || string.IsNullOrEmpty(fieldName))
        {
            return false;
        }

        try
        {
            var reader = new Utf8JsonReader(utf8Object);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return false;
            }

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    return false;
                }

                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    return false;
                }

                // The match must be computed before the next Read, which moves the reader from the
                // name onto its value.
                var match = reader.ValueTextEquals(fieldName);
                if (!reader.Read())
                {
                    return false;
                }

                if (match)
                {
                    if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out value))
                    {
                        return true;
                    }

                    return false;
                }

                // Skip steps over a whole object or array value and does nothing on a scalar, so
                // properties nested inside non-matching values are never compared; it can do this
                // because the reader covers the complete buffer.
                reader.Skip();
            }

            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Copies every top-level property holding an integer that fits in a long into the hot catalog
    /// under its decoded name, and removes the catalog entry for each other top-level property
    /// holding anything else. The expiry property is parsed as a date and stored as UTC ticks under
    /// its own ticks key; when it is absent or unparsable that ticks entry is removed. Catalog
    /// entries for names that no longer appear in the document are not touched here.
    /// </summary>
    public static void HarvestTopLevelInt64(ReadOnlySpan<byte> utf8Object, string collectionName, string documentId, LorrovexHotColumnCatalog hot)
    {
        if (utf8Object.IsEmpty)
        {
            return;
        }

        var sawExpires = false;
        try
        {
            var reader = new Utf8JsonReader(utf8Object);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                // A root that is not an object carries no expiry, so any stored deadline for the
                // document is dropped.
                hot.RemoveField(collectionName, documentId, "_lorrovex_expiresAtUtcTicks");
                return;
            }

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    if (!sawExpires)
                    {
                        hot.RemoveField(collectionName, documentId, "_lorrovex_expiresAtUtcTicks");
                    }

                    return;
                }

                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    return;
                }

                // GetString decodes escapes, so the catalog is keyed by the unescaped property
                // name.
                var name = reader.GetString() ?? string.Empty;
                if (!reader.Read())
                {
                    return;
                }

                if (string.Equals(name, "_lorrovex_expiresAtUtc", StringComparison.Ordinal))
                {
                    sawExpires = true;
                    // AssumeUniversal reads a timestamp without an offset as UTC and
                    // AdjustToUniversal converts one with an offset, so a value written at +02:00
                    // is stored as the UTC instant two clock hours earlier. Non-string or
                    // unparsable values clear the ticks entry instead.
                    if (reader.TokenType == JsonTokenType.String &&
                        DateTimeOffset.TryParse(
                            reader.GetString(),
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                            out var expires))
                    {
                        hot.Set(collectionName, documentId, "_lorrovex_expiresAtUtcTicks", expires.UtcTicks);
                    }
                    else
                    {
                        hot.RemoveField(collectionName, documentId, "_lorrovex_expiresAtUtcTicks");
                    }

                    // The expiry property is kept only through its ticks key and is never stored
                    // under its own name.
                    continue;
                }

                // For example "qty": 7 sets qty to 7, while "qty": 2.5 or "qty": "7" falls through
                // and removes qty from the catalog.
                if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out var number))
                {
                    hot.Set(collectionName, documentId, name, number);
                    continue;
                }

                // The old int64 for this name is dropped so the catalog does not keep a value the
                // document no longer holds; Skip then steps over an object or array value.
                hot.RemoveField(collectionName, documentId, name);
                reader.Skip();
            }
        }
        catch (JsonException)
        {
        }

        if (!sawExpires)
        {
            hot.RemoveField(collectionName, documentId, "_lorrovex_expiresAtUtcTicks");
        }
    }

    /// <summary>
    /// Runs the general extractor for a one-name set and returns the first key it produced. Through
    /// that path a property whose name differs only in case also matches, dotted names are resolved
    /// by the nested fallback, and an array yields the key of its first distinct element. An empty
    /// array, an object value, a missing field or malformed JSON gives false.
    /// </summary>
    public static bool TryReadCanonicalField(ReadOnlySpan<byte> utf8Object, string fieldName, out string canonical)
    {
        canonical = string.Empty;
        if (utf8Object.IsEmpty || string.IsNullOrEmpty(fieldName))
        {
            return false;
        }

        var temp = new Dictionary<string, List<string>>(1, StringComparer.Ordinal);
        // Passing no int64 dictionary and no catalog keeps this on the plain extraction path, with
        // no side effects.
        if (!TryExtractIndexFields(utf8Object, [fieldName], temp, null, null, null, null) ||
            !temp.TryGetValue(fieldName, out var keys) ||
            keys.Count == 0)
        {
            return false;
        }

        canonical = keys[0];
        return true;
    }

    /// <summary>Resolves a dotted path ("a.b.c") by navigating nested JSON objects. Returns the canonical index key.</summary>
    public static bool TryReadNestedCanonicalField(ReadOnlySpan<byte> utf8Object, string dottedPath, out string canonical)
    {
        // Only integer and string leaves produce a key; a boolean, null, fractional number or
        // container leaf, a path without a dot, or an absent path gives false.
        canonical = string.Empty;
        if (!TryReadNestedRaw(utf8Object, dottedPath, out var rawString, out var number, out var isNumber))
        {
            return false;
        }

        // An integer leaf is keyed through FormatInt64 and a string leaf, already unescaped by
        // GetString, through FormatString.
        canonical = isNumber
            ? LorrovexCanonicalIndexValue.FormatInt64(number)
            : LorrovexCanonicalIndexValue.FormatString(rawString ?? string.Empty);
        return true;
    }

    /// <summary>Resolves a dotted path by navigating nested JSON objects and reads the leaf as int64.</summary>
    public static bool TryReadNestedInt64(ReadOnlySpan<byte> utf8Object, string dottedPath, out long value)
    {
        value = 0;
        // A string leaf makes the raw read succeed with isNumber false, so this returns false and
        // value stays 0.
        return TryReadNestedRaw(utf8Object, dottedPath, out _, out value, out var isNumber) && isNumber;
    }

    /// <summary>
    /// Walks every token of the document and consumes the path segments in document order: each
    /// property whose decoded name equals the next unmatched segment advances the match. A
    /// non-final segment must hold an object, whose depth is recorded for the end-of-object check
    /// below; the final segment must hold an integer in long range or a string. For
    /// {"payload":{"qty":4}} and "payload.qty", the object under payload is entered and qty returns
    /// number 4 with isNumber true.
    /// </summary>
    private static bool TryReadNestedRaw(
        ReadOnlySpan<byte> utf8Object,
        string dottedPath,
        out string raw,
        out long number,
        out bool isNumber)
    {
        raw = null;
        number = 0;
        isNumber = false;

        if (utf8Object.IsEmpty || string.IsNullOrEmpty(dottedPath) || dottedPath.IndexOf('.', StringComparison.Ordinal) < 0)
        {
            return false;
        }

        // "payload.qty" splits into ["payload", "qty"]; a path without a dot was already rejected,
        // so there are at least two segments.
        var segments = dottedPath.Split('.');
        try
        {
            var reader = new Utf8JsonReader(utf8Object);
            var matched = 0;
            var objectDepth = 0;
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.PropertyName && matched < segments.Length && reader.ValueTextEquals(segments[matched]))
                {
                    if (!reader.Read())
                    {
                        return false;
                    }

                    matched++;
                    if (matched == segments.Length)
                    {
                        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out var leafNumber))
                        {
                            number = leafNumber;
                            isNumber = true;
                            return true;
                        }

                        if (reader.TokenType == JsonTokenType.String)
                        {
                            raw = reader.GetString();
                            return raw != null;
                        }

                        return false;
                    }

                    if (reader.TokenType != JsonTokenType.StartObject)
                    {
                        return false;
                    }

                    // For StartObject the reader reports the object's own depth, which its closing
                    // EndObject reports too: in {"a":{"b":1}} both braces of a's object are at
                    // depth 1.
                    objectDepth = reader.CurrentDepth;
                    continue;
                }

                // An EndObject at or above the depth of the last entered object means that object
                // closed without the next segment, so the path is absent. While objectDepth is 0,
                // only the root's closing brace ends the scan.
                if (reader.TokenType != JsonTokenType.EndObject || reader.CurrentDepth > objectDepth)
                {
                    continue;
                }

                return false;
            }

            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static bool TryReadCanonicalField(byte[] utf8Object, string fieldName, out string canonical)
    {
        // AsSpan on a null array yields an empty span, which would read as a plain false; the
        // explicit check makes a null buffer throw instead.
        ArgumentNullException.ThrowIfNull(utf8Object);
        return TryReadCanonicalField(utf8Object.AsSpan(), fieldName, out canonical);
    }

    /// <summary>
    /// Single-pass extraction of a fixed set of indexed fields (canonical) plus int64 stamps.
    /// When <paramref name="fieldNames"/> is a <see cref="HashSet{T}"/> with ordinal comparer (registry snapshot), names are predecoded once.
    /// High-value columns (<see cref="LorrovexHotColumnCatalog"/>) update the sidecar in the same pass.
    /// </summary>
    public static bool TryExtractIndexFields(
        ReadOnlySpan<byte> utf8Object,
        IEnumerable<string> fieldNames,
        Dictionary<string, List<string>> canonsOut,
        Dictionary<string, long> int64Out,
        LorrovexHotColumnCatalog hot = null,
        string hotCollection = null,
        string hotDocumentId = null,
        bool clearAbsentExpires = true)
    {
        // Both outputs are cleared before parsing so a previous document's results never carry
        // over; when the method returns false they may still hold entries gathered before the
        // failure point.
        ArgumentNullException.ThrowIfNull(fieldNames);
        ArgumentNullException.ThrowIfNull(canonsOut);
        canonsOut.Clear();
        int64Out?.Clear();

        // A HashSet argument is used as-is, with whatever comparer it was built with; any other
        // sequence is copied into an ordinal set, which collapses duplicates.
        var wanted = fieldNames as HashSet<string> ?? new HashSet<string>(fieldNames, StringComparer.Ordinal);
        // Nothing to extract counts as success with empty outputs, and the hot catalog is left
        // untouched even when one was passed.
        if (wanted.Count == 0 || utf8Object.IsEmpty)
        {
            return true;
        }

        // With a catalog, the combined pass updates hot columns and the expiry ticks while
        // extracting; it needs hotCollection and hotDocumentId to be non-empty.
        if (hot != null)
        {
            return TryExtractAndHarvest(
                utf8Object,
                wanted,
                canonsOut,
                int64Out,
                hot,
                hotCollection,
                hotDocumentId,
                clearAbsentExpires);
        }

        try
        {
            var reader = new Utf8JsonReader(utf8Object);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return false;
            }

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    // Top-level properties are done; dotted names not matched as literal top-level
                    // property names are now resolved by separate nested scans.
                    FillNestedIndexFields(utf8Object, wanted, canonsOut, int64Out);
                    return true;
                }

                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    return false;
                }

                var name = reader.GetString() ?? string.Empty;
                if (!reader.Read())
                {
                    return false;
                }

                // An exact name wins; otherwise a case-insensitive match is stored under the
                // registered spelling, so with wanted {"Status"} a property "status" lands under
                // "Status". Unwanted values are skipped whole.
                if (!TryMatchWanted(wanted, name, out var registered))
                {
                    reader.Skip();
                    continue;
                }

                // A wanted field holding an object has no canonical form, and the whole extraction
                // fails instead of leaving that field out.
                if (reader.TokenType == JsonTokenType.StartObject)
                {
                    return false;
                }

                if (reader.TokenType == JsonTokenType.StartArray)
                {
                    // An empty array adds no entry, so the field reads as absent rather than
                    // holding an empty key list; keys from arrays carry no int64 stamp.
                    if (!TryExtractArrayCanons(ref reader, out var list) || list == null)
                    {
                        return false;
                    }

                    if (list.Count > 0)
                    {
                        canonsOut[registered] = list;
                    }

                    continue;
                }

                // Only scalars reach this point; an integer that fits in a long also comes back as
                // an int64 stamp.
                if (!TryFormatCanonicalToken(ref reader, out var canonical, out var asInt64))
                {
                    return false;
                }

                canonsOut[registered] = [canonical];
                if (asInt64.HasValue)
                {
                    // Only integer values reach int64Out; when int64Out is null the
                    // null-conditional assignment does nothing.
                    int64Out?[registered] = asInt64.Value;
                }
            }

            FillNestedIndexFields(utf8Object, wanted, canonsOut, int64Out);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Populates dotted-path registered fields with a single nested-object walk for all misses.</summary>
    internal static void FillNestedIndexFields(
        ReadOnlySpan<byte> utf8Object,
        HashSet<string> wanted,
        Dictionary<string, List<string>> canonsOut,
        Dictionary<string, long> int64Out)
    {
        // Each dotted name still missing gets its own TryReadNestedCanonicalField scan and, when
        // int64Out is given, a second TryReadNestedInt64 scan, so every unresolved dotted name
        // costs up to two further passes over the buffer. Names without a dot are left alone, and
        // a name already filled by a top-level property literally called, say, "a.b" keeps that
        // value.
        foreach (var dotted in wanted)
        {
            if (dotted.IndexOf('.', StringComparison.Ordinal) < 0 || canonsOut.ContainsKey(dotted))
            {
                continue;
            }

            if (TryReadNestedCanonicalField(utf8Object, dotted, out var canonical))
            {
                canonsOut[dotted] = [canonical];
            }

            if (int64Out != null && TryReadNestedInt64(utf8Object, dotted, out var asInt64))
            {
                int64Out[dotted] = asInt64;
            }
        }
    }

    /// <summary>
    /// Collects canonical keys for a flat array of scalars, starting with the reader on StartArray
    /// and leaving it on EndArray. A nested object or array, or an unformattable element, fails the
    /// whole array. Duplicates are dropped by an ordinal linear search that keeps first-occurrence
    /// order, so [3,"x",3] yields two keys: 3's and then "x"'s.
    /// </summary>
    private static bool TryExtractArrayCanons(ref Utf8JsonReader reader, out List<string> keys)
    {
        keys = null;
        var list = new List<string>();
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndArray)
            {
                keys = list;
                return true;
            }

            if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
            {
                return false;
            }

            if (!TryFormatCanonicalToken(ref reader, out var item, out _))
            {
                return false;
            }

            if (!list.Contains(item, StringComparer.Ordinal))
            {
                list.Add(item);
            }
        }

        return false;
    }

    /// <summary>
    /// Maps one scalar token to its canonical index key; only integers fitting in a long also
    /// report asInt64. Objects, arrays and other tokens return false with an empty key.
    /// </summary>
    private static bool TryFormatCanonicalToken(ref Utf8JsonReader reader, out string canonical, out long? asInt64)
    {
        asInt64 = null;
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
            {
                var span = reader.ValueSpan;
                // When the string is one contiguous span without backslashes, its raw bytes
                // already are the decoded text, so FormatUtf8String can key it without an
                // intermediate string; escaped or multi-segment values are decoded by GetString
                // first.
                canonical = !reader.HasValueSequence && span.IndexOf((byte)'\\') < 0
                    ? LorrovexCanonicalIndexValue.FormatUtf8String(span)
                    : LorrovexCanonicalIndexValue.FormatString(reader.GetString());
                return true;
            }
            case JsonTokenType.Number:
                // 42 is keyed by FormatInt64 and stamped as 42; 2.5, or an integer beyond long
                // range, falls through to FormatDouble with no stamp.
                if (reader.TryGetInt64(out var n))
                {
                    canonical = LorrovexCanonicalIndexValue.FormatInt64(n);
                    asInt64 = n;
                    return true;
                }

                canonical = LorrovexCanonicalIndexValue.FormatDouble(reader.GetDouble());
                return true;
            case JsonTokenType.True:
                // Booleans and null map to fixed keys without calling the formatter.
                canonical = "b:1";
                return true;
            case JsonTokenType.False:
                canonical = "b:0";
                return true;
            case JsonTokenType.Null:
                canonical = "z:";
                return true;
            default:
                canonical = string.Empty;
                return false;
        }
    }

    /// <summary>
    /// Single pass that extracts wanted fields and feeds the hot catalog. Property names are
    /// compared as raw UTF-8 bytes with the cached encodings, so an escaped name in the document
    /// does not match a wanted field here. Every top-level integer fitting in a long is set in the
    /// catalog, wanted or not; apart from the expiry ticks, values of other types never remove
    /// catalog entries. The expiry property updates only its ticks key, even when it is also a
    /// wanted field.
    /// </summary>
    private static bool TryExtractAndHarvest(
        ReadOnlySpan<byte> utf8Object,
        HashSet<string> wanted,
        Dictionary<string, List<string>> canonsOut,
        Dictionary<string, long> int64Out,
        LorrovexHotColumnCatalog hot,
        string collection,
        string documentId,
        bool clearAbsentExpires)
    {
        // The catalog is addressed by collection and document id, so without both nothing is read
        // or written.
        if (string.IsNullOrEmpty(collection) || string.IsNullOrEmpty(documentId))
        {
            return false;
        }

        // names and utf8Names share indexes, so the index MatchWanted returns also selects the
        // registered spelling.
        LoadWantedUtf8(wanted, out var names, out var utf8Names);
        var sawExpires = false;
        // Property names up to 128 bytes are copied here for KnownHotName; a longer unwanted
        // integer property gets no catalog entry because its resolved name is empty. A 200-byte
        // unwanted name holding 5 is therefore skipped, while a wanted name of any length is still
        // set.
        Span<byte> nameBuffer = stackalloc byte[128];

        try
        {
            var reader = new Utf8JsonReader(utf8Object);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                // With clearAbsentExpires false, stored ticks are kept even for a non-object
                // payload; the same flag governs the missing-expiry case when the object closes.
                if (clearAbsentExpires)
                {
                    hot.RemoveField(collection, documentId, "_lorrovex_expiresAtUtcTicks");
                }

                return false;
            }

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    if (!sawExpires && clearAbsentExpires)
                    {
                        hot.RemoveField(collection, documentId, "_lorrovex_expiresAtUtcTicks");
                    }

                    // Dotted wanted names are resolved after the top-level walk, as on the
                    // non-harvesting path.
                    FillNestedIndexFields(utf8Object, wanted, canonsOut, int64Out);
                    return true;
                }

                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    return false;
                }

                var nameSpan = reader.ValueSpan;
                var wantedIndex = MatchWanted(nameSpan, utf8Names);
                // The expiry test is acted on before the wanted index, so that property goes to
                // NoteExpires and never into canonsOut.
                var isExpires = nameSpan.SequenceEqual(ExpiresUtf8);
                var nameFits = nameSpan.Length <= nameBuffer.Length;
                if (nameFits)
                {
                    nameSpan.CopyTo(nameBuffer);
                }

                var nameLength = nameSpan.Length;
                if (!reader.Read())
                {
                    return false;
                }

                if (isExpires)
                {
                    sawExpires = true;
                    NoteExpires(ref reader, hot, collection, documentId);
                    continue;
                }

                // A nested object under a wanted property fails the whole extraction, as on the
                // non-harvesting path. Unwanted objects are skipped.
                if (reader.TokenType == JsonTokenType.StartObject)
                {
                    if (wantedIndex < 0)
                    {
                        reader.Skip();
                        continue;
                    }

                    return false;
                }

                if (reader.TokenType == JsonTokenType.StartArray)
                {
                    if (wantedIndex < 0)
                    {
                        reader.Skip();
                        continue;
                    }

                    if (!TryExtractArrayCanons(ref reader, out var list) || list == null)
                    {
                        return false;
                    }

                    if (list.Count > 0)
                    {
                        canonsOut[names[wantedIndex]] = list;
                    }

                    continue;
                }

                // With wanted {"qty"} and {"qty":7,"seq":3}, the catalog receives qty = 7 and seq
                // = 3, while canonsOut and int64Out receive only qty.
                if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out var number))
                {
                    // A wanted name uses its registered spelling; otherwise KnownHotName returns a
                    // shared string or decodes the raw bytes as they stand, escapes included.
                    var resolvedName = wantedIndex >= 0
                        ? names[wantedIndex]
                        : nameFits
                            ? KnownHotName(nameBuffer[..nameLength])
                            : string.Empty;

                    if (resolvedName.Length > 0)
                    {
                        hot.Set(collection, documentId, resolvedName, number);
                    }

                    if (wantedIndex >= 0)
                    {
                        canonsOut[resolvedName] = [LorrovexCanonicalIndexValue.FormatInt64(number)];
                        int64Out?[resolvedName] = number;
                    }

                    continue;
                }

                // Unwanted non-integer values are stepped over without touching the catalog.
                if (wantedIndex < 0)
                {
                    reader.Skip();
                    continue;
                }

                if (!TryFormatCanonicalToken(ref reader, out var canonical, out var asInt64))
                {
                    return false;
                }

                canonsOut[names[wantedIndex]] = [canonical];
                if (asInt64.HasValue)
                {
                    int64Out?[names[wantedIndex]] = asInt64.Value;
                }
            }

            // Reached only when the reader runs out of tokens before the root object closes.
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Same rules as HarvestTopLevelInt64: a string that parses as a date sets the ticks key to its
    /// UTC ticks, and any other value removes the key.
    /// </summary>
    private static void NoteExpires(ref Utf8JsonReader reader, LorrovexHotColumnCatalog hot, string collection, string documentId)
    {
        if (reader.TokenType == JsonTokenType.String &&
            DateTimeOffset.TryParse(
                reader.GetString(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var expires))
        {
            hot.Set(collection, documentId, "_lorrovex_expiresAtUtcTicks", expires.UtcTicks);
        }
        else
        {
            hot.RemoveField(collection, documentId, "_lorrovex_expiresAtUtcTicks");
        }
    }

    /// <summary>
    /// Resolves a property name for the catalog: one of the three known names comes back as a
    /// preallocated string, any other is decoded from UTF-8 into a new string.
    /// </summary>
    private static string KnownHotName(ReadOnlySpan<byte> utf8)
    {
        foreach (var known in KnownHotNames)
        {
            if (utf8.SequenceEqual(known.Utf8))
            {
                return known.Name;
            }
        }

        return Encoding.UTF8.GetString(utf8);
    }

    /// <summary>
    /// Tries the set's own lookup first, then a linear case-insensitive scan; when several
    /// registered names differ only by case, whichever the set enumerates first is returned.
    /// </summary>
    private static bool TryMatchWanted(HashSet<string> wanted, string name, out string registered)
    {
        if (wanted.Contains(name))
        {
            registered = name;
            return true;
        }

        foreach (var field in wanted)
        {
            if (string.Equals(field, name, StringComparison.OrdinalIgnoreCase))
            {
                registered = field;
                return true;
            }
        }

        registered = string.Empty;
        return false;
    }

    /// <summary>
    /// An exact byte match anywhere in the list beats an earlier ASCII case-insensitive match;
    /// otherwise the first case-insensitive index is returned, or -1. With ["QTY", "qty"] and input
    /// qty the result is 1, and with ["QTY"] alone it is 0.
    /// </summary>
    private static int MatchWanted(ReadOnlySpan<byte> name, byte[][] utf8Names)
    {
        var caseInsensitive = -1;
        for (var i = 0; i < utf8Names.Length; i++)
        {
            if (name.SequenceEqual(utf8Names[i]))
            {
                return i;
            }

            if (caseInsensitive < 0 && AsciiEqualsIgnoreCase(name, utf8Names[i]))
            {
                caseInsensitive = i;
            }
        }

        return caseInsensitive;
    }

    /// <summary>
    /// Folds only ASCII A to Z; every other byte, including each byte of a multi-byte UTF-8
    /// character, must match exactly, so names differing only in the case of non-ASCII letters do
    /// not match. Lengths are compared in bytes.
    /// </summary>
    private static bool AsciiEqualsIgnoreCase(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
    {
        if (left.Length != right.Length)
        {
            return false;
        }

        for (var i = 0; i < left.Length; i++)
        {
            var a = left[i];
            var b = right[i];
            if (a is >= (byte)'A' and <= (byte)'Z')
            {
                // Adding 32 maps 'A' (65) to 'a' (97).
                a += 32;
            }

            if (b is >= (byte)'A' and <= (byte)'Z')
            {
                b += 32;
            }

            if (a != b)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the cached arrays only when the set has the same count and enumerates to the same
    /// names in the same order; otherwise it encodes every name and replaces the cache. Two sets
    /// with equal contents can enumerate differently, which only costs a re-encode. The returned
    /// arrays are this thread's cache and are only read by the caller.
    /// </summary>
    private static void LoadWantedUtf8(HashSet<string> wanted, out string[] names, out byte[][] utf8)
    {
        var cached = t_wantedNames;
        if (cached != null && cached.Length == wanted.Count)
        {
            var cachedUtf8 = t_wantedUtf8;
            if (cachedUtf8 != null)
            {
                var match = true;
                var i = 0;
                foreach (var field in wanted)
                {
                    if (i >= cached.Length || !string.Equals(cached[i], field, StringComparison.Ordinal))
                    {
                        match = false;
                        break;
                    }

                    i++;
                }

                if (match && i == cached.Length)
                {
                    names = cached;
                    utf8 = cachedUtf8;
                    return;
                }
            }
        }

        names = new string[wanted.Count];
        utf8 = new byte[wanted.Count][];
        var idx = 0;
        foreach (var field in wanted)
        {
            names[idx] = field;
            utf8[idx] = Encoding.UTF8.GetBytes(field);
            idx++;
        }

        // Stored per thread so the next call on this thread with the same set skips the encoding.
        t_wantedNames = names;
        t_wantedUtf8 = utf8;
    }

    #endregion

    #region Field patch (hot path)

    /// <summary>
    /// Locates an int64 property value without full DOM allocation on hit.
    /// Dotted <paramref name="fieldName"/> selects nested objects (<c>payload.qty</c>).
    /// </summary>
    internal static bool TryLocateInt64Token(
        ReadOnlySpan<byte> utf8Object,
        string fieldName,
        out long value,
        out int valueStart,
        out int valueLength)
    {
        // A dot anywhere in the name selects the nested walk; a plain name is matched among
        // top-level properties only, so a property whose own name contains a dot cannot be located
        // here.
        if (!fieldName.Contains('.', StringComparison.Ordinal))
        {
            return TryLocateTopLevelInt64Token(utf8Object, fieldName, out value, out valueStart, out valueLength);
        }

        return TryLocateNestedInt64Token(utf8Object, fieldName, out value, out valueStart, out valueLength);
    }

    /// <summary>
    /// The located span for a string includes its surrounding quotes, so a splice replaces the
    /// whole literal.
    /// </summary>
    internal static bool TryLocateStringToken(
        ReadOnlySpan<byte> utf8Object,
        string fieldName,
        out string value,
        out int valueStart,
        out int valueLength)
    {
        if (!fieldName.Contains('.', StringComparison.Ordinal))
        {
            return TryLocateTopLevelStringToken(utf8Object, fieldName, out value, out valueStart, out valueLength);
        }

        return TryLocateNestedStringToken(utf8Object, fieldName, out value, out valueStart, out valueLength);
    }

    internal static bool TryLocateBoolToken(
        ReadOnlySpan<byte> utf8Object,
        string fieldName,
        out bool value,
        out int valueStart,
        out int valueLength)
    {
        if (!fieldName.Contains('.', StringComparison.Ordinal))
        {
            return TryLocateTopLevelBoolToken(utf8Object, fieldName, out value, out valueStart, out valueLength);
        }

        return TryLocateNestedBoolToken(utf8Object, fieldName, out value, out valueStart, out valueLength);
    }

    /// <summary>
    /// Utf8JsonReader is a struct, so located is a copy still positioned on the leaf token, and
    /// TryGetInt64 reads that token.
    /// </summary>
    private static bool TryLocateNestedInt64Token(
        ReadOnlySpan<byte> utf8Object,
        string fieldName,
        out long value,
        out int valueStart,
        out int valueLength)
    {
        value = 0;
        if (!TryLocateNestedValue(utf8Object, fieldName, out valueStart, out valueLength, out var token, out var located))
        {
            return false;
        }

        return token == JsonTokenType.Number && located.TryGetInt64(out value);
    }

    private static bool TryLocateNestedStringToken(
        ReadOnlySpan<byte> utf8Object,
        string fieldName,
        out string value,
        out int valueStart,
        out int valueLength)
    {
        value = null;
        if (!TryLocateNestedValue(utf8Object, fieldName, out valueStart, out valueLength, out var token, out var located))
        {
            return false;
        }

        if (token != JsonTokenType.String)
        {
            return false;
        }

        // GetString returns the unescaped text, while the located span still covers the literal as
        // written.
        value = located.GetString();
        return value != null;
    }

    private static bool TryLocateNestedBoolToken(
        ReadOnlySpan<byte> utf8Object,
        string fieldName,
        out bool value,
        out int valueStart,
        out int valueLength)
    {
        value = false;
        if (!TryLocateNestedValue(utf8Object, fieldName, out valueStart, out valueLength, out var token, out var located))
        {
            return false;
        }

        if (token is not (JsonTokenType.True or JsonTokenType.False))
        {
            return false;
        }

        // Only true or false qualify; a null leaf or the string "true" fails.
        value = token == JsonTokenType.True;
        return true;
    }

    /// <summary>
    /// Follows the path one object level at a time: at each level it compares property names with
    /// the current segment, skips non-matching values whole, and on a match either returns the leaf
    /// token or requires an object and moves one segment deeper. An object that closes without the
    /// needed name, or a non-object under a non-final segment, ends with false. For
    /// {"payload":{"qty":4}} and "payload.qty", the leaf is the token 4 with valueLength 1.
    /// </summary>
    private static bool TryLocateNestedValue(
        ReadOnlySpan<byte> utf8Object,
        string fieldName,
        out int valueStart,
        out int valueLength,
        out JsonTokenType token,
        out Utf8JsonReader located)
    {
        valueStart = 0;
        valueLength = 0;
        token = JsonTokenType.None;
        located = default;
        if (utf8Object.IsEmpty || string.IsNullOrEmpty(fieldName))
        {
            return false;
        }

        var segments = fieldName.Split('.');
        // Single-segment names belong to the top-level locators.
        if (segments.Length < 2)
        {
            return false;
        }

        try
        {
            var reader = new Utf8JsonReader(utf8Object);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return false;
            }

            var segment = 0;
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    return false;
                }

                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    return false;
                }

                var match = reader.ValueTextEquals(segments[segment]);
                if (!reader.Read())
                {
                    return false;
                }

                if (!match)
                {
                    reader.Skip();
                    continue;
                }

                if (segment == segments.Length - 1)
                {
                    token = reader.TokenType;
                    // TokenStartIndex and BytesConsumed are longs; the checked casts throw on
                    // overflow instead of yielding a wrapped offset. A string spans from its
                    // opening quote to just past the closing one, so "ab" gives length 4, while a
                    // number or literal spans only its own bytes, so true gives 4 and false 5.
                    valueStart = checked((int)reader.TokenStartIndex);
                    valueLength = token == JsonTokenType.String
                        ? checked((int)reader.BytesConsumed - valueStart)
                        : reader.ValueSpan.Length;
                    located = reader;
                    return valueLength > 0;
                }

                if (reader.TokenType != JsonTokenType.StartObject)
                {
                    return false;
                }

                segment++;
            }

            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Same patch, with the new value discarded.
    /// </summary>
    public static byte[] PatchInt64Field(ReadOnlySpan<byte> utf8Object, string fieldName, long delta)
    {
        return PatchInt64Field(utf8Object, fieldName, delta, out _);
    }

    /// <summary>
    /// Adds delta to the current int64 and splices the new digits over the old ones; newValue
    /// reports the stored result. The field must already exist as an integer in long range, found
    /// by the same top-level or dotted rules as TryLocateInt64Token.
    /// </summary>
    public static byte[] PatchInt64Field(ReadOnlySpan<byte> utf8Object, string fieldName, long delta, out long newValue)
    {
        if (!TryLocateInt64Token(utf8Object, fieldName, out var current, out var valueStart, out var valueLength))
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                $"Field '{fieldName}' must exist as an int64.");
        }

        // checked arithmetic throws OverflowException instead of wrapping, so long.MaxValue plus 1
        // fails before any output is built.
        newValue = checked(current + delta);
        // 20 bytes hold the longest int64 text, -9223372036854775808.
        Span<byte> token = stackalloc byte[20];
        if (!Utf8Formatter.TryFormat(newValue, token, out var tokenLength))
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                $"Field '{fieldName}' int64 format failed.");
        }

        // The result can change length: 9 plus 1 turns a one-byte token into the two bytes 10.
        return SpliceUtf8Token(utf8Object, valueStart, valueLength, token[..tokenLength]);
    }

    /// <summary>
    /// Overwrites a top-level int64 field with <paramref name="value"/> by splicing the number
    /// token; the field must already exist as an int64, as for <see cref="PatchInt64Field(ReadOnlySpan{byte}, string, long)"/>.
    /// </summary>
    public static byte[] PatchSetInt64Field(ReadOnlySpan<byte> utf8Object, string fieldName, long value)
    {
        // Same splice as PatchInt64Field but ignoring the current value; located through
        // TryLocateInt64Token, so a dotted name reaches a nested field as well.
        if (!TryLocateInt64Token(utf8Object, fieldName, out _, out var valueStart, out var valueLength))
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                $"Field '{fieldName}' must exist as an int64.");
        }

        Span<byte> token = stackalloc byte[20];
        if (!Utf8Formatter.TryFormat(value, token, out var tokenLength))
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                $"Field '{fieldName}' int64 format failed.");
        }

        return SpliceUtf8Token(utf8Object, valueStart, valueLength, token[..tokenLength]);
    }

    /// <summary>
    /// Always returns a new array: the patched buffer, or a plain copy when the field already holds
    /// value.
    /// </summary>
    public static byte[] PatchBoolField(ReadOnlySpan<byte> utf8Object, string fieldName, bool value)
    {
        return PatchBoolFieldIfChanged(utf8Object, fieldName, value) ?? utf8Object.ToArray();
    }

    /// <summary>
    /// These equality helpers return false when the field is missing or holds another token type;
    /// dotted names are followed into nested objects by the locators they call.
    /// </summary>
    public static bool TopLevelBoolEquals(ReadOnlySpan<byte> utf8Object, string fieldName, bool value)
    {
        return TryLocateBoolToken(utf8Object, fieldName, out var current, out _, out _) && current == value;
    }

    public static bool TopLevelInt64Equals(ReadOnlySpan<byte> utf8Object, string fieldName, long value)
    {
        return TryLocateInt64Token(utf8Object, fieldName, out var current, out _, out _) && current == value;
    }

    public static bool TopLevelStringEquals(ReadOnlySpan<byte> utf8Object, string fieldName, string value)
    {
        return TryLocateStringToken(utf8Object, fieldName, out var current, out _, out _) &&
               string.Equals(current, value, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns null when the field already equals value, so no new buffer is built; otherwise
    /// splices true or false, which can change the length: true (4 bytes) to false (5 bytes) grows
    /// the document by one byte.
    /// </summary>
    public static byte[] PatchBoolFieldIfChanged(ReadOnlySpan<byte> utf8Object, string fieldName, bool value)
    {
        if (!TryLocateBoolToken(utf8Object, fieldName, out var current, out var valueStart, out var valueLength))
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                $"Field '{fieldName}' must exist as a boolean.");
        }

        if (current == value)
        {
            return null;
        }

        var token = value ? "true"u8 : "false"u8;
        return SpliceUtf8Token(utf8Object, valueStart, valueLength, token);
    }

    /// <summary>
    /// Replaces a string field with a JSON string literal without a full DOM round-trip on hit.
    /// Falls back to error when the field is missing (upsert semantics belong in callers).
    /// </summary>
    public static byte[] PatchSetStringField(ReadOnlySpan<byte> utf8Object, string fieldName, string value)
    {
        if (!TryLocateStringToken(utf8Object, fieldName, out _, out var valueStart, out var valueLength))
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                $"Field '{fieldName}' must exist as a string.");
        }

        var token = EncodeJsonStringLiteral(value);
        return SpliceUtf8Token(utf8Object, valueStart, valueLength, token);
    }

    public static byte[] PatchUnsetTopLevelField(ReadOnlySpan<byte> utf8Object, string fieldName)
    {
        // Delegates to PatchUnsetField, so a dotted name removes a nested property too.
        return PatchUnsetField(utf8Object, fieldName);
    }

    /// <summary>Removes a dotted nested property (one allocation per write, cold path).</summary>
    public static byte[] PatchUnsetField(ReadOnlySpan<byte> utf8Object, string fieldName)
    {
        // Rewrites the whole document through Utf8JsonWriter, so whitespace from the input is not
        // kept and the output is compact. It throws when the root is not an object or no property
        // matched the path; malformed JSON surfaces as JsonException from the reader.
        using var output = new MemoryStream(utf8Object.Length);
        using var writer = new Utf8JsonWriter(output);
        var reader = new Utf8JsonReader(utf8Object);
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "Document must be a JSON object.");
        }

        // "a.b" becomes ["a", "b"]; matching is ordinal and exact, unlike the case-insensitive
        // fallback of extraction.
        var path = fieldName.Split('.');
        if (!WriteObjectOmitting(ref reader, writer, path))
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                $"Field '{fieldName}' was not found.");
        }

        // Flush moves the writer's buffered bytes into the stream before ToArray reads it.
        writer.Flush();
        return output.ToArray();
    }

    /// <summary>
    /// Copies the object the reader is on into writer, dropping every property whose name equals
    /// the last segment at the level the path leads to, and returns whether anything was dropped at
    /// or below this level. For {"a":{"b":1,"c":2}} and "a.b" it writes {"a":{"c":2}} and returns
    /// true. A segment naming a non-object value is copied unchanged, which counts as not found.
    /// </summary>
    private static bool WriteObjectOmitting(ref Utf8JsonReader reader, Utf8JsonWriter writer, ReadOnlySpan<string> path)
    {
        writer.WriteStartObject();
        var removed = false;
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                break;
            }

            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                throw new LorrovexPersistenceException(
                    LorrovexPersistenceErrorCode.InvalidArgument,
                    "Document must be a JSON object.");
            }

            var name = reader.GetString() ?? string.Empty;
            if (!reader.Read())
            {
                throw new LorrovexPersistenceException(
                    LorrovexPersistenceErrorCode.InvalidArgument,
                    "Field path is truncated.");
            }

            var omitLeaf = path.Length == 1 && string.Equals(name, path[0], StringComparison.Ordinal);
            var descend = path.Length > 1 &&
                          string.Equals(name, path[0], StringComparison.Ordinal) &&
                          reader.TokenType == JsonTokenType.StartObject;
            if (omitLeaf)
            {
                // A dropped container is skipped whole so the next Read lands on the following
                // property; a scalar is already fully read.
                if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
                {
                    reader.Skip();
                }

                removed = true;
                continue;
            }

            writer.WritePropertyName(name);
            if (descend)
            {
                // The recursion consumes the child object through its EndObject and writes it,
                // even when nothing inside was dropped.
                removed |= WriteObjectOmitting(ref reader, writer, path[1..]);
                continue;
            }

            // Copies the value through a parsed JsonDocument and leaves the reader on its last
            // token, so the loop's next Read continues with the next property.
            CopyCurrentValue(ref reader, writer);
        }

        writer.WriteEndObject();
        return removed;
    }

    /// <summary>
    /// Patch operations are journaled with a null JSON payload and the field change binary-encoded
    /// by LorrovexBinaryJournalPatchPayload.
    /// </summary>
    internal static LorrovexWriteOperation BuildSetInt64Operation(
        string collection,
        string documentId,
        string fieldName,
        long value)
    {
        return new LorrovexWriteOperation(
            LorrovexWriteOperationKind.SetInt64Field,
            collection,
            documentId,
            Payload: null,
            LorrovexBinaryJournalPatchPayload.EncodeSetInt64(fieldName, value));
    }

    internal static LorrovexWriteOperation BuildSetStringOperation(
        string collection,
        string documentId,
        string fieldName,
        string value)
    {
        return new LorrovexWriteOperation(
            LorrovexWriteOperationKind.SetStringField,
            collection,
            documentId,
            Payload: null,
            LorrovexBinaryJournalPatchPayload.EncodeSetString(fieldName, value));
    }

    internal static LorrovexWriteOperation BuildUnsetOperation(
        string collection,
        string documentId,
        string fieldName)
    {
        return new LorrovexWriteOperation(
            LorrovexWriteOperationKind.UnsetField,
            collection,
            documentId,
            Payload: null,
            LorrovexBinaryJournalPatchPayload.EncodeUnset(fieldName));
    }

    private static byte[] EncodeJsonStringLiteral(string value)
    {
        using var output = new MemoryStream();
        using var writer = new Utf8JsonWriter(output);
        // Writes a single JSON string value, quotes included.
        writer.WriteStringValue(value);
        writer.Flush();
        return output.ToArray();
    }

    private static void CopyCurrentValue(ref Utf8JsonReader reader, Utf8JsonWriter writer)
    {
        // ParseValue reads the full value from the reader's position; disposing the document
        // returns its pooled buffers.
        using var document = JsonDocument.ParseValue(ref reader);
        document.RootElement.WriteTo(writer);
    }

    #endregion

    #region Projected reads (section / full paths)

    /// <summary>
    /// Captures top-level properties named in fieldNames, matched by exact ordinal name, as int64,
    /// bool or string values; fractional or out-of-range numbers, null, objects and arrays are left
    /// out. The scan stops once every distinct wanted name has a value, and true means at least one
    /// was captured. values is always replaced by a new dictionary, which stays empty on every
    /// false return.
    /// </summary>
    public static bool TryReadProjectedFields(
        ReadOnlySpan<byte> utf8Object,
        IReadOnlyList<string> fieldNames,
        out IReadOnlyDictionary<string, LorrovexProjectedFieldValue> values)
    {
        ArgumentNullException.ThrowIfNull(fieldNames);
        values = new Dictionary<string, LorrovexProjectedFieldValue>(StringComparer.Ordinal);
        if (fieldNames.Count == 0 || utf8Object.IsEmpty)
        {
            return false;
        }

        try
        {
            var wanted = new HashSet<string>(fieldNames, StringComparer.Ordinal);
            var projected = new Dictionary<string, LorrovexProjectedFieldValue>(StringComparer.Ordinal);
            var reader = new Utf8JsonReader(utf8Object);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return false;
            }

            // Duplicates in fieldNames collapse in the set, so ["a","a","b"] stops as soon as a
            // and b are found.
            while (reader.Read() && projected.Count < wanted.Count)
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    break;
                }

                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    return false;
                }

                var name = reader.GetString() ?? string.Empty;
                if (!reader.Read())
                {
                    return false;
                }

                if (wanted.Contains(name))
                {
                    switch (reader.TokenType)
                    {
                        case JsonTokenType.Number:
                            if (reader.TryGetInt64(out var number))
                            {
                                projected[name] = new LorrovexProjectedFieldValue(number);
                            }

                            break;
                        case JsonTokenType.True:
                            projected[name] = new LorrovexProjectedFieldValue(true);
                            break;
                        case JsonTokenType.False:
                            projected[name] = new LorrovexProjectedFieldValue(false);
                            break;
                        case JsonTokenType.String:
                        {
                            var stringValue = reader.GetString();
                            if (stringValue != null)
                            {
                                projected[name] = new LorrovexProjectedFieldValue(stringValue);
                            }

                            break;
                        }
                        default:
                            // Objects and arrays are skipped whole; Skip does nothing for null.
                            reader.Skip();
                            break;
                    }
                }
                else
                {
                    reader.Skip();
                }
            }

            values = projected;
            return projected.Count > 0;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Fast-path decoding of a fixed-length float vector from a top-level JSON property. Sets
    /// <paramref name="values"/> and returns <c>true</c> when the payload holds a numeric array of
    /// exactly <paramref name="dimensions"/> entries; otherwise returns <c>false</c>.
    /// </summary>
    public static bool TryReadFloatArray(
        ReadOnlySpan<byte> utf8Object,
        string fieldName,
        int dimensions,
        out float[] values)
    {
        values = null;
        if (utf8Object.IsEmpty || string.IsNullOrEmpty(fieldName) || dimensions <= 0)
        {
            return false;
        }

        try
        {
            var reader = new Utf8JsonReader(utf8Object);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return false;
            }

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    return false;
                }

                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    return false;
                }

                var match = reader.ValueTextEquals(fieldName);
                if (!reader.Read())
                {
                    return false;
                }

                if (!match)
                {
                    reader.Skip();
                    continue;
                }

                if (reader.TokenType != JsonTokenType.StartArray)
                {
                    return false;
                }

                // The array must hold exactly dimensions numbers: with dimensions 3, [1,2] fails
                // the count check and [1,2,3,4] fails on its fourth element. Only the first
                // property with a matching name is considered.
                var vector = new float[dimensions];
                var index = 0;
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    if (index >= dimensions || reader.TokenType != JsonTokenType.Number)
                    {
                        return false;
                    }

                    vector[index++] = reader.GetSingle();
                }

                if (index != dimensions)
                {
                    return false;
                }

                values = vector;
                return true;
            }

            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    #endregion

    #region Indexed query match

    /// <summary>
    /// Reads the field's canonical key, trying the general extractor and then the nested path walk,
    /// and tests it against the query. For an array field only the key of its first distinct
    /// element is compared.
    /// </summary>
    internal static bool MatchesIndexedQuery(ReadOnlySpan<byte> utf8, string fieldName, LorrovexIndexedFieldQuery query)
    {
        var extracted = TryReadCanonicalField(utf8, fieldName, out var canonical) ||
                        TryReadNestedCanonicalField(utf8, fieldName, out canonical);
        // Exists is tested before the missing-field arm, so it sees both outcomes and can match a
        // missing field when MustExist is false; every other query fails on a missing field. A
        // range matches when MinInclusive <= key < MaxExclusive under
        // LorrovexCanonicalIndexValue.Compare, a null bound leaving that side open. A regex
        // applies only to keys starting with s: and sees the rest, so key s:abc is matched as abc.
        // Unknown query types never match.
        return query switch
        {
            LorrovexIndexedFieldExistsQuery exists => exists.MustExist == extracted,
            _ when !extracted => false,
            LorrovexIndexedFieldEqualsValueQuery eq => string.Equals(canonical, eq.Value, StringComparison.Ordinal),
            LorrovexIndexedFieldRangeQuery range =>
                (range.MinInclusive == null || LorrovexCanonicalIndexValue.Compare(canonical, range.MinInclusive) >= 0) &&
                (range.MaxExclusive == null || LorrovexCanonicalIndexValue.Compare(canonical, range.MaxExclusive) < 0),
            LorrovexIndexedFieldInValuesQuery membership => ContainsCanonical(membership.Values, canonical),
            LorrovexIndexedFieldRegexQuery regex =>
                canonical.StartsWith("s:", StringComparison.Ordinal) &&
                regex.IsMatch(canonical[2..]),
            _ => false
        };
    }

    /// <summary>
    /// Ordinal linear scan; an empty collection never contains the key.
    /// </summary>
    private static bool ContainsCanonical(IReadOnlyCollection<string> values, string canonical)
    {
        foreach (var item in values)
        {
            if (string.Equals(item, canonical, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    #endregion

    #region Token splice helpers

    /// <summary>
    /// First top-level property with the decoded name wins, and its value must be a string. For
    /// {"n":"ab"} the opening quote is at byte 5 and BytesConsumed is 9, so valueStart is 5 and
    /// valueLength 4.
    /// </summary>
    private static bool TryLocateTopLevelStringToken(
        ReadOnlySpan<byte> utf8Object,
        string fieldName,
        out string value,
        out int valueStart,
        out int valueLength)
    {
        value = null;
        valueStart = 0;
        valueLength = 0;
        if (utf8Object.IsEmpty || string.IsNullOrEmpty(fieldName))
        {
            return false;
        }

        try
        {
            var reader = new Utf8JsonReader(utf8Object);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return false;
            }

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    return false;
                }

                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    return false;
                }

                var match = reader.ValueTextEquals(fieldName);
                if (!reader.Read())
                {
                    return false;
                }

                if (match)
                {
                    if (reader.TokenType != JsonTokenType.String)
                    {
                        return false;
                    }

                    value = reader.GetString();
                    valueStart = checked((int)reader.TokenStartIndex);
                    valueLength = checked((int)reader.BytesConsumed - valueStart);
                    return valueLength > 0;
                }

                reader.Skip();
            }

            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the result in a new array and never writes to utf8Object. Equal lengths copy the
    /// buffer and overwrite in place; otherwise prefix, replacement and tail go into an array
    /// resized by the difference. For {"n":9} with valueStart 5, valueLength 1 and replacement 10,
    /// the output has 7 - 1 + 2 = 8 bytes: {"n":10}.
    /// </summary>
    private static byte[] SpliceUtf8Token(ReadOnlySpan<byte> utf8Object, int valueStart, int valueLength, ReadOnlySpan<byte> replacement)
    {
        if (replacement.Length == valueLength)
        {
            var copy = utf8Object.ToArray();
            replacement.CopyTo(copy.AsSpan(valueStart));
            return copy;
        }

        var output = new byte[utf8Object.Length - valueLength + replacement.Length];
        utf8Object[..valueStart].CopyTo(output);
        replacement.CopyTo(output.AsSpan(valueStart));
        var tail = utf8Object[(valueStart + valueLength)..];
        tail.CopyTo(output.AsSpan(valueStart + replacement.Length));
        return output;
    }

    /// <summary>
    /// The located span is the number as written, so -12 gives valueLength 3; fractional or
    /// out-of-range numbers are not located, and only the first property with the name is checked.
    /// </summary>
    private static bool TryLocateTopLevelInt64Token(
        ReadOnlySpan<byte> utf8Object,
        string fieldName,
        out long value,
        out int valueStart,
        out int valueLength)
    {
        value = 0;
        valueStart = 0;
        valueLength = 0;
        if (utf8Object.IsEmpty || string.IsNullOrEmpty(fieldName))
        {
            return false;
        }

        try
        {
            var reader = new Utf8JsonReader(utf8Object);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return false;
            }

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    return false;
                }

                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    return false;
                }

                var match = reader.ValueTextEquals(fieldName);
                if (!reader.Read())
                {
                    return false;
                }

                if (match)
                {
                    if (reader.TokenType != JsonTokenType.Number || !reader.TryGetInt64(out value))
                    {
                        return false;
                    }

                    valueStart = checked((int)reader.TokenStartIndex);
                    valueLength = reader.ValueSpan.Length;
                    return valueLength > 0;
                }

                reader.Skip();
            }

            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// valueLength is 4 for true and 5 for false, which is what lets a boolean flip resize the
    /// document.
    /// </summary>
    private static bool TryLocateTopLevelBoolToken(
        ReadOnlySpan<byte> utf8Object,
        string fieldName,
        out bool value,
        out int valueStart,
        out int valueLength)
    {
        value = false;
        valueStart = 0;
        valueLength = 0;
        if (utf8Object.IsEmpty || string.IsNullOrEmpty(fieldName))
        {
            return false;
        }

        try
        {
            var reader = new Utf8JsonReader(utf8Object);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return false;
            }

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    return false;
                }

                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    return false;
                }

                var match = reader.ValueTextEquals(fieldName);
                if (!reader.Read())
                {
                    return false;
                }

                if (match)
                {
                    if (reader.TokenType is not (JsonTokenType.True or JsonTokenType.False))
                    {
                        return false;
                    }

                    value = reader.TokenType == JsonTokenType.True;
                    valueStart = checked((int)reader.TokenStartIndex);
                    valueLength = reader.ValueSpan.Length;
                    return valueLength > 0;
                }

                reader.Skip();
            }

            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    #endregion

    #region Journal encoding helpers

    /// <summary>
    /// Same journal shape as the other builders: null JSON payload, with field and delta
    /// binary-encoded.
    /// </summary>
    internal static LorrovexWriteOperation BuildIncrementOperation(
        string collection,
        string documentId,
        string fieldName,
        long delta)
    {
        return new LorrovexWriteOperation(
            LorrovexWriteOperationKind.IncrementInt64Field,
            collection,
            documentId,
            Payload: null,
            LorrovexBinaryJournalPatchPayload.EncodeIncrement(fieldName, delta));
    }

    internal static LorrovexWriteOperation BuildSetBoolOperation(
        string collection,
        string documentId,
        string fieldName,
        bool value)
    {
        return new LorrovexWriteOperation(
            LorrovexWriteOperationKind.SetBoolField,
            collection,
            documentId,
            Payload: null,
            LorrovexBinaryJournalPatchPayload.EncodeSetBool(fieldName, value));
    }

    /// <summary>
    /// Decodes the JSON form of a patch operation: "field" must be a non-empty string; a "delta"
    /// property, whatever else is present, makes it an increment, and a delta number with a
    /// fraction or beyond long range throws JournalCorrupt. Otherwise a boolean "value" makes it a
    /// bool set, and anything else throws JournalCorrupt. {"field":"qty","delta":2} gives delta 2
    /// with isSetBool false; {"field":"on","value":true} sets isSetBool and setBool.
    /// </summary>
    internal static void ParsePatchPayload(
        JsonElement payload,
        out string fieldName,
        out long delta,
        out bool setBool,
        out bool isSetBool)
    {
        fieldName = string.Empty;
        delta = 0;
        setBool = false;
        isSetBool = false;
        if (!payload.TryGetProperty("field", out var fieldElement) || fieldElement.ValueKind != JsonValueKind.String)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.JournalCorrupt,
                "Patch operation missing field name.");
        }

        fieldName = fieldElement.GetString() ?? string.Empty;
        if (fieldName.Length == 0)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.JournalCorrupt,
                "Patch operation field name empty.");
        }

        if (payload.TryGetProperty("delta", out var deltaElement))
        {
            if (!deltaElement.TryGetInt64(out delta))
            {
                throw new LorrovexPersistenceException(
                    LorrovexPersistenceErrorCode.JournalCorrupt,
                    "Patch increment delta invalid.");
            }

            return;
        }

        // The pattern reads as ValueKind is (True or False); the string "true" does not count.
        if (payload.TryGetProperty("value", out var valueElement) &&
            valueElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            isSetBool = true;
            setBool = valueElement.GetBoolean();
            return;
        }

        throw new LorrovexPersistenceException(
            LorrovexPersistenceErrorCode.JournalCorrupt,
            "Patch operation missing delta or value.");
    }

    #endregion
}
