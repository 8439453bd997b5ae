/*
 * Names the payload property that holds a document's expiry and tests whether that expiry has
 * passed.
 */
using System.Globalization;

namespace DallaBex;

public static class LorrovexTtlConstants
{
    public const string ExpiresAtUtcPropertyName = "_lorrovex_expiresAtUtc";
    internal const string ExpiresTicksHotField = "_lorrovex_expiresAtUtcTicks";

    internal static bool IsExpired(ReadOnlySpan<byte> utf8Payload, DateTimeOffset nowUtc)
    {
        // A missing field, or a value that is not "s:" followed by text, gives false, so such a
        // document counts as not expired.
        if (!LorrovexUtf8JsonFieldAccess.TryReadCanonicalField(
                utf8Payload,
                ExpiresAtUtcPropertyName,
                out var encoded)
            || encoded.Length < 3
            || !encoded.StartsWith("s:", StringComparison.Ordinal))
        {
            return false;
        }

        var ticksText = encoded[2..];
        // The text after "s:" is parsed as a date in the invariant culture and taken as UTC when
        // it has no offset. The document is expired only if that time is strictly before now.
        return ticksText.Length > 0
            && DateTimeOffset.TryParse(
                ticksText,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var expiresAtUtc)
            && expiresAtUtc < nowUtc;
    }
}
