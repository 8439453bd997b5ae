/*
 * Contract for compressing document payload bytes at a caller-chosen level, and decompressing them
 * back.
 */
using System;

namespace DallaBex.Compression;

public interface IDocumentPayloadCompressor
{
    byte[] Compress(ReadOnlySpan<byte> input, int level);

    byte[] Decompress(ReadOnlySpan<byte> compressed);
}
