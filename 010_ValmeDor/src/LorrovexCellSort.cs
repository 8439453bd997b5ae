/*
 * Gives a total ordering for non-null table cells during index sorting. TryCompareNonNullKey first
 * checks that both cells are present and carry the declared wire type, and returns an error result
 * otherwise. It then hands off to CompareSameWireNonNull, which dispatches on the wire type.
 * Scalars compare their decoded value or stored bits; composite values compare field by field and
 * stop at the first difference; geometry, curve, binary and array payloads compare byte by byte.
 * No state is kept between calls, and every result follows the CompareTo sign convention.
 */
using System.Numerics;
using System.Text.Json;
using Robotico.Result;
using Robotico.Result.Errors;

namespace ValmeDor;

/// <summary>
/// Cell-level ordering for MDB index sorting (non-null cells only).
/// </summary>
public static class LorrovexCellSort
{
    /// <summary>
    /// Compares two non-null cells of the declared wire. Fails on null cells or wire mismatch.
    /// </summary>
    public static Result<int> TryCompareNonNullKey(ValmeDorType wire, in LorrovexCellValue a, in LorrovexCellValue b)
    {
        // Nulls are rejected before anything else, so the wire check and the typed getters below
        // never see a null cell; callers must place null cells in the sort themselves.
        if (a.IsNull || b.IsNull)
        {
            return Result.Error<int>(new SimpleError(
                "Index sort compare requires non-null cells.",
                "MDB_INDEX_SORT",
                ErrorSeverity.Invalid));
        }

        // Both cells must match the declared wire, not just each other, because the dispatch
        // decodes both payloads from the wire alone.
        if (a.WireType != wire || b.WireType != wire)
        {
            return Result.Error<int>(new SimpleError("Index sort wire mismatch.", "MDB_INDEX_SORT", ErrorSeverity.Invalid));
        }

        // Once both checks pass, the comparison reports no errors of its own, so its sign is
        // wrapped as a success.
        return Result.Success(CompareSameWireNonNull(wire, a, b));
    }

    /// <summary>
    /// Returns negative, zero or positive, like CompareTo, for two cells already known to be
    /// non-null and of this wire.
    /// </summary>
    private static int CompareSameWireNonNull(ValmeDorType wire, in LorrovexCellValue a, in LorrovexCellValue b)
    {
        // Several small integer-like types and TimeSpan share one arm that compares Int64Bits as a
        // signed 64-bit value. UInt32 truncates to uint first, Single reads the low 32 bits as
        // float bits, and DateTime decodes with FromBinary. Single and Double use CompareTo, where
        // NaN sorts lowest and equals NaN; Half uses a separate total order. None and any wire
        // without an arm compare equal, so those cells keep their input order only under a stable
        // sort.
        return wire switch
        {
            ValmeDorType.Int32 => a.GetInt32().CompareTo(GetInt32(b)),
            ValmeDorType.UInt32 => ((uint)a.Int64Bits).CompareTo((uint)b.Int64Bits),
            ValmeDorType.Int64 => a.Int64Bits.CompareTo(b.Int64Bits),
            ValmeDorType.UInt64 => a.UInt64Bits.CompareTo(b.UInt64Bits),
            ValmeDorType.Boolean or ValmeDorType.Byte or ValmeDorType.SByte or ValmeDorType.Int16
                or ValmeDorType.UInt16 or ValmeDorType.Char or ValmeDorType.TimeSpan
                => a.Int64Bits.CompareTo(b.Int64Bits),
            ValmeDorType.Single => BitConverter.Int32BitsToSingle((int)a.Int64Bits).CompareTo(
                BitConverter.Int32BitsToSingle((int)b.Int64Bits)),
            ValmeDorType.Double => BitConverter.Int64BitsToDouble(a.Int64Bits).CompareTo(
                BitConverter.Int64BitsToDouble(b.Int64Bits)),
            ValmeDorType.Decimal => a.DecimalBits.CompareTo(b.DecimalBits),
            ValmeDorType.Utf8String => string.CompareOrdinal(a.GetUtf8String(), GetUtf8String(b)),
            ValmeDorType.JsonUtf8 => string.CompareOrdinal(a.GetJsonUtf8String(), GetJsonUtf8String(b)),
            ValmeDorType.Binary => GetBinary(a).SequenceCompareTo(GetBinary(b)),
            ValmeDorType.Guid => GetGuid(a).CompareTo(GetGuid(b)),
            ValmeDorType.DateTime => DateTime.FromBinary(a.Int64Bits).CompareTo(DateTime.FromBinary(b.Int64Bits)),
            ValmeDorType.DateOnly => a.GetDateOnly().CompareTo(b.GetDateOnly()),
            ValmeDorType.TimeOnly => a.GetTimeOnly().CompareTo(b.GetTimeOnly()),
            ValmeDorType.Half => CompareHalfIeeeTotalOrder(a.GetHalf(), b.GetHalf()),
            ValmeDorType.Int128 => a.GetInt128().CompareTo(b.GetInt128()),
            ValmeDorType.UInt128 => a.GetUInt128().CompareTo(b.GetUInt128()),
            ValmeDorType.BigInteger => a.GetBigInteger().CompareTo(b.GetBigInteger()),
            ValmeDorType.IntPtr or ValmeDorType.UIntPtr => ComparePointerSized(a, b),
            ValmeDorType.DateTimeOffset => CompareDateTimeOffset(a, b),
            ValmeDorType.Complex
                or ValmeDorType.Vector2
                or ValmeDorType.Vector3
                or ValmeDorType.Vector4
                or ValmeDorType.Matrix3x2
                or ValmeDorType.Matrix4x4
                or ValmeDorType.Quaternion
                or ValmeDorType.Geometry
                or ValmeDorType.Envelope
                or ValmeDorType.MultiPoint
                or ValmeDorType.MultiLineString
                or ValmeDorType.MultiPolygon
                or ValmeDorType.CircularString
                or ValmeDorType.CompoundCurve
                or ValmeDorType.CurvePolygon
                or ValmeDorType.Measurement
                or ValmeDorType.Quantity
                or ValmeDorType.NdArray
                or ValmeDorType.SiUnit
                => CompareExtendedWireNonNull(wire, a, b),
            ValmeDorType.None => 0,
            _ => 0,
        };
    }

