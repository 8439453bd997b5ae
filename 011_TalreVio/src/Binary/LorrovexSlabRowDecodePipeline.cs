/*
 * Sends a row body through the fixed-layout numeric fast path and, when that path declines,
 * through the general v2 codec walk, counting each call in telemetry whichever path runs.
 */
using System;
using System.Collections.Immutable;
using ValmeDor;
using Robotico.Result;

namespace TalreVio.Binary;

/// <summary>
/// Routes per-row body decode through the fixed-layout fast path before the
/// general <see cref="LorrovexSlabV2Codec"/> walk.
/// </summary>
internal static class LorrovexSlabRowDecodePipeline
{
    internal static Result<ImmutableArray<LorrovexCellValue>> TryDecodeRowBody(
        LorrovexTypeDescriptor type,
        ReadOnlySpan<byte> body,
        ImmutableArray<LorrovexCellValue>.Builder? cellsBuilder = null)
    {
        LorrovexSlabDecodeTelemetry.RecordRowBodyDecode();
        if (LorrovexSlabV2NumericDecodeFastPath.TryDecodeFixedLayoutRow(
                type,
                body,
                cellsBuilder,
                out Result<ImmutableArray<LorrovexCellValue>> fastResult))
        {
            return fastResult;
        }

        // A caller-supplied builder is reused; otherwise a new one is sized to the type's field
        // count so the general walk need not grow it.
        ImmutableArray<LorrovexCellValue>.Builder builder =
            cellsBuilder ?? ImmutableArray.CreateBuilder<LorrovexCellValue>(type.Fields.Length);

        return LorrovexSlabV2Codec.TryDecodeRowBody(type, body, builder);
    }
}
