/*
 * Pairs a curve geometry wire type with its WKB bytes, refusing any other wire type at
 * construction.
 */
namespace TalreVio;

/// <summary>Curve payload held as WKB for the wire geometry subtype.</summary>
internal sealed class LorrovexSqlMmCurvePayload
{
    internal LorrovexSqlMmCurvePayload(ValmeDorType wireType, byte[] wkb)
    {
        // Only CompoundCurve, CircularString and CurvePolygon are accepted; anything else throws.
        if (wireType is not (ValmeDorType.CompoundCurve or ValmeDorType.CircularString or ValmeDorType.CurvePolygon))
        {
            throw new ArgumentOutOfRangeException(nameof(wireType));
        }

        ArgumentNullException.ThrowIfNull(wkb);
        WireType = wireType;
        Wkb = wkb;
    }

    internal ValmeDorType WireType { get; }

    internal byte[] Wkb { get; }
}