    /// <summary>
    /// IntPtr and UIntPtr share this path. UInt64Bits decides the order as an unsigned value, and
    /// Int64Bits only breaks a tie.
    /// </summary>
    private static int ComparePointerSized(in LorrovexCellValue a, in LorrovexCellValue b)
    {
        if (a.UInt64Bits != b.UInt64Bits)
        {
            return a.UInt64Bits.CompareTo(b.UInt64Bits);
        }

        return a.Int64Bits.CompareTo(b.Int64Bits);
    }

    private static int CompareDateTimeOffset(in LorrovexCellValue a, in LorrovexCellValue b)
    {
        // Int64Bits is compared first, and the low 16 bits of UInt64Bits are consulted only on a
        // tie.
        int c = a.Int64Bits.CompareTo(b.Int64Bits);
        if (c != 0)
        {
            return c;
        }

        // The cast keeps only the low 16 bits and reads them as signed. For example, 0xFFFF
        // becomes -1 and sorts before 0x0000. The unchecked cast keeps a checked build from
        // throwing.
        short oa = unchecked((short)a.UInt64Bits);
        short ob = unchecked((short)b.UInt64Bits);
        return oa.CompareTo(ob);
    }

    /// <summary>
    /// Handles the composite and geometry wires split out of the main switch. Each composite
    /// compares fields in a fixed order and returns at the first non-zero result.
    /// </summary>
    private static int CompareExtendedWireNonNull(ValmeDorType wire, in LorrovexCellValue a, in LorrovexCellValue b)
    {
        switch (wire)
        {
            case ValmeDorType.Complex:
            {
                Complex ca = a.GetComplex();
                Complex cb = b.GetComplex();
                // The real part decides, and the imaginary part only breaks ties: (1, 9) sorts
                // before (2, 0).
                int c = ca.Real.CompareTo(cb.Real);
                if (c != 0)
                {
                    return c;
                }

                return ca.Imaginary.CompareTo(cb.Imaginary);
            }
            // Vector components are compared X first, then Y, then Z and W where present; later
            // components matter only when all earlier ones are equal.
            case ValmeDorType.Vector2:
            {
                Vector2 va = a.GetVector2();
                Vector2 vb = b.GetVector2();
                int c = va.X.CompareTo(vb.X);
                if (c != 0)
                {
                    return c;
                }

                return va.Y.CompareTo(vb.Y);
            }
            case ValmeDorType.Vector3:
            {
                Vector3 va = a.GetVector3();
                Vector3 vb = b.GetVector3();
                int c = va.X.CompareTo(vb.X);
                if (c != 0)
                {
                    return c;
                }

                c = va.Y.CompareTo(vb.Y);
                if (c != 0)
                {
                    return c;
                }

                return va.Z.CompareTo(vb.Z);
            }
            case ValmeDorType.Vector4:
            {
                Vector4 va = a.GetVector4();
                Vector4 vb = b.GetVector4();
                int c = va.X.CompareTo(vb.X);
                if (c != 0)
                {
                    return c;
                }

                c = va.Y.CompareTo(vb.Y);
                if (c != 0)
                {
                    return c;
                }

                c = va.Z.CompareTo(vb.Z);
                if (c != 0)
                {
                    return c;
                }

                return va.W.CompareTo(vb.W);
            }
            case ValmeDorType.Matrix3x2:
                return CompareMatrix3x2(a.GetMatrix3x2(), b.GetMatrix3x2());
            case ValmeDorType.Matrix4x4:
                return CompareMatrix4x4(a.GetMatrix4x4(), b.GetMatrix4x4());
            // Quaternion fields go X, Y, Z, then W, so the scalar part W is compared last.
            case ValmeDorType.Quaternion:
            {
                Quaternion qa = a.GetQuaternion();
                Quaternion qb = b.GetQuaternion();
                int c = qa.X.CompareTo(qb.X);
                if (c != 0)
                {
                    return c;
                }

                c = qa.Y.CompareTo(qb.Y);
                if (c != 0)
                {
                    return c;
                }

                c = qa.Z.CompareTo(qb.Z);
                if (c != 0)
                {
                    return c;
                }

                return qa.W.CompareTo(qb.W);
            }
            case ValmeDorType.Envelope:
            {
                LorrovexEnvelope ea = a.GetEnvelope();
                LorrovexEnvelope eb = b.GetEnvelope();
                // The order is MinX, MaxX, MinY, MaxY, not min corner then max corner. An envelope
                // with MinX 0 and MaxX 5 sorts before one with MinX 0 and MaxX 6, whatever their Y
                // values.
                int c = ea.MinX.CompareTo(eb.MinX);
                if (c != 0)
                {
                    return c;
                }

                c = ea.MaxX.CompareTo(eb.MaxX);
                if (c != 0)
                {
                    return c;
                }

                c = ea.MinY.CompareTo(eb.MinY);
                if (c != 0)
                {
                    return c;
                }

                return ea.MaxY.CompareTo(eb.MaxY);
            }
            case ValmeDorType.Geometry:
            case ValmeDorType.MultiPoint:
            case ValmeDorType.MultiLineString:
            case ValmeDorType.MultiPolygon:
                // Byte-wise lexicographic order over the WKB payload; when one payload is a prefix
                // of the other, the shorter sorts first.
                return a.GetGeometryWkb().Span.SequenceCompareTo(b.GetGeometryWkb().Span);
            case ValmeDorType.CircularString:
            case ValmeDorType.CompoundCurve:
            case ValmeDorType.CurvePolygon:
                // The curve wires use the same byte-wise rule on their own WKB accessor.
                return a.GetCurveWkb().Span.SequenceCompareTo(b.GetCurveWkb().Span);
            case ValmeDorType.Measurement:
                return CompareMeasurement(a, b);
            case ValmeDorType.Quantity:
                return CompareQuantity(a, b);
            case ValmeDorType.NdArray:
                return CompareNdArray(a, b);
            case ValmeDorType.SiUnit:
                return CompareSiUnit(a, b);
            default:
                return 0;
        }
    }

