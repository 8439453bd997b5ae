/*
 * Checks a WKB byte payload against a declared wire type and reports failure as a Result with a
 * message and code instead of throwing. Validation runs in a fixed order: wire type, emptiness,
 * size cap, minimum length, byte order, then base type. The payload class pairs a wire type with
 * raw WKB bytes. It throws on an unsupported wire type or null bytes, but it does not run
 * TryValidateWkb itself.
 */
using System.Buffers.Binary;
using Robotico.Result;
using Robotico.Result.Errors;

namespace ValmeDor;

public static class LorrovexGeometryWkb
{
    /// <summary>
    /// Base type codes compared after normalization. A Geometry wire accepts any code.
    /// </summary>
    internal const uint TypeMultiPoint = 4;
    internal const uint TypeMultiLineString = 5;
    internal const uint TypeMultiPolygon = 6;

    /// <summary>Validates first-byte order mark, geometry object type (base type), and presence of bytes.</summary>
    public static Result TryValidateWkb(ValmeDorType wire, ReadOnlySpan<byte> wkb)
    {
        var supported = wire is ValmeDorType.Geometry or ValmeDorType.MultiPoint or
            ValmeDorType.MultiLineString or ValmeDorType.MultiPolygon;

        if (!supported)
        {
            return Result.Error(new SimpleError("Not a Geometry/Multi* wire type.", "MDB_WIRE_UNSUPPORTED"));
        }

        if (wkb.IsEmpty)
        {
            return Result.Error(new SimpleError("Geometry WKB empty.", "MDB_ROW_PARSE"));
        }

        // Cap of 16,777,216 bytes (16 MiB), applied before any parsing.
        if (wkb.Length > 16_777_216)
        {
            return Result.Error(new SimpleError("Geometry WKB payload too large.", "MDB_ROW_SIZE"));
        }

        // One order byte plus a four-byte type word, so the reads below stay in bounds.
        if (wkb.Length < 5)
        {
            return Result.Error(new SimpleError("Geometry WKB truncated.", "MDB_ROW_PARSE"));
        }

        var order = wkb[0];

        if (order != 0 && order != 1)
        {
            return Result.Error(new SimpleError("Geometry WKB byte order must be 0 (BE) or 1 (LE).", "MDB_ROW_PARSE"));
        }

        // Type word comes from bytes 1 to 4, read big-endian when the order byte is 0.
        var wkbObjectType = wkb[0] == 1 ? BinaryPrimitives.ReadUInt32LittleEndian(wkb.Slice(1)) : BinaryPrimitives.ReadUInt32BigEndian(wkb.Slice(1));

        // High flag bits are dropped and the ISO Z/M/ZM offsets (1000, 2000, 3000) removed, so a
        // type word of 1004 yields 4, while 4 itself passes.
        wkbObjectType = (wkbObjectType & 0x0FFF_FFFF) % 1000;

        // The discard arm is not reached, because unsupported wires already returned above.
        var ok = wire switch
        {
            ValmeDorType.Geometry => true,
            ValmeDorType.MultiPoint => wkbObjectType == TypeMultiPoint,
            ValmeDorType.MultiLineString => wkbObjectType == TypeMultiLineString,
            ValmeDorType.MultiPolygon => wkbObjectType == TypeMultiPolygon,
            _ => false
        };

        // For example, a MultiPolygon wire with type word 3 fails with "WKB type 3 does not match
        // wire MultiPolygon."
        return ok ? Result.Success() : Result.Error(new SimpleError($"WKB type {wkbObjectType} does not match wire {wire}.", "MDB_ENCODE"));
    }
}

public sealed class LorrovexGeometryWkbPayload
{
    public LorrovexGeometryWkbPayload(ValmeDorType wireType, byte[] wkb)
    {
        // Same four wire types as TryValidateWkb, but this throws instead of returning an error.
        if (wireType is not (ValmeDorType.Geometry or ValmeDorType.MultiPoint or ValmeDorType.MultiLineString
            or ValmeDorType.MultiPolygon))
        {
            throw new ArgumentOutOfRangeException(nameof(wireType));
        }

        ArgumentNullException.ThrowIfNull(wkb);
        WireType = wireType;
        // The array reference is stored without copying, so later changes made by the caller show
        // through Wkb.
        Wkb = wkb;
    }

    public ValmeDorType WireType { get; }

    /// <summary>ISO WKB: byte order byte + type uint + coordinates (XY/Z/M as present).</summary>
    public byte[] Wkb { get; }
}
