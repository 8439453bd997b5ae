/*
 * Holds a fixed table of supported wire layouts, each row built by Entry, and indexes it two ways
 * when the type initializes: by wire enum and by canonical name. Lookups by wire type or by
 * trimmed canonical name read those two dictionaries, and parsing reuses the name lookup. The
 * group properties filter the ordered table by inclusive wire-value ranges, so they run again on
 * each enumeration.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace ValmeDor;

/// <summary>Supported Valmedor layouts.</summary>
public static class ValmeDorTypeCatalog
{
    /// <summary>
    /// Rows that omit supportsIndex or operatorCandidate take true for both. IntPtr and UIntPtr are
    /// the only rows that leave themselves out of operator candidates. Rows such as string, binary
    /// and geometry pass null instead of a byte count, and SiUnit takes its size from
    /// LorrovexSiUnit.CellByteLength.
    /// </summary>
    private static readonly ImmutableArray<ValmeDorTypeInfo> AllOrdered =
    [
        Entry(ValmeDorType.Int32, "int32", "Int32", 4),
        Entry(ValmeDorType.Utf8String, "string", "String", null),
        Entry(ValmeDorType.Boolean, "boolean", "Boolean", 1, supportsIndex: false),
        Entry(ValmeDorType.Byte, "byte", "Byte", 1, supportsIndex: false),
        Entry(ValmeDorType.SByte, "sbyte", "SByte", 1, supportsIndex: false),
        Entry(ValmeDorType.Int16, "int16", "Int16", 2, supportsIndex: false),
        Entry(ValmeDorType.UInt16, "uint16", "UInt16", 2, supportsIndex: false),
        Entry(ValmeDorType.UInt32, "uint32", "UInt32", 4),
        Entry(ValmeDorType.Int64, "int64", "Int64", 8),
        Entry(ValmeDorType.UInt64, "uint64", "UInt64", 8),
        Entry(ValmeDorType.Single, "single", "Single", 4, supportsIndex: false),
        Entry(ValmeDorType.Double, "double", "Double", 8, supportsIndex: false),
        Entry(ValmeDorType.Decimal, "decimal", "Decimal", 16, supportsIndex: false),
        Entry(ValmeDorType.Char, "char", "Char", 2, supportsIndex: false),
        Entry(ValmeDorType.Binary, "binary", "Byte[]", null, supportsIndex: false),
        Entry(ValmeDorType.Guid, "guid", "Guid", 16, supportsIndex: false),
        Entry(ValmeDorType.DateTime, "datetime", "DateTime", 8, supportsIndex: false),
        Entry(ValmeDorType.DateTimeOffset, "datetimeoffset", "DateTimeOffset", 10, supportsIndex: false),
        Entry(ValmeDorType.TimeSpan, "timespan", "TimeSpan", 8, supportsIndex: false),
        Entry(ValmeDorType.IntPtr, "intptr", "IntPtr", 8, supportsIndex: false, operatorCandidate: false),
        Entry(ValmeDorType.UIntPtr, "uintptr", "UIntPtr", 8, supportsIndex: false, operatorCandidate: false),
        Entry(ValmeDorType.JsonUtf8, "jsonutf8", "String", null),
        Entry(ValmeDorType.DateOnly, "dateonly", "DateOnly", 4),
        Entry(ValmeDorType.TimeOnly, "timeonly", "TimeOnly", 8),
        Entry(ValmeDorType.Half, "half", "Half", 2),
        Entry(ValmeDorType.Int128, "int128", "Int128", 16),
        Entry(ValmeDorType.UInt128, "uint128", "UInt128", 16),
        Entry(ValmeDorType.BigInteger, "biginteger", "BigInteger", null),
        Entry(ValmeDorType.Complex, "complex", "Complex", 16),
        Entry(ValmeDorType.Vector2, "vector2", "Vector2", 8),
        Entry(ValmeDorType.Vector3, "vector3", "Vector3", 12),
        Entry(ValmeDorType.Vector4, "vector4", "Vector4", 16),
        Entry(ValmeDorType.Matrix3x2, "matrix3x2", "Matrix3x2", 24),
        Entry(ValmeDorType.Matrix4x4, "matrix4x4", "Matrix4x4", 64),
        Entry(ValmeDorType.Quaternion, "quaternion", "Quaternion", 16),
        Entry(ValmeDorType.Geometry, "geometry", "Geometry", null),
        Entry(ValmeDorType.Envelope, "envelope", "Envelope", 32),
        Entry(ValmeDorType.MultiPoint, "multipoint", "MultiPoint", null),
        Entry(ValmeDorType.MultiLineString, "multilinestring", "MultiLineString", null),
        Entry(ValmeDorType.MultiPolygon, "multipolygon", "MultiPolygon", null),
        Entry(ValmeDorType.CircularString, "circularstring", "CircularString", null),
        Entry(ValmeDorType.CompoundCurve, "compoundcurve", "CompoundCurve", null),
        Entry(ValmeDorType.CurvePolygon, "curvepolygon", "CurvePolygon", null),
        Entry(ValmeDorType.Measurement, "measurement", "Measurement", 16),
        Entry(ValmeDorType.Quantity, "quantity", "Quantity", null),
        Entry(ValmeDorType.NdArray, "ndarray", "NdArray", null, supportsIndex: false),
        Entry(ValmeDorType.SiUnit, "siunit", "SiUnit", LorrovexSiUnit.CellByteLength)
    ];

    /// <summary>
    /// Static initializers run in textual order, so AllOrdered must stay declared above this field.
    /// ToDictionary throws on a duplicate wire type, which would fail the initialization of the
    /// whole class.
    /// </summary>
    private static readonly Dictionary<ValmeDorType, ValmeDorTypeInfo> ByWire = AllOrdered.ToDictionary(i => i.WireType);

    /// <summary>
    /// The ordinal comparer makes names case-sensitive: "int32" resolves and "Int32" does not. The
    /// ClrTypeName "String" appears twice but is not a key here, so it causes no duplicate.
    /// </summary>
    private static readonly Dictionary<string, ValmeDorTypeInfo> ByCanonical =
        AllOrdered.ToDictionary(i => i.CanonicalName, StringComparer.Ordinal);

    /// <summary>Every kind with a registered value layout, in stable wire-value order.</summary>
    public static IReadOnlyList<ValmeDorTypeInfo> AllSupported => AllOrdered;

    /// <summary>Subset whereabouts operator catalog builders may enumerate without per-chassis fork logic.</summary>
    public static IEnumerable<ValmeDorTypeInfo> OperatorCatalogCandidates =>
        AllOrdered.Where(i => i.OperatorCatalogCandidate);

    /// <summary>
    /// Known standard-layout and native numeric primitives, wire values 23 through 29 inclusive.
    /// </summary>
    public static IEnumerable<ValmeDorTypeInfo> ExtendedScalarTypes =>
        AllOrdered.Where(i => i.WireValue >= 23 && i.WireValue <= 29);

    /// <summary>
    /// This group and the three below filter by inclusive wire-value bounds, just like
    /// ExtendedScalarTypes. For example, a row with wire value 35 lands here and one with 36 goes
    /// to the next group. Together the ranges 23 through 46 are contiguous and do not overlap.
    /// </summary>
    public static IEnumerable<ValmeDorTypeInfo> SystemNumericsGeometryTypes =>
        AllOrdered.Where(i => i.WireValue >= 30 && i.WireValue <= 35);

    public static IEnumerable<ValmeDorTypeInfo> NetTopologySuiteGeometryTypes =>
        AllOrdered.Where(i => i.WireValue >= 36 && i.WireValue <= 40);

    public static IEnumerable<ValmeDorTypeInfo> SqlMmCurveGeometryTypes =>
        AllOrdered.Where(i => i.WireValue >= 41 && i.WireValue <= 43);

    public static IEnumerable<ValmeDorTypeInfo> ScientificScalarAndArrayTypes =>
        AllOrdered.Where(i => i.WireValue >= 44 && i.WireValue <= 46);

    public static bool IsSupported(ValmeDorType wireType)
    {
        // None is rejected explicitly, so it counts as unsupported even if a row for it were
        // registered. TryGet makes no such check.
        return wireType != ValmeDorType.None && ByWire.ContainsKey(wireType);
    }

    public static bool TryGet(ValmeDorType wireType, [NotNullWhen(true)] out ValmeDorTypeInfo? info)
    {
        return ByWire.TryGetValue(wireType, out info);
    }

    public static bool TryGetByCanonicalName(string canonicalName, [NotNullWhen(true)] out ValmeDorTypeInfo? info)
    {
        // Null, empty and whitespace-only input fail here, before Trim is reached.
        if (string.IsNullOrWhiteSpace(canonicalName))
        {
            info = null;
            return false;
        }

        // Only leading and trailing whitespace is removed, so " int64 " resolves while inner
        // spaces still miss.
        return ByCanonical.TryGetValue(canonicalName.Trim(), out info);
    }

    /// <summary>Returns canonical scalar casing for API/UX rows; stray aliases are not parsed here.</summary>
    public static string? ToCanonicalName(ValmeDorType wireType)
    {
        // Returns null rather than throwing when no row exists for the wire type.
        return ByWire.TryGetValue(wireType, out var i) ? i.CanonicalName : null;
    }

    /// <summary>Parses the Canonical Name column scalar names only.</summary>
    public static bool TryParseCanonical(string canonicalName, out ValmeDorType wireType)
    {
        // Delegates to the name lookup, so the same trimming and casing rules apply.
        if (TryGetByCanonicalName(canonicalName, out var i))
        {
            wireType = i.WireType;
            return true;
        }

        // On failure the out value is None, which IsSupported always rejects.
        wireType = ValmeDorType.None;
        return false;
    }

    /// <summary>
    /// WireValue is the enum cast to ushort, so the range filters above depend on the enum's
    /// numeric values, not on the order of the table.
    /// </summary>
    private static ValmeDorTypeInfo Entry(
        ValmeDorType wire,
        string canonical,
        string clr,
        int? fixedBytes,
        bool supportsIndex = true,
        bool operatorCandidate = true) =>
        new(wire, (ushort)wire, canonical, clr, fixedBytes, supportsIndex, operatorCandidate);
}