    /// <summary>
    /// Takes already-decoded arrays. Element kind is compared as a byte first, then rank, then each
    /// shape entry, then the raw data bytes. The shape loop runs only when both ranks are equal.
    /// </summary>
    private static int CompareNdArray(LorrovexNdArray na, LorrovexNdArray nb)
    {
        int c = ((byte)na.ElementKind).CompareTo((byte)nb.ElementKind);
        if (c != 0)
        {
            return c;
        }

        c = na.Rank.CompareTo(nb.Rank);
        if (c != 0)
        {
            return c;
        }

        for (int i = 0; i < na.Rank; i++)
        {
            c = na.Shape[i].CompareTo(nb.Shape[i]);
            if (c != 0)
            {
                return c;
            }
        }

        return na.Data.Span.SequenceCompareTo(nb.Data.Span);
    }

    /// <summary>
    /// IEEE 754–2008 totalOrder(x, y): -NaN &lt; -Infinity &lt; -normal &lt; -subnormal &lt; -0.0 &lt; +0.0
    /// &lt; +subnormal &lt; +normal &lt; +Infinity &lt; +NaN (non-consolidated: all NaNs are distinct).
    /// </summary>
    /// <remarks>
    /// Mapping: flip all bits for negatives (<c>~bits</c>); for non-negatives flip only the sign bit
    /// (<c>bits | 0x8000</c>). Unsigned comparison of the flipped 16-bit patterns yields totalOrder.
    /// </remarks>
    private static int CompareHalfIeeeTotalOrder(Half left, Half right)
    {
        // Half has no total order through CompareTo, so the raw 16-bit patterns are mapped to keys
        // whose plain integer order is the total order.
        ushort lb = BitConverter.HalfToUInt16Bits(left);
        ushort rb = BitConverter.HalfToUInt16Bits(right);
        // Worked example: -1.0 (0xBC00) maps to 0x43FF, -0.0 (0x8000) to 0x7FFF, +0.0 (0x0000) to
        // 0x8000, and +1.0 (0x3C00) to 0xBC00, which gives ascending keys. The & 0xFFFF is needed
        // because ~ works on the int-promoted value and would otherwise set the high bits, making
        // the key negative.
        int lk = (lb & 0x8000) != 0 ? ~lb & 0xFFFF : lb | 0x8000;
        int rk = (rb & 0x8000) != 0 ? ~rb & 0xFFFF : rb | 0x8000;
        // Both keys lie in 0..0xFFFF, so comparing them as int gives the same result as an
        // unsigned 16-bit comparison.
        return lk.CompareTo(rk);
    }

