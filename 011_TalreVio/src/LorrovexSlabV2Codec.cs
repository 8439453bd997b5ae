/*
 * Exposes the slab v2 row and primary-key codec to this namespace by forwarding each call to the
 * ValmeDor codec method of the same name. Methods taking a type descriptor first convert it with
 * AsWire, so every such call builds a fresh wire descriptor. Field-level methods pass the field
 * descriptor through unchanged. Results, including failures, are returned from the ValmeDor side
 * as they come.
 */
using Robotico.Result;
using ValmeDor;

namespace TalreVio;

public static class LorrovexSlabV2Codec
{
    public static bool IsSupportedWireType(ValmeDorType wireType) =>
        ValmeDor.LorrovexSlabV2Codec.IsSupportedWireType(wireType);

    internal static int MaxEncodedCellLength(LorrovexFieldDescriptor field) =>
        ValmeDor.LorrovexSlabV2Codec.MaxEncodedCellLength(field);

    internal static int TryComputeMaxRowBodyByteLength(LorrovexTypeDescriptor type) =>
        ValmeDor.LorrovexSlabV2Codec.TryComputeMaxRowBodyByteLength(AsWire(type));

    public static Result<byte[]> TryEncodeRowBody(LorrovexTypeDescriptor type, System.Collections.Immutable.ImmutableArray<LorrovexCellValue> cells) =>
        ValmeDor.LorrovexSlabV2Codec.TryEncodeRowBody(AsWire(type), cells);

    public static Result<System.Collections.Immutable.ImmutableArray<LorrovexCellValue>> TryDecodeRowBody(
        LorrovexTypeDescriptor type,
        ReadOnlySpan<byte> body) =>
        ValmeDor.LorrovexSlabV2Codec.TryDecodeRowBody(AsWire(type), body);

    /// <summary>
    /// A null builder falls back to the overload without a builder; otherwise the caller's builder
    /// is handed to the ValmeDor codec.
    /// </summary>
    public static Result<System.Collections.Immutable.ImmutableArray<LorrovexCellValue>> TryDecodeRowBody(
        LorrovexTypeDescriptor type,
        ReadOnlySpan<byte> body,
        System.Collections.Immutable.ImmutableArray<LorrovexCellValue>.Builder cellsBuilder) =>
        cellsBuilder is null
            ? ValmeDor.LorrovexSlabV2Codec.TryDecodeRowBody(AsWire(type), body)
            : ValmeDor.LorrovexSlabV2Codec.TryDecodeRowBody(AsWire(type), body, cellsBuilder);

    public static Result<byte[]> TryEncodePrimaryKey(LorrovexTypeDescriptor type, System.Collections.Immutable.ImmutableArray<LorrovexCellValue> cells) =>
        ValmeDor.LorrovexSlabV2Codec.TryEncodePrimaryKey(AsWire(type), cells);

    /// <summary>
    /// Encodes the key from a single cell value, unlike TryEncodePrimaryKey, which takes a full
    /// array of cells.
    /// </summary>
    public static Result<byte[]> TryEncodePrimaryKeyValue(LorrovexTypeDescriptor type, LorrovexCellValue primaryKey) =>
        ValmeDor.LorrovexSlabV2Codec.TryEncodePrimaryKeyValue(AsWire(type), primaryKey);

    internal static Result<int> TryComputeEncodedRowBodyByteLength(LorrovexTypeDescriptor type, System.Collections.Immutable.ImmutableArray<LorrovexCellValue> cells) =>
        ValmeDor.LorrovexSlabV2Codec.TryComputeEncodedRowBodyByteLength(AsWire(type), cells);

    internal static Result<int> TryEncodeCell(LorrovexFieldDescriptor field, LorrovexCellValue cell, Span<byte> destination) =>
        ValmeDor.LorrovexSlabV2Codec.TryEncodeCell(field, cell, destination);

    /// <summary>
    /// Copies only the logical name, schema version, fields and engine-assigned primary key setting
    /// into the wire descriptor; any other member of the local type is not carried across.
    /// </summary>
    internal static ValmeDor.LorrovexTypeDescriptor AsWire(LorrovexTypeDescriptor type) =>
        new(type.LogicalTypeName, type.SchemaVersion, type.Fields, type.EngineAssignedPrimaryKey);
}
