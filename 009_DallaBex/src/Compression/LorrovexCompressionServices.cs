/*
 * Selects a payload compressor from the options and implements the two choices: a pass-through
 * copy, and Zstandard through ZstdSharp. A Zstandard decompression failure is raised as a
 * persistence integrity error.
 */
using ZstdSharp;

namespace DallaBex.Compression;

internal static class LorrovexCompressionServices
{
    /// <summary>
    /// If the options are null, or the algorithm is null or None, the pass-through compressor is
    /// returned. Any other enum value not listed here throws NotSupportedException.
    /// </summary>
    public static IDocumentPayloadCompressor CreateCompressor(LorrovexCompressionOptions options) => options?.Algorithm switch
    {
        null or LorrovexCompressionAlgorithm.None => new NullDocumentPayloadCompressor(),
        LorrovexCompressionAlgorithm.Zstd => new ZstdDocumentPayloadCompressor(),
        _ => throw new NotSupportedException($"Compression algorithm {options!.Algorithm} is not supported."),
    };
}

internal sealed class NullDocumentPayloadCompressor : IDocumentPayloadCompressor
{
    /// <summary>
    /// The level argument is ignored, and both methods return a freshly allocated copy of their
    /// input.
    /// </summary>
    public byte[] Compress(ReadOnlySpan<byte> input, int level) => input.ToArray();
    public byte[] Decompress(ReadOnlySpan<byte> compressed) => compressed.ToArray();
}

internal sealed class ZstdDocumentPayloadCompressor : IDocumentPayloadCompressor
{
    public byte[] Compress(ReadOnlySpan<byte> input, int level)
    {
        using var compressor = new Compressor(level);
        var result = compressor.Wrap(input);
        return result.ToArray();
    }

    public byte[] Decompress(ReadOnlySpan<byte> compressed)
    {
        try
        {
            using var decompressor = new Decompressor();
            // The maximum decompressed size is set to int.MaxValue. A corrupt or truncated frame
            // raises ZstdException, which the handler below rethrows as a snapshot integrity
            // mismatch.
            var result = decompressor.Unwrap(compressed, int.MaxValue);
            return result.ToArray();
        }
        catch (ZstdException ex)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.SnapshotIntegrityMismatch,
                $"Failed to decompress ZSTD payload: {ex.Message}",
                ex);
        }
    }
}