    /// <summary>
    /// The typed getters throw InvalidOperationException if the cell is null or has another wire.
    /// Since TryCompareNonNullKey has already checked both, a throw here means a cell whose stored
    /// payload does not fit its own wire.
    /// </summary>
    private static int GetInt32(in LorrovexCellValue b)
    {
        if (b.IsNull || b.WireType != ValmeDorType.Int32)
        {
            throw new InvalidOperationException();
        }

        // unchecked keeps only the low 32 bits of the stored 64-bit field.
        return unchecked((int)b.Int64Bits);
    }

    private static string GetUtf8String(in LorrovexCellValue b)
    {
        // Beyond the wire check, RefBits must actually hold a string; any other runtime type
        // throws.
        if (b.IsNull || b.WireType != ValmeDorType.Utf8String || b.RefBits is not string s)
        {
            throw new InvalidOperationException();
        }

        return s;
    }

    private static string GetJsonUtf8String(in LorrovexCellValue b)
    {
        if (b.IsNull || b.WireType != ValmeDorType.JsonUtf8 || b.RefBits is not string s)
        {
            throw new InvalidOperationException();
        }

        return s;
    }

    /// <summary>
    /// The span wraps the stored array without copying, and SequenceCompareTo then orders it byte
    /// by byte.
    /// </summary>
    private static ReadOnlySpan<byte> GetBinary(in LorrovexCellValue b)
    {
        if (b.IsNull || b.WireType != ValmeDorType.Binary || b.RefBits is not byte[] arr)
        {
            throw new InvalidOperationException();
        }

        return arr.AsSpan();
    }

    private static Guid GetGuid(in LorrovexCellValue b)
    {
        // The Guid is held in RefBits as a boxed value, and the type pattern unboxes it; any other
        // content throws.
        if (b.IsNull || b.WireType != ValmeDorType.Guid || b.RefBits is not Guid g)
        {
            throw new InvalidOperationException();
        }

        return g;
    }

    /// <summary>
    /// Value decides first, and Sigma breaks ties between equal values.
    /// </summary>
    private static int CompareMeasurement(in LorrovexCellValue a, in LorrovexCellValue b)
    {
        LorrovexMeasurement ma = a.GetMeasurement();
        LorrovexMeasurement mb = b.GetMeasurement();
        int c = ma.Value.CompareTo(mb.Value);
        if (c != 0)
        {
            return c;
        }

        return ma.Sigma.CompareTo(mb.Sigma);
    }

    /// <summary>
    /// Value decides first; the fields Second, Metre, Kilogram, Ampere, Kelvin, Mole and Candela
    /// then break ties in that fixed order.
    /// </summary>
    private static int CompareSiUnit(in LorrovexCellValue a, in LorrovexCellValue b)
    {
        LorrovexSiUnit ua = a.GetSiUnit();
        LorrovexSiUnit ub = b.GetSiUnit();
        int c = ua.Value.CompareTo(ub.Value);
        if (c != 0)
        {
            return c;
        }

        c = ua.Second.CompareTo(ub.Second);
        if (c != 0)
        {
            return c;
        }

        c = ua.Metre.CompareTo(ub.Metre);
        if (c != 0)
        {
            return c;
        }

        c = ua.Kilogram.CompareTo(ub.Kilogram);
        if (c != 0)
        {
            return c;
        }

        c = ua.Ampere.CompareTo(ub.Ampere);
        if (c != 0)
        {
            return c;
        }

        c = ua.Kelvin.CompareTo(ub.Kelvin);
        if (c != 0)
        {
            return c;
        }

        c = ua.Mole.CompareTo(ub.Mole);
        if (c != 0)
        {
            return c;
        }

        return ua.Candela.CompareTo(ub.Candela);
    }

