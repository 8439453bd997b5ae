/*
 * Turns a primary database file image into a ParsedFile, and then into an in-memory database
 * state. Parse first strips an optional volume wrapper after checking its CRC. It then checks the
 * signature and version and verifies the whole-file trailer. After that it either hands append
 * layouts off or reads the header, catalog and arena, checking a CRC for each section.
 * LoadStateDeferIndexRebuild binds the arena to a document pager, loads the catalog into a
 * document directory, attaches secondary index definitions and then re-verifies each catalogued
 * payload's CRC against the arena. EncodePayload, DecodePayload and TryCopyForwardBlob serve the
 * write side with per-payload compression and reuse of unchanged blobs.
 */
using System.Buffers.Binary;
using System.Text.Json;
using ValmeDor;
using ValmeDor.Hashing;

namespace DallaBex;

/// <summary>
/// Parses the flat primary layout: an 8-byte header (4 signature bytes, then a little-endian int32
/// version), sequence (8), schema version (4), index-definition JSON length (4) and bytes, catalog
/// length (4), catalog bytes and CRC (4), arena length (4), arena bytes and CRC (4), then a
/// whole-file CRC trailer (4). Append layouts are handed to LorrovexPrimaryV3AppendCodec instead.
/// </summary>
internal static class LorrovexPrimaryV3Codec {
  /// <summary>
  /// Index definitions are deserialized with the envelope formatter's wire settings rather than
  /// default JSON options.
  /// </summary>
  private static readonly JsonSerializerOptions DefsWireOptions = LorrovexJsonPersistenceFormatter.EnvelopeWireOptions;

  /// <summary>
  /// Catalog entry for one document: where its stored bytes sit in the arena, how many there are,
  /// their CRC-32 and how they are compressed. The CRC covers the bytes as stored, since
  /// VerifyArenaPayloadCrcs hashes the raw arena slice with no decompression.
  /// </summary>
  internal readonly struct BlobRef {
    /// <summary>
    /// Location of a payload inside the arena.
    /// </summary>
    public BlobRef(long offset, int length, uint crc) : this(offset, length, crc, LorrovexCompressionAlgorithm.None) {
    }

    /// <summary>
    /// The catalog parser always uses this form, passing None when the entry has no compression
    /// byte.
    /// </summary>
    public BlobRef(long Offset, int Length, uint Crc32, LorrovexCompressionAlgorithm CompressionAlgorithm) {
      this.Offset = Offset;
      this.Length = Length;
      this.Crc32 = Crc32;
      this.CompressionAlgorithm = CompressionAlgorithm;
    }

    public long Offset { get; }
    public int Length { get; }
    public uint Crc32 { get; }
    public LorrovexCompressionAlgorithm CompressionAlgorithm { get; }
  }

  /// <summary>
  /// Result of parsing a primary file. The flat path fills Arena with a copy of the arena bytes and
  /// leaves ArenaLength and ArenaFileOffset at zero. DefsEndOffset is the offset just past the
  /// index-definition JSON, where the catalog length field starts.
  /// </summary>
  internal sealed class ParsedFile {
    /// <summary>
    /// Parse overwrites this default with the header's version, which IsV3Primary limits to 3 or 4.
    /// </summary>
    public int FormatVersion { get; init; } = 3;
    public ulong LastCommittedSequence { get; init; }
    public uint SchemaVersion { get; init; }
    public byte[] SecondaryIndexDefinitionsJson { get; init; } = [];
    public int DefsEndOffset { get; init; }
    public long ArenaLength { get; init; }
    public long ArenaFileOffset { get; init; }

    /// <summary>
    /// Logical arena byte length. For promoted append layouts, the arena bytes are not materialized in
    /// <see cref="Arena"/>; callers must use this property or <see cref="ArenaLength"/> instead of checking
    /// <c>Arena.Length == 0</c> (which incorrectly treats promoted primaries as empty).
    /// </summary>
    public long EffectiveArenaLength {
      get {
        // Example: a flat file with a 100-byte arena returns 100. A result whose Arena is empty
        // returns ArenaLength instead, which the flat Parse path never sets and so leaves at zero.
        if (Arena.Length == 0) {
          return ArenaLength;
        }

        return Arena.Length;
      }
    }

