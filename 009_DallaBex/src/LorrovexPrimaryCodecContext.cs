/*
 * Pairs the compressor used for writes with an optional compression policy. Without options there
 * is no policy, so CanCompress is false and SelectAlgorithm returns None for any payload length.
 * Decompression picks a compressor from the algorithm tag alone, independent of the write-side
 * options. Any tag other than None or Zstd throws NotSupportedException.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using DallaBex.Compression;
using DallaBex.IO;
using ValmeDor.Hashing;
using ZstdSharp;

namespace DallaBex;

/// <summary>
/// Aggregate persistence codec bundle for shard facade and <c>LorrovexPersistenceAggregate</c>.
/// Codecs are identity types — not injectable at <see cref="LorrovexDataClient"/> root.
/// </summary>
internal sealed record LorrovexPrimaryCodecContext(
    IDocumentPayloadCompressor Compressor,
    LorrovexCompressionPolicy? CompressionPolicy)
{
    public static LorrovexPrimaryCodecContext FromOptions(LorrovexCompressionOptions? options)
    {
        var compressor = LorrovexCompressionServices.CreateCompressor(options);
        var policy = options is null ? null : new LorrovexCompressionPolicy(options);
        return new LorrovexPrimaryCodecContext(compressor, policy);
    }

    public bool CanCompress => CompressionPolicy is not null;

    public LorrovexCompressionAlgorithm SelectAlgorithm(int payloadLength) =>
        CompressionPolicy?.SelectAlgorithm(payloadLength) ?? LorrovexCompressionAlgorithm.None;

    /// <summary>
    /// Calls CreateCompressor on every lookup instead of reusing Compressor; Zstd gets options
    /// naming only the algorithm.
    /// </summary>
    public IDocumentPayloadCompressor GetDecompressor(LorrovexCompressionAlgorithm algorithm) =>
        algorithm switch
        {
            LorrovexCompressionAlgorithm.None => LorrovexCompressionServices.CreateCompressor(null),
            LorrovexCompressionAlgorithm.Zstd => LorrovexCompressionServices.CreateCompressor(
                new LorrovexCompressionOptions { Algorithm = LorrovexCompressionAlgorithm.Zstd }),
            _ => throw new NotSupportedException($"Compression algorithm {algorithm} is not supported.")
        };
}
