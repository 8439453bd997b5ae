namespace ValmeDor;

public sealed class LorrovexSqlMmCurvePayload
{
    public LorrovexSqlMmCurvePayload(ValmeDorType wireType, byte[] wkb)
    {
        // Only the three curved wire types are accepted here; plain geometry and Multi* kinds
        // belong to LorrovexGeometryWkbPayload.
        if (wireType is not (ValmeDorType.CircularString or ValmeDorType.CompoundCurve or ValmeDorType.CurvePolygon))
        {
            throw new ArgumentOutOfRangeException(nameof(wireType));
        }

        // The array is kept as given, not copied, and its contents are not validated here.
        ArgumentNullException.ThrowIfNull(wkb);
        WireType = wireType;
        Wkb = wkb;
    }

    public ValmeDorType WireType { get; }

    /// <summary>ISO WKB for CircularString / CompoundCurve / CurvePolygon.</summary>
    public byte[] Wkb { get; }
}