    /// <summary>
    /// Version 4 adds one compression byte per catalog entry; Parse passes the same test to the
    /// catalog parser.
    /// </summary>
    public bool HasCompressionExtension => FormatVersion == 4;
    public Dictionary<string, Dictionary<string, BlobRef>> Catalog { get; init; } =
        new Dictionary<string, Dictionary<string, BlobRef>>(StringComparer.Ordinal);
    public byte[] Arena { get; init; } = [];

    /// <summary>
    /// Rolling CRCs propagated from <see cref="DallaBex.IO.LorrovexInPlaceCrcState"/> without retaining all bytes in RAM.
    /// </summary>
    public uint CrcPrefix8 { get; init; }

    /// <summary>
    /// CRC over bytes in the range (prefix8, prefix8+midLength].
    /// </summary>
    public uint CrcMid { get; init; }

    public long CrcMidLength { get; init; }
    /// <summary>
    /// True only once WithIncrementalCrc has supplied a positive mid length; zero means no rolling
    /// CRC state is attached.
    /// </summary>
    public bool HasIncrementalCrc => CrcMidLength > 0;

    /// <summary>
    /// Returns a copy with the three rolling CRC values taken from the given state and all other
    /// properties carried over. The catalog dictionary and arena array are shared with this
    /// instance by reference, not copied.
    /// </summary>
    internal ParsedFile WithIncrementalCrc(DallaBex.IO.LorrovexInPlaceCrcState crc) {
      return new ParsedFile {
        FormatVersion = FormatVersion,
        LastCommittedSequence = LastCommittedSequence,
        SchemaVersion = SchemaVersion,
        SecondaryIndexDefinitionsJson = SecondaryIndexDefinitionsJson,
        DefsEndOffset = DefsEndOffset,
        Catalog = Catalog,
        Arena = Arena,
        ArenaLength = ArenaLength,
        ArenaFileOffset = ArenaFileOffset,
        CrcPrefix8 = crc.Prefix8Crc,
        CrcMid = crc.MidCrc,
        CrcMidLength = crc.MidLength,
      };
    }
  }

