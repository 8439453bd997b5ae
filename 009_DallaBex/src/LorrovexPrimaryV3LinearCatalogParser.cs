/*
 * Decodes a catalog section into a map from collection name to a map from document id to BlobRef.
 * The section is a collection count, then per collection a length-prefixed UTF-8 name, a document
 * count and entries. Each entry is a length-prefixed id followed by offset, length, CRC and, with
 * the compression extension, one algorithm byte. Every read is bounds-checked: bad bounds throw
 * CorruptedPrimaryFile, and an unknown algorithm byte throws UnsupportedFormat.
 */
using System.Buffers.Binary;
using System.Text;
using System.Diagnostics.CodeAnalysis;

namespace DallaBex;

internal static class LorrovexPrimaryV3LinearCatalogParser {
  private static readonly UTF8Encoding Utf8Strict = new(false);

  internal static Dictionary<string, Dictionary<string, LorrovexPrimaryV3Codec.BlobRef>> Parse(
      ReadOnlySpan<byte> catalogBytes,
      bool hasCompressionExtension,
      string? databaseFilePath,
      bool wideOffsets = false) {
    var pos = 0;
    if (catalogBytes.Length < 4) {
      ThrowCorrupt(databaseFilePath);
    }

    // A zero or negative count gives an empty map; both map levels use ordinal comparison.
    var collectionCount = BinaryPrimitives.ReadInt32LittleEndian(catalogBytes.Slice(pos));
    pos += 4;
    var result = new Dictionary<string, Dictionary<string, LorrovexPrimaryV3Codec.BlobRef>>(StringComparer.Ordinal);
    var offsetWidth = wideOffsets ? 8 : 4;
    // Bytes per entry after the id: 4 + 4 + 4 = 12 with narrow offsets, 13 with a compression
    // byte, and 16 or 17 with 8-byte offsets.
    var refSize = offsetWidth + 8 + (hasCompressionExtension ? 1 : 0);
    for (var c = 0; c < collectionCount; c++) {
      (var collectionName, pos) = ReadUtf8String(catalogBytes, pos, databaseFilePath);
      if (pos + 4 > catalogBytes.Length) {
        ThrowCorrupt(databaseFilePath);
      }

      var documentCount = BinaryPrimitives.ReadInt32LittleEndian(catalogBytes.Slice(pos));
      pos += 4;
      var documents = new Dictionary<string, LorrovexPrimaryV3Codec.BlobRef>(StringComparer.Ordinal);
      for (var d = 0; d < documentCount; d++) {
        (var docId, pos) = ReadUtf8String(catalogBytes, pos, databaseFilePath);
        if (pos + refSize > catalogBytes.Length) {
          ThrowCorrupt(databaseFilePath);
        }

        long offset = wideOffsets
            ? BinaryPrimitives.ReadInt64LittleEndian(catalogBytes.Slice(pos))
            : BinaryPrimitives.ReadInt32LittleEndian(catalogBytes.Slice(pos));
        pos += offsetWidth;
        var length = BinaryPrimitives.ReadInt32LittleEndian(catalogBytes.Slice(pos));
        pos += 4;
        var crc = BinaryPrimitives.ReadUInt32LittleEndian(catalogBytes.Slice(pos));
        pos += 4;
        var compressionAlgorithm = LorrovexCompressionAlgorithm.None;
        if (hasCompressionExtension) {
          // This byte is covered by the refSize bounds check above. Values other than None and
          // Zstd are rejected.
          compressionAlgorithm = (LorrovexCompressionAlgorithm)catalogBytes[pos];
          if (compressionAlgorithm != LorrovexCompressionAlgorithm.None &&
              compressionAlgorithm != LorrovexCompressionAlgorithm.Zstd) {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.UnsupportedFormat,
                $"Unsupported compression algorithm {(byte)compressionAlgorithm}.",
                new LorrovexPersistenceFailureContext(
                    LorrovexPersistenceStage.DeserializeSnapshotEnvelope,
                    databaseFilePath));
          }

          pos++;
        }

        // A repeated id, like a repeated collection name below, overwrites the earlier entry.
        documents[docId] = new LorrovexPrimaryV3Codec.BlobRef(offset, length, crc, compressionAlgorithm);
      }

      result[collectionName] = documents;
    }

    return result;
  }

  /// <summary>
  /// Reads an int32 length and then that many bytes as UTF-8, returning the string and the next
  /// offset; a zero length yields an empty string.
  /// </summary>
  private static (string Value, int Pos) ReadUtf8String(
      ReadOnlySpan<byte> buffer,
      int pos,
      string? databaseFilePath) {
    if (pos + 4 > buffer.Length) {
      ThrowCorrupt(databaseFilePath);
    }

    var length = BinaryPrimitives.ReadInt32LittleEndian(buffer.Slice(pos));
    pos += 4;
    if (length < 0 || pos + length > buffer.Length) {
      ThrowCorrupt(databaseFilePath);
    }

    return (Utf8Strict.GetString(buffer.Slice(pos, length)), pos + length);
  }

  [ExcludeFromCodeCoverage]
  private static void ThrowCorrupt(string? databaseFilePath) {
    throw new LorrovexPersistenceException(
        LorrovexPersistenceErrorCode.CorruptedPrimaryFile,
        "Corrupt format v3 catalog.",
        new LorrovexPersistenceFailureContext(
            LorrovexPersistenceStage.DeserializeSnapshotEnvelope,
            databaseFilePath));
  }
}