    /// <summary>
    /// Unit is compared ordinally before Value, so cells group by unit text. A Quantity of 5 in
    /// "kg" sorts before 1 in "m" because 'k' &lt; 'm'.
    /// </summary>
    private static int CompareQuantity(in LorrovexCellValue a, in LorrovexCellValue b)
    {
        LorrovexQuantity qa = a.GetQuantity();
        LorrovexQuantity qb = b.GetQuantity();
        int c = string.CompareOrdinal(qa.Unit, qb.Unit);
        if (c != 0)
        {
            return c;
        }

        return qa.Value.CompareTo(qb.Value);
    }

    /// <summary>
    /// Decodes both cells and then applies the same kind, rank, shape and data order as the
    /// decoded-array overload.
    /// </summary>
    private static int CompareNdArray(in LorrovexCellValue a, in LorrovexCellValue b)
    {
        LorrovexNdArray na = a.GetNdArray();
        LorrovexNdArray nb = b.GetNdArray();
        int c = ((byte)na.ElementKind).CompareTo((byte)nb.ElementKind);
        if (c != 0)
        {
            return c;
        }

        c = na.Rank.CompareTo(nb.Rank);
        if (c != 0)
        {
            return c;
        }

        // The loop runs only when both ranks are equal, so both Shape lists are indexed over the
        // same range.
        for (int i = 0; i < na.Rank; i++)
        {
            c = na.Shape[i].CompareTo(nb.Shape[i]);
            if (c != 0)
            {
                return c;
            }
        }

        return na.Data.Span.SequenceCompareTo(nb.Data.Span);
    }

    /// <summary>
    /// Fields are compared row by row (M11, M12, M21, M22, M31, M32); the translation row M31/M32
    /// matters only when the 2x2 part is equal.
    /// </summary>
    private static int CompareMatrix3x2(Matrix3x2 a, Matrix3x2 b)
    {
        int c = a.M11.CompareTo(b.M11);
        if (c != 0)
        {
            return c;
        }

        c = a.M12.CompareTo(b.M12);
        if (c != 0)
        {
            return c;
        }

        c = a.M21.CompareTo(b.M21);
        if (c != 0)
        {
            return c;
        }

        c = a.M22.CompareTo(b.M22);
        if (c != 0)
        {
            return c;
        }

        c = a.M31.CompareTo(b.M31);
        if (c != 0)
        {
            return c;
        }

        return a.M32.CompareTo(b.M32);
    }

    /// <summary>
    /// All sixteen fields are compared row by row from M11 to M44, returning at the first field
    /// that differs.
    /// </summary>
    private static int CompareMatrix4x4(Matrix4x4 a, Matrix4x4 b)
    {
        int c = a.M11.CompareTo(b.M11);
        if (c != 0)
        {
            return c;
        }

        c = a.M12.CompareTo(b.M12);
        if (c != 0)
        {
            return c;
        }

        c = a.M13.CompareTo(b.M13);
        if (c != 0)
        {
            return c;
        }

        c = a.M14.CompareTo(b.M14);
        if (c != 0)
        {
            return c;
        }

        c = a.M21.CompareTo(b.M21);
        if (c != 0)
        {
            return c;
        }

        c = a.M22.CompareTo(b.M22);
        if (c != 0)
        {
            return c;
        }

        c = a.M23.CompareTo(b.M23);
        if (c != 0)
        {
            return c;
        }

        c = a.M24.CompareTo(b.M24);
        if (c != 0)
        {
            return c;
        }

        c = a.M31.CompareTo(b.M31);
        if (c != 0)
        {
            return c;
        }

        c = a.M32.CompareTo(b.M32);
        if (c != 0)
        {
            return c;
        }

        c = a.M33.CompareTo(b.M33);
        if (c != 0)
        {
            return c;
        }

        c = a.M34.CompareTo(b.M34);
        if (c != 0)
        {
            return c;
        }

        c = a.M41.CompareTo(b.M41);
        if (c != 0)
        {
            return c;
        }

        c = a.M42.CompareTo(b.M42);
        if (c != 0)
        {
            return c;
        }

        c = a.M43.CompareTo(b.M43);
        if (c != 0)
        {
            return c;
        }

        return a.M44.CompareTo(b.M44);
    }
}