  /// <summary>
  /// Accepts a buffer only when it holds at least the 8-byte header, the four fixed signature bytes
  /// match and the little-endian int32 at offset 4 is 3 or 4. Short buffers return false instead of
  /// throwing.
  /// </summary>
  public static bool IsV3Primary(ReadOnlySpan<byte> bytes) {
    if (bytes.Length < 8) {
      return false;
    }

    if (bytes[0] != 77 || bytes[1] != 73 || bytes[2] != 83 || bytes[3] != 72) {
      return false;
    }

    var version = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(4));
    return version == 3 || version == 4;
  }

  /// <summary>
  /// Same signature test, but it accepts only version 4, the layout whose catalog entries carry a
  /// compression byte.
  /// </summary>
  public static bool IsCompressedPrimaryFormatVersion(ReadOnlySpan<byte> bytes) {
    return bytes.Length >= 8 && bytes[0] == 77 && bytes[1] == 73 && bytes[2] == 83 && bytes[3] == 72 &&
           BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(4)) == 4;
  }

  /// <summary>
  /// Returns 0 instead of throwing when the header is not recognized or the buffer ends before the
  /// 8-byte sequence at offset 8. That makes 0 indistinguishable from a stored sequence of 0.
  /// </summary>
  public static ulong ReadLastCommittedSequence(ReadOnlySpan<byte> bytes) {
    if (!IsV3Primary(bytes) || bytes.Length < 16) {
      return 0;
    }

    return BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(8));
  }

  public static LorrovexInMemoryDatabaseState LoadState(
      ReadOnlySpan<byte> bytes,
      string databaseFilePath,
      LorrovexPrimaryCodecContext? context = null) {
    // Loads the shell and then rebuilds all indexes; sorted keys are rebuilt from state only when
    // no directory is attached.
    var state = LoadStateDeferIndexRebuild(bytes, databaseFilePath, context);
    state.RebuildAllIndexes();
    if (state.Directory == null) {
      state.SortedKeys.RebuildFromState(state);
    }
    return state;
  }

  /// <summary>
  /// Loads the primary file and builds an empty <see cref="LorrovexInMemoryDatabaseState"/> shell (pager + arena blobs).
  /// Callers must rebuild the indexes afterwards.
  /// </summary>
  public static LorrovexInMemoryDatabaseState LoadStateDeferIndexRebuild(
      ReadOnlySpan<byte> bytes,
      string databaseFilePath,
      LorrovexPrimaryCodecContext? context = null,
      LorrovexDocumentPager? pager = null) {
    // Parse runs before the defaults are filled in, so it receives a null context when none was
    // passed; the defaulted context reaches only the pager.
    var parsed = Parse(bytes, databaseFilePath, context);
    context ??= LorrovexPrimaryCodecContext.FromOptions(null);
    // A pager created here receives 64 × 1024 × 1024 = 67,108,864 as its first argument.
    pager ??= new LorrovexDocumentPager(
        64L * 1024 * 1024,
        context,
        databaseFilePath);
    // Only a materialized arena is bound; an empty Arena leaves the pager without one from this
    // call.
    if (parsed.Arena.Length > 0) {
      pager.BindArena(parsed.Arena);
    }
    var directory = new LorrovexDocumentDirectory();
    // The directory and state are built before the payload CRC check, so a failing check throws
    // after construction and the state is never returned.
    directory.BulkLoadFromCatalog(parsed.Catalog);
    var state = new LorrovexInMemoryDatabaseState {
      LastCommittedSequence = parsed.LastCommittedSequence,
      SchemaVersion = parsed.SchemaVersion,
      Pager = pager,
      OpenPrimaryParsed = parsed,
      Directory = directory,
    };

    BindSecondaryIndexDefinitions(state, parsed);
    // Runs last, so any payload whose bytes do not match its catalog CRC makes the whole load
    // fail.
    VerifyArenaPayloadCrcs(parsed, databaseFilePath);
    return state;
  }

  private static void BindSecondaryIndexDefinitions(
      LorrovexInMemoryDatabaseState state,
      ParsedFile parsed) {
    // Empty JSON bytes mean no definitions and skip deserialization.
    if (parsed.SecondaryIndexDefinitionsJson.Length == 0) {
      return;
    }

    var defs = JsonSerializer.Deserialize<List<LorrovexSecondaryIndexDefinitionWire>>(
        parsed.SecondaryIndexDefinitionsJson,
        DefsWireOptions);
    // A literal JSON null deserializes to null and also yields no definitions.
    if (defs == null) {
      return;
    }

    foreach (var def in defs) {
      // Entries missing a collection or field name are dropped. The others are cloned, so the
      // state holds its own instances rather than the deserialized ones.
      if (string.IsNullOrEmpty(def.CollectionName) || string.IsNullOrEmpty(def.FieldName)) {
        continue;
      }

      state.SecondaryIndexDefinitions.Add(def.Clone());
    }
  }

  private static void VerifyArenaPayloadCrcs(ParsedFile parsed, string databaseFilePath) {
    // Nothing to check when the arena bytes are not materialized, as with the promoted append
    // layouts described on EffectiveArenaLength.
    if (parsed.Arena.Length == 0) {
      return;
    }

    foreach (var collectionEntry in parsed.Catalog) {
      foreach (var docEntry in collectionEntry.Value) {
        // Each entry must lie inside the arena. With a 100-byte arena, offset 90 and length 10
        // passes (90 + 10 = 100), while length 11 throws. Offset is a long, so the sum is computed
        // in long.
        if (docEntry.Value.Offset < 0 || docEntry.Value.Offset + docEntry.Value.Length > parsed.Arena.Length) {
          throw new LorrovexPersistenceException(
              LorrovexPersistenceErrorCode.ChecksumMismatch,
              "Format v3 payload CRC mismatch.",
              new LorrovexPersistenceFailureContext(
                  LorrovexPersistenceStage.VerifySnapshotIntegrity,
                  databaseFilePath));
        }

        // The bounds check above keeps this int cast and slice inside the array. The CRC is taken
        // over the stored bytes, compressed or not.
        var slice = parsed.Arena.AsSpan((int)docEntry.Value.Offset, docEntry.Value.Length);
        var actual = LorrovexIeeeCrc32.Compute(slice);
        if (actual != docEntry.Value.Crc32) {
          throw new LorrovexPersistenceException(
              LorrovexPersistenceErrorCode.ChecksumMismatch,
              "Format v3 payload CRC mismatch.",
              new LorrovexPersistenceFailureContext(
                  LorrovexPersistenceStage.VerifySnapshotIntegrity,
                  databaseFilePath));
        }
      }
    }
  }

  /// <summary>
  /// An uncompressed payload comes back as the same span. For any other algorithm, the context
  /// supplies the matching decompressor.
  /// </summary>
  internal static ReadOnlySpan<byte> DecodePayload(
      ReadOnlySpan<byte> storedPayload,
      LorrovexCompressionAlgorithm compressionAlgorithm,
      LorrovexPrimaryCodecContext context,
      string databaseFilePath) {
    if (compressionAlgorithm == LorrovexCompressionAlgorithm.None) {
      return storedPayload;
    }

    var compressor = context.GetDecompressor(compressionAlgorithm);
    return compressor.Decompress(storedPayload);
  }

  /// <summary>
  /// Decides whether a document's existing arena blob can be reused unchanged by a new commit. A
  /// document touched in this commit is never reused. Otherwise the old parsed file's bucket is
  /// tried first, then the live directory, then the in-memory document's locator. The last two
  /// accept any non-negative offset without a length check. Returns false with copied at default
  /// when nothing applies.
  /// </summary>
  internal static bool TryCopyForwardBlob(
      LorrovexInMemoryDatabaseState state,
      string collectionName,
      string docId,
      LorrovexCommitTouchSet touch,
      ParsedFile? old,
      Dictionary<string, BlobRef>? oldBucket,
      long arenaPrefixLength,
      out BlobRef copied) {
    copied = default;
    if (touch.IsDocumentTouched(collectionName, docId)) {
      return false;
    }

    // Example: with arenaPrefixLength 1000, an old ref at offset 990 with length 10 is reused, but
    // length 11 falls through to the directory lookup.
    if (oldBucket != null &&
        old != null &&
        oldBucket.TryGetValue(docId, out var oldRef) &&
        oldRef.Offset >= 0 &&
        oldRef.Offset + oldRef.Length <= arenaPrefixLength) {
      copied = oldRef;
      return true;
    }

    if (state.Directory != null &&
        state.Directory.TryGetBlob(collectionName, docId, out var dirRef) &&
        dirRef.Offset >= 0) {
      copied = dirRef;
      return true;
    }

    if (state.Collections.TryGetValue(collectionName, out var cold)
        && cold.TryGetValue(docId, out var document)
        && document.TryGetLocatorBlob(out var locator)
        && locator.Offset >= 0) {
      copied = locator;
      return true;
    }

    return false;
  }

  /// <summary>
  /// The context picks the algorithm from the payload size. None returns the original array as is.
  /// Zstd compresses at the policy's level, or at 3 when no policy is set. Any other choice throws.
  /// </summary>
  internal static (byte[] Payload, LorrovexCompressionAlgorithm Algorithm) EncodePayload(
      byte[] payload,
      LorrovexPrimaryCodecContext context) {
    var algorithm = context.SelectAlgorithm(payload.Length);
    if (algorithm == LorrovexCompressionAlgorithm.None) {
      return (payload, algorithm);
    }

    if (algorithm != LorrovexCompressionAlgorithm.Zstd) {
      throw new InvalidOperationException($"Unsupported compression algorithm {algorithm}.");
    }

    var compressed = context.Compressor.Compress(payload, context.CompressionPolicy?.Level ?? 3);
    return (compressed, algorithm);
  }

  /// <summary>
  /// Parses without a file path, so failure contexts carry a null path.
  /// </summary>
  internal static ParsedFile ParseCachedPrimary(ReadOnlySpan<byte> bytes, LorrovexPrimaryCodecContext? context = null) {
    return Parse(bytes, databaseFilePath: null, context);
  }

  /// <summary>
  /// Checks run in a fixed order: the optional volume wrapper CRC, then signature and version, then
  /// the whole-buffer trailer, then the layout dispatch. Because the append test comes after the
  /// trailer check, append buffers are also trailer-verified here before ParseAppend.
  /// </summary>
  private static ParsedFile Parse(ReadOnlySpan<byte> bytes, string? databaseFilePath, LorrovexPrimaryCodecContext? context = null) {
    if (LorrovexVolumeLayout.TryRead(bytes, out var layout)) {
      if (!LorrovexVolumeLayout.VerifyBufferCrc(bytes, layout)) {
        throw new LorrovexPersistenceException(
            LorrovexPersistenceErrorCode.ChecksumMismatch,
            "Format v3 file CRC mismatch.",
            new LorrovexPersistenceFailureContext(
                LorrovexPersistenceStage.VerifySnapshotIntegrity,
                databaseFilePath));
      }

      // Once the wrapper CRC passes, only the first PrimaryLength bytes are treated as the primary
      // image. checked throws OverflowException if that length exceeds int range.
      bytes = bytes.Slice(0, checked((int)layout.PrimaryLength));
    }

    if (!IsV3Primary(bytes)) {
      throw new LorrovexPersistenceException(
          LorrovexPersistenceErrorCode.UnsupportedFormat,
          "Not a format v3 primary file.",
          new LorrovexPersistenceFailureContext(
              LorrovexPersistenceStage.DeserializeSnapshotEnvelope,
              databaseFilePath));
    }

    // Buffers under 12 bytes skip this check, but on the flat path ReadHeaderFields rejects
    // anything under 24 bytes.
    VerifyTrailingFileCrcIfPresent(bytes, databaseFilePath);

    if (LorrovexPrimaryV3AppendCodec.IsAppendLayout(bytes)) {
      return LorrovexPrimaryV3AppendCodec.ParseAppend(bytes, databaseFilePath, context);
    }

    var (formatVersion, lastCommittedSequence, schemaVersion, secondaryIndexDefinitionsJson, defsEndOffset) = ReadHeaderFields(bytes, databaseFilePath);
    // Only version 4 catalogs carry the per-entry compression byte.
    var hasCompressionExtension = formatVersion == 4;
    var (catalogBytes, arenaBytes, catalogEnd) = ReadCatalogAndArena(bytes, defsEndOffset, databaseFilePath);
    // Checks the trailer at the offset just past the arena CRC. For a buffer that ends exactly
    // there, it covers the same bytes as the earlier trailer check.
    VerifyTrailingFileCrc(bytes, catalogEnd, databaseFilePath);

    var catalogDict = ParseCatalog(catalogBytes, hasCompressionExtension, databaseFilePath);

    return new ParsedFile {
      FormatVersion = formatVersion,
      LastCommittedSequence = lastCommittedSequence,
      SchemaVersion = schemaVersion,
      SecondaryIndexDefinitionsJson = secondaryIndexDefinitionsJson,
      DefsEndOffset = defsEndOffset,
      Catalog = catalogDict,
      Arena = arenaBytes,
    };
  }

  /// <summary>
  /// Reads the fixed header fields and the index-definition JSON and returns the offset just past
  /// the JSON. Example: the fields take 8 + 8 + 4 + 4 = 24 bytes, so a 10-byte JSON spans offsets
  /// 24 to 33 and 34 is returned.
  /// </summary>
  private static (int FormatVersion, ulong LastCommittedSequence, uint SchemaVersion, byte[] SecondaryIndexDefinitionsJson, int Pos)
      ReadHeaderFields(ReadOnlySpan<byte> bytes, string? databaseFilePath) {
    var pos = 8;
    // 24 bytes minimum: the 8-byte header plus the sequence, schema version and JSON length
    // fields.
    if (bytes.Length < pos + 8 + 4 + 4) {
      ThrowCorrupt(databaseFilePath);
    }

    // Reread from offset 4; IsV3Primary has already limited it to 3 or 4.
    var formatVersion = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(4));
    var lastCommittedSequence = BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(pos));
    pos += 8;
    var schemaVersion = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(pos));
    pos += 4;

    var secondaryIndexJsonLength = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(pos));
    pos += 4;
    // A negative length, or one that runs past the buffer, is corruption; zero gives an empty
    // array with no copy.
    if (secondaryIndexJsonLength < 0 || pos + secondaryIndexJsonLength > bytes.Length) {
      ThrowCorrupt(databaseFilePath);
    }

    var secondaryIndexDefinitionsJson = secondaryIndexJsonLength == 0
        ? []
        : bytes.Slice(pos, secondaryIndexJsonLength).ToArray();
    pos += secondaryIndexJsonLength;

    return (formatVersion, lastCommittedSequence, schemaVersion, secondaryIndexDefinitionsJson, pos);
  }

  /// <summary>
  /// Each section is a length, its bytes and a CRC. Returns copies of both sections plus the offset
  /// of the whole-file trailer.
  /// </summary>
  private static (byte[] Catalog, byte[] Arena, int Pos) ReadCatalogAndArena(
      ReadOnlySpan<byte> bytes,
      int pos,
      string? databaseFilePath) {
    if (pos + 4 > bytes.Length) {
      ThrowCorrupt(databaseFilePath);
    }

    var catalogLength = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(pos));
    pos += 4;
    // Requires room for the catalog bytes plus their 4-byte CRC.
    if (catalogLength < 0 || pos + catalogLength + 4 > bytes.Length) {
      ThrowCorrupt(databaseFilePath);
    }

    var catalogBytes = bytes.Slice(pos, catalogLength).ToArray();
    pos += catalogLength;
    var catalogCrc = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(pos));
    pos += 4;
    // The CRC covers the catalog bytes only, not their length prefix.
    if (catalogCrc != LorrovexIeeeCrc32.Compute(catalogBytes)) {
      throw new LorrovexPersistenceException(
          LorrovexPersistenceErrorCode.ChecksumMismatch,
          "Format v3 catalog CRC mismatch.",
          new LorrovexPersistenceFailureContext(
              LorrovexPersistenceStage.VerifySnapshotIntegrity,
              databaseFilePath));
    }

    if (pos + 4 > bytes.Length) {
      ThrowCorrupt(databaseFilePath);
    }

    var arenaLength = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(pos));
    pos += 4;
    // The extra 4 + 4 reserves room for the arena CRC and the whole-file trailer, so a truncated
    // buffer fails here as corrupt instead of failing later in VerifyTrailingFileCrc.
    if (arenaLength < 0 || pos + arenaLength + 4 + 4 > bytes.Length) {
      ThrowCorrupt(databaseFilePath);
    }

    var arenaBytes = bytes.Slice(pos, arenaLength).ToArray();
    pos += arenaLength;
    var arenaCrc = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(pos));
    pos += 4;
    if (arenaCrc != LorrovexIeeeCrc32.Compute(arenaBytes)) {
      throw new LorrovexPersistenceException(
          LorrovexPersistenceErrorCode.ChecksumMismatch,
          "Format v3 arena CRC mismatch.",
          new LorrovexPersistenceFailureContext(
              LorrovexPersistenceStage.VerifySnapshotIntegrity,
              databaseFilePath));
    }

    return (catalogBytes, arenaBytes, pos);
  }

  /// <summary>
  /// Verifies the CRC stored in the last 4 bytes against all preceding bytes.
  /// Buffers shorter than 12 bytes are not checked.
  /// </summary>
  private static void VerifyTrailingFileCrcIfPresent(ReadOnlySpan<byte> bytes, string? databaseFilePath) {
    if (bytes.Length < 12) {
      return;
    }

    var storedTrailer = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(bytes.Length - 4));
    var actual = LorrovexIeeeCrc32.Compute(bytes.Slice(0, bytes.Length - 4));
    if (storedTrailer != actual) {
      throw new LorrovexPersistenceException(
          LorrovexPersistenceErrorCode.ChecksumMismatch,
          "Format v3 file CRC mismatch.",
          new LorrovexPersistenceFailureContext(
              LorrovexPersistenceStage.VerifySnapshotIntegrity,
              databaseFilePath));
    }
  }

  /// <summary>
  /// Reads the trailer at pos, just past the arena CRC, and compares it with the CRC-32 of bytes
  /// [0, pos). Bytes after the trailer are not covered by this check.
  /// </summary>
  private static void VerifyTrailingFileCrc(ReadOnlySpan<byte> bytes, int pos, string? databaseFilePath) {
    if (pos + 4 > bytes.Length) {
      ThrowCorrupt(databaseFilePath);
    }

    var storedTrailer = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(pos));
    var actual = LorrovexIeeeCrc32.Compute(bytes.Slice(0, pos));
    if (storedTrailer != actual) {
      throw new LorrovexPersistenceException(
          LorrovexPersistenceErrorCode.ChecksumMismatch,
          "Format v3 file CRC mismatch.",
          new LorrovexPersistenceFailureContext(
              LorrovexPersistenceStage.VerifySnapshotIntegrity,
              databaseFilePath));
    }
  }

  /// <summary>
  /// The flat path always uses 4-byte offsets, because wideOffsets is left at its default.
  /// </summary>
  private static Dictionary<string, Dictionary<string, BlobRef>> ParseCatalog(
      ReadOnlySpan<byte> catalogBytes,
      bool hasCompressionExtension,
      string? databaseFilePath) =>
      LorrovexPrimaryV3LinearCatalogParser.Parse(catalogBytes, hasCompressionExtension, databaseFilePath);

  /// <summary>
  /// Used for structural failures: lengths that are negative or run past the buffer.
  /// </summary>
  private static void ThrowCorrupt(string? databaseFilePath) {
    throw new LorrovexPersistenceException(
        LorrovexPersistenceErrorCode.CorruptedPrimaryFile,
        "Corrupt format v3 primary file.",
        new LorrovexPersistenceFailureContext(
            LorrovexPersistenceStage.DeserializeSnapshotEnvelope,
            databaseFilePath));
  }
}
