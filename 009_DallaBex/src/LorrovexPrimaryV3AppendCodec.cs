/*
 * Builds and reads the append-layout primary file: a header with index definitions, a blob arena,
 * a checksummed catalog block that maps each collection and id to an arena range, and a whole-file
 * CRC. ParseAppend finds the catalog by scanning backwards from the end of the file, then splits
 * the file into header fields, arena and catalog. WriteCompactCopyForward writes a fresh file in
 * one pass. It first copies contiguous, CRC-checked source spans, then resolves the remaining
 * documents in parallel chunks and writes them in a fixed order. PrepareInPlace keeps the old
 * arena, appends only new blob bytes after it and adds a new catalog block. StreamingIeeeCrc
 * tracks the whole-file, prefix and mid CRCs while bytes are written, so later in-place commits
 * can extend the checksum.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Threading.Tasks;
using DallaBex.IO;
using ValmeDor.Hashing;

namespace DallaBex;

/// <summary>
/// Append-only format v3/v4 encoder and parser.
/// <code>
/// [MISH][int32 formatVersion][ulong seq][uint schemaVersion][int32 defsLen][defs bytes][arena bytes][catalog block][uint fileCrc32]
/// </code>
/// </summary>
internal static class LorrovexPrimaryV3AppendCodec
{
    /// <summary>
    /// Version 4 differs from version 3 only in that each catalog entry carries one extra byte
    /// naming the compression algorithm; readers select it through hasCompressionExtension.
    /// </summary>
    private const int FormatVersionPlain = 3;
    private const int FormatVersionCompressed = 4;

    /// <summary>
    /// Encodes collection names and document ids for the catalog; the encoder writes no byte-order
    /// preamble.
    /// </summary>
    private static readonly UTF8Encoding Utf8Strict = new(encoderShouldEmitUTF8Identifier: false);

    // Catalog sentinels (embedded beyond the arena, before [FileCrc] trailer)
    private static ReadOnlySpan<byte> CatalogMagic => "CATL"u8;
    private static ReadOnlySpan<byte> CatalogMagicWide => "CAT8"u8;  // 64-bit arena offsets variant

    // -- Public ----------------------------------------------------------
    internal static bool IsAppendLayout(ReadOnlySpan<byte> bytes)
    {
        // A file counts as append layout only when a full catalog block is found whose position
        // fits the trailer layout and whose CRC checks out.
        return TryFindCatalogStart(bytes, out _, out _);
    }

    /// <summary>Full O(arena) parse used for compaction and v3 legacy fallback.</summary>
    internal static LorrovexPrimaryV3Codec.ParsedFile ParseAppend(ReadOnlySpan<byte> bytes, string databaseFilePath, LorrovexPrimaryCodecContext? context = null)
    {
        // ReadHeaderFields throws on a bad header and returns arenaStart, the first byte after the
        // index definitions, where the arena begins.
        var (version, seq, schema, defsBytes, arenaStart) = ReadHeaderFields(bytes, databaseFilePath);
        if (!TryFindCatalogStart(bytes, out var catalogMagicPos, out var wideOffs))
            ThrowCorrupt(databaseFilePath);

        // The catalog block is [magic 4][int32 payload length][payload][uint32 catalog CRC], so
        // the length sits 4 bytes after the magic and the payload 8 bytes after it.
        int catalogOffsetOffset = catalogMagicPos + 4;
        int catalogLen = BinaryPrimitives.ReadInt32LittleEndian(bytes[catalogOffsetOffset..]);
        int catalogPayloadPos = catalogOffsetOffset + 4;
        int afterCatalogPayload = catalogPayloadPos + catalogLen;
        // The 8 bytes after the payload must hold at least the catalog CRC and the file CRC, each
        // 4 bytes.
        if (catalogLen < 0 || afterCatalogPayload + 8 > bytes.Length) ThrowCorrupt(databaseFilePath);

        byte[] catalogBytes = bytes.Slice(catalogPayloadPos, catalogLen).ToArray();
        uint catalogCrc = BinaryPrimitives.ReadUInt32LittleEndian(bytes[afterCatalogPayload..]);
        // TryFindCatalogStart already checked this CRC. It is checked again here against the
        // copied bytes before they are parsed.
        if (catalogCrc != LorrovexIeeeCrc32.Compute(catalogBytes))
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.ChecksumMismatch, "Format v3 catalog CRC mismatch.", new LorrovexPersistenceFailureContext(LorrovexPersistenceStage.VerifySnapshotIntegrity, databaseFilePath));

        // The arena is every byte between the end of the definitions and the catalog magic, copied
        // so it outlives the input span.
        var arena = bytes.Slice(arenaStart, catalogMagicPos - arenaStart).ToArray();
        bool hasCompressionExtension = version == FormatVersionCompressed;
        var catalog = LorrovexPrimaryV3LinearCatalogParser.Parse(catalogBytes, hasCompressionExtension, databaseFilePath, wideOffs);
        // Seeds the incremental CRC state from the body in front of the catalog, so later appends
        // need not rehash the whole file.
        var crc = LorrovexPrimaryV3InPlaceCommit.SeedFromBody(bytes, catalogMagicPos);

        return new LorrovexPrimaryV3Codec.ParsedFile
        {
            FormatVersion = version,
            LastCommittedSequence = seq,
            SchemaVersion = schema,
            SecondaryIndexDefinitionsJson = defsBytes,
            DefsEndOffset = arenaStart,
            Catalog = catalog,
            Arena = arena,
            ArenaLength = arena.Length,
            ArenaFileOffset = arenaStart,
            CrcPrefix8 = crc.Prefix8Crc,
            CrcMid = crc.MidCrc,
            CrcMidLength = crc.MidLength,
        };
    }

    /// <summary>Write a v3 file by copying bytes from the prior primary (or dirty) per live blob.</summary>
    internal static (byte[] fileBytes, Dictionary<string, Dictionary<string, LorrovexPrimaryV3Codec.BlobRef>> catalog, int defsEnd) SerializeCompactCopyForward(LorrovexInMemoryDatabaseState state, LorrovexPrimaryCodecContext? context = null)
    {
        // Writes into memory and returns the bytes together with the catalog, so a caller can hold
        // the whole new file at once.
        using var output = new MemoryStream();
        var result = WriteCompactCopyForward(output, state, context);
        return (output.ToArray(), result.Catalog, result.DefsEnd);
    }

    /// <summary>
    /// Streams a compact v3/v4 append file directly into <paramref name="dest"/>.
    /// Large ramdb compactions avoid materializing the replacement file and its logical arena twice.
    /// </summary>
    internal static CompactWriteResult WriteCompactCopyForward(
        Stream dest,
        LorrovexInMemoryDatabaseState state,
        LorrovexPrimaryCodecContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(dest);
        ArgumentNullException.ThrowIfNull(state);
        // When no context is given, the default built from null options is used, which decides
        // CanCompress for the rest of the method.
        context ??= LorrovexPrimaryCodecContext.FromOptions(null);

        var defsBytes = SerializeSecondaryIndexDefinitions(state);
        var jobs = CollectLiveDocuments(state, out var ramBodies);
        // If every live document came from RAM pages and nothing will be compressed, the bodies
        // are written as they are, with no span planning or parallel resolve.
        if (ramBodies is not null && !context.CanCompress)
            return WriteUncompressedRamCompact(dest, state, jobs, ramBodies, defsBytes);
        // Version 4 is needed when this write compresses, or when any source blob that may be
        // copied raw is already compressed, because the algorithm byte must go into the catalog.
        bool hasCompressed = context.CanCompress || AnyCompressedLocator(state, jobs);
        int version = hasCompressed ? FormatVersionCompressed : FormatVersionPlain;
        var crc = new StreamingIeeeCrc();
        // The header bytes go through the CRC tracker, so the prefix and mid CRC positions start
        // at file offset 0.
        WriteHeaderTracked(dest, crc, version, state.LastCommittedSequence, state.SchemaVersion, defsBytes);
        // The fixed header is 24 bytes: magic 4 + version 4 + sequence 8 + schema 4 + definitions
        // length 4, followed by the definitions. Example: 100 bytes of definitions give defsEnd
        // 124.
        int defsEnd = 24 + defsBytes.Length;

        // A MemoryStream cannot hold more than int.MaxValue bytes, so the arena size is checked in
        // the resolve loop below when dest is one.
        bool destIsMemory = dest is MemoryStream;
        var packedRefs = new LorrovexPrimaryV3Codec.BlobRef[jobs.Count];
        var packedJobs = new bool[jobs.Count];
        long arenaOut = 0;
        long prefixCopied = 0;
        long spanCopied = 0;

        // Prefer contiguous source spans. Remaining jobs use bounded
        // parallel resolution and sequential write/hash to keep CRC ordering deterministic.
        if (!context.CanCompress
            && TryPlanPackedSpans(state, jobs, out var packedSpans)
            && packedSpans.Count > 0
            && state.Pager is { } pager)
        {
            // Spans are only used when stored bytes can be copied without re-encoding and a pager
            // is present. A span that cannot be copied or fails its CRC check is skipped, and its
            // jobs stay unmarked so the resolve pass handles them one by one.
            foreach (var span in packedSpans)
            {
                byte[]? copied = null;
                // The copy callback's data is duplicated into a new array, because the callback's
                // span is only used inside the call.
                if (!pager.TryCopyArenaRange(span.SourceOffset, span.Bytes, data => copied = data.ToArray()) || copied is null)
                    continue;

                var bytes = copied;
                // Every document in the span must match its recorded CRC; one mismatch drops the
                // whole span to the per-document path.
                if (!SpanCrcMatches(state, jobs, span.Jobs, span.SourceOffset, bytes))
                    continue;

                crc.Add(dest, bytes);
                // Counts only bytes copied from a span that starts at source offset 0; this is
                // reported in the result as PrefixCopiedBytes.
                if (span.SourceOffset == 0)
                    prefixCopied += span.Bytes;

                spanCopied += span.Bytes;
                foreach (int ji in span.Jobs)
                {
                    var loc = GetPackedLocator(state, jobs[ji].Collection, jobs[ji].Id);
                    // Moves the document's source offset to its place in the new arena. Example:
                    // span source 1000, document at 1040, arenaOut 500 → new offset 540. Length,
                    // CRC and algorithm carry over because the bytes are unchanged.
                    packedRefs[ji] = new LorrovexPrimaryV3Codec.BlobRef(arenaOut + (loc.Offset - span.SourceOffset), loc.Length, loc.Crc32, loc.CompressionAlgorithm);
                    packedJobs[ji] = true;
                }

                arenaOut += span.Bytes;
            }
        }

        // Remaining jobs: parallel resolve in bounded chunks, then sequential write/hash.
        var resolveJobs = new List<int>();
        // Keeps the jobs in their original order, so the arena layout after the spans is
        // deterministic.
        for (int i = 0; i < jobs.Count; i++)
        {
            if (!packedJobs[i])
                resolveJobs.Add(i);
        }
        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount),
        };
        // Chunk size is at least 32 and grows with core count: 8 processors give 64 blobs per
        // chunk, which limits how many resolved blobs are held in memory at once.
        int batchSize = Math.Max(32, Environment.ProcessorCount * 8);
        var blobChunk = resolveJobs.Count == 0
            ? Array.Empty<CompactBlob>()
            : new CompactBlob[Math.Min(batchSize, resolveJobs.Count)];
        var omitted = new bool[jobs.Count];
        int resolved = 0;
        while (resolved < resolveJobs.Count)
        {
            int chunkCount = Math.Min(blobChunk.Length, resolveJobs.Count - resolved);
            try
            {
                // Only resolving runs in parallel; each result lands in its own slot, and writing
                // happens afterwards in slot order.
                Parallel.For(0, chunkCount, parallelOptions, i =>
                {
                    int j = resolveJobs[resolved + i];
                    try
                    {
                        blobChunk[i] = ResolveCompactBlob(state, jobs[j].Collection, jobs[j].Id, context, ramBodies);
                    }
                    catch (LorrovexPersistenceException)
                    {
                        // Clears the slot before rethrowing so a failed resolve leaves no partial
                        // blob behind.
                        blobChunk[i] = default;
                        throw;
                    }
                });
            }
            catch (AggregateException aggregate)
            {
                // The first persistence exception is rethrown on its own so callers see its error
                // code; any other failure keeps the AggregateException.
                foreach (var inner in aggregate.InnerExceptions)
                {
                    if (inner is LorrovexPersistenceException persistenceException)
                        throw persistenceException;
                }
                throw;
            }

            // Sequential write in resolveJobs order keeps the arena bytes and the running CRC the
            // same whatever order the threads finished in.
            for (int i = 0; i < chunkCount; i++)
            {
                // A job marked as omitted is left out of the arena. WriteJobCatalog later skips it,
                // and its collection's count shrinks to match.
                if (omitted[resolveJobs[resolved + i]])
                {
                    blobChunk[i] = default;
                    continue;
                }

                var blob = blobChunk[i];
                // Throws before writing the blob that would push a MemoryStream arena past
                // int.MaxValue bytes.
                if (destIsMemory && arenaOut > int.MaxValue - blob.Stored.Length)
                {
                    throw new LorrovexPersistenceException(
                        LorrovexPersistenceErrorCode.InvalidArgument,
                        "Compact copy-forward cannot materialize a unique arena larger than 2 GiB into a MemoryStream. Use PhysicalFileAccess streaming compact for larger unique arenas.");
                }

                crc.Add(dest, blob.Stored);
                // The blob's arena offset is the running arenaOut before its bytes are added; its
                // CRC is the one computed or carried over during resolve.
                packedRefs[resolveJobs[resolved + i]] = new LorrovexPrimaryV3Codec.BlobRef(arenaOut, blob.Stored.Length, blob.Crc32, blob.Algorithm);
                arenaOut += blob.Stored.Length;
                blobChunk[i] = default;
            }
            resolved += chunkCount;
        }

        // Must run after the last arena byte and before the catalog, because the mid CRC covers
        // bytes from offset 20 up to the catalog start.
        crc.BeginCatalog();
        // Offsets need 8 bytes per catalog entry only when the packed arena is larger than
        // int.MaxValue; otherwise the narrower CATL form is used.
        bool wide = RequiresWideCatalog(arenaOut);
        var catalog = WriteJobCatalog(state, jobs, packedRefs, omitted, wide, hasCompressed, out var catalogBlock);
        crc.Add(dest, catalogBlock);
        // The file CRC is written directly, not through the tracker, so it is not part of its own
        // checksum or of BytesWritten.
        WriteUInt32(dest, crc.FileCrc);

        // FileLength adds the 4-byte file CRC to the bytes counted by the tracker.
        return new CompactWriteResult
        {
            Catalog = catalog,
            DefsEnd = defsEnd,
            FileLength = crc.BytesWritten + sizeof(uint),
            PackedArenaBytes = arenaOut,
            FormatVersion = version,
            Crc = crc.Seed,
            PrefixCopiedBytes = prefixCopied,
            SpanCopiedBytes = spanCopied,
            BlobsResolved = resolveJobs.Count,
        };
    }

    /// <summary>Merge archived collections with unmerged RAM collections for append / in-place commits.</summary>
    internal static (int RecordBytes, LorrovexPrimaryV3Codec.ParsedFile Parsed, long StoredArenaLength, byte[] ArenaPrefix, int AppendBytes, LorrovexInPlaceCrcState? CrcState) PrepareInPlace(
        string primaryPath,
        LorrovexInMemoryDatabaseState state,
        LorrovexPrimaryV3Codec.ParsedFile parsedAppend,
        LorrovexCommitTouchSet touch,
        LorrovexPrimaryCodecContext context)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(parsedAppend);
        ArgumentNullException.ThrowIfNull(touch);
        ArgumentNullException.ThrowIfNull(context);

        var old = parsedAppend;
        // File offset where the old arena ends: the end of the definitions plus the old effective
        // arena length.
        long storedArenaLengthOld = old.DefsEndOffset + old.EffectiveArenaLength;

        int defsEnd = old.DefsEndOffset;
        long arenaBaseLength = old.EffectiveArenaLength;

        using var arenaAppend = new MemoryStream();
        using var catalogStream = new MemoryStream();
        // The offset width is chosen from the old arena length alone, before the appended bytes
        // are known.
        bool wideOffsets = arenaBaseLength > int.MaxValue;
        // Writes the merged catalog. Along the way it appends encoded bodies to arenaAppend for
        // every document that cannot be carried forward from the old file.
        WriteMergeCatalog(catalogStream, state, old, touch, arenaAppend, arenaBaseLength, context, wideOffsets);

        var catalogBytes = catalogStream.ToArray();
        var catalogBlock = BuildCatalogBlock(catalogBytes, wideOffsets);
        var appendedArenaBytes = arenaAppend.ToArray();
        // The record to append is the new arena bytes followed directly by the catalog block.
        var arenaPrefix = new byte[appendedArenaBytes.Length + catalogBlock.Length];
        appendedArenaBytes.CopyTo(arenaPrefix, 0);
        catalogBlock.CopyTo(arenaPrefix, appendedArenaBytes.Length);

        // The record also holds the 4-byte file CRC, which is not in arenaPrefix.
        int recordBytes = arenaPrefix.Length + sizeof(uint);

        // The incremental CRC state exists only when the old file had one; otherwise the caller
        // gets null and no advanced mid CRC.
        var incremental = old.HasIncrementalCrc
            ? new LorrovexInPlaceCrcState(old.CrcPrefix8, old.CrcMid, old.CrcMidLength)
            : (LorrovexInPlaceCrcState?)null;
        // Advances the mid CRC over the appended arena bytes only. The catalog is left out,
        // matching the rule that the mid range stops where the catalog starts.
        var advancedCrc = incremental is { HasMid: true } seed
            ? LorrovexPrimaryV3InPlaceCommit.AdvanceMid(seed, appendedArenaBytes)
            : default(LorrovexInPlaceCrcState);

        byte[] mergedArena = Array.Empty<byte>();
        // An in-memory merged arena is built only when the old arena was loaded and fits in an
        // int; otherwise Arena stays empty while ArenaLength still reports the full logical
        // length.
        if (old.Arena.Length != 0 && arenaBaseLength <= int.MaxValue)
        {
            mergedArena = new byte[(int)arenaBaseLength + appendedArenaBytes.Length];
            if (arenaBaseLength > 0)
                old.Arena.AsSpan(0, (int)arenaBaseLength).CopyTo(mergedArena);
            appendedArenaBytes.CopyTo(mergedArena.AsSpan((int)arenaBaseLength));
        }

        // Once a file has the compression extension it keeps it, and turning compression on also
        // upgrades the file to version 4.
        bool hasExtension = old.HasCompressionExtension || context.CanCompress;
        var parsedMerged = new LorrovexPrimaryV3Codec.ParsedFile
        {
            FormatVersion = hasExtension ? FormatVersionCompressed : FormatVersionPlain,
            LastCommittedSequence = state.LastCommittedSequence,
            SchemaVersion = state.SchemaVersion,
            SecondaryIndexDefinitionsJson = SerializeSecondaryIndexDefinitions(state),
            DefsEndOffset = defsEnd,
            Catalog = LorrovexPrimaryV3LinearCatalogParser.Parse(catalogBytes, hasExtension, primaryPath, wideOffsets),
            Arena = mergedArena,
            ArenaLength = arenaBaseLength + appendedArenaBytes.Length,
            ArenaFileOffset = defsEnd,
            CrcPrefix8 = advancedCrc.Prefix8Crc,
            CrcMid = advancedCrc.MidCrc,
            CrcMidLength = advancedCrc.MidLength,
        };

        return (recordBytes, parsedMerged, storedArenaLengthOld, arenaPrefix, appendedArenaBytes.Length, incremental);
    }

    /// <summary>
    /// Outcome of a compact write. Catalog maps collection to id to the blob's new arena range. Crc
    /// is the tracker's seed for later incremental commits. SpanCopiedBytes and BlobsResolved show
    /// how much work went through span copies and how much went through per-document resolve.
    /// </summary>
    internal readonly record struct CompactWriteResult
    {
        internal Dictionary<string, Dictionary<string, LorrovexPrimaryV3Codec.BlobRef>> Catalog { get; init; }
        internal int DefsEnd { get; init; }
        internal long FileLength { get; init; }
        internal long PackedArenaBytes { get; init; }
        internal int FormatVersion { get; init; }
        internal LorrovexInPlaceCrcState Crc { get; init; }
        internal long PrefixCopiedBytes { get; init; }
        internal long SpanCopiedBytes { get; init; }
        internal int BlobsResolved { get; init; }
    }

    /// <summary>
    /// Tracks three IEEE CRC-32 values while bytes go to the stream: the whole body, the first 8
    /// bytes (magic and version), and the mid range from offset 20 until the catalog starts. Bytes
    /// 8–19 (sequence and schema) are left out of the partial CRCs, since those header values
    /// change on each commit.
    /// </summary>
    private sealed class StreamingIeeeCrc
    {
        /// <summary>
        /// Each accumulator starts at 0xFFFFFFFF and is XORed with the same value when read, the
        /// usual CRC-32 pre- and post-conditioning.
        /// </summary>
        private uint _body = uint.MaxValue;
        private uint _prefix = uint.MaxValue;
        private uint _mid = uint.MaxValue;
        private long _offset;
        private bool _catalogStarted;
        private long _catalogPos;

        internal long BytesWritten => _offset;
        internal uint FileCrc => _body ^ uint.MaxValue;
        /// <summary>
        /// The mid length is catalog start minus 20. Example: 100 bytes of definitions and a
        /// 1000-byte arena put the catalog at 1124, so the mid covers 1104 bytes. It is floored at
        /// 0 in case BeginCatalog was never called.
        /// </summary>
        internal LorrovexInPlaceCrcState Seed => new(_prefix ^ uint.MaxValue, _mid ^ uint.MaxValue, Math.Max(0, _catalogPos - 20));

        internal void BeginCatalog()
        {
            // Records the absolute offset where the catalog begins; later Add calls still feed the
            // body CRC but no longer feed the mid CRC.
            _catalogStarted = true;
            _catalogPos = _offset;
        }

        internal void Add(Stream dest, ReadOnlySpan<byte> data)
        {
            // Empty writes change nothing, so they return before touching the stream or the
            // offsets.
            if (data.IsEmpty) return;
            dest.Write(data);
            _body = LorrovexIeeeCrc32.Accumulate(_body, data);

            long start = _offset;
            int i = 0;
            while (i < data.Length)
            {
                long position = start + i;
                // The part of this chunk below offset 8 feeds the prefix CRC; a chunk can cover
                // the prefix, the skipped bytes and the mid all at once.
                if (position < 8)
                {
                    int count = (int)Math.Min(data.Length - i, 8 - position);
                    _prefix = LorrovexIeeeCrc32.Accumulate(_prefix, data.Slice(i, count));
                    i += count;
                    continue;
                }
                // Bytes at offsets 8 through 19 are stepped over without being hashed.
                if (position < 20)
                {
                    int count = (int)Math.Min(data.Length - i, 20 - position);
                    i += count;
                    continue;
                }
                // Once the catalog has begun, nothing at or past offset 20 goes into the mid CRC.
                if (_catalogStarted)
                    break;
                // The rest of the chunk is all at offset 20 or later, so it is hashed into the mid
                // CRC in one call.
                _mid = LorrovexIeeeCrc32.Accumulate(_mid, data[i..]);
                break;
            }
            _offset += data.Length;
        }
    }

    /// <summary>
    /// A blob ready for the arena: stored bytes (possibly compressed), their CRC and the algorithm
    /// to record in the catalog.
    /// </summary>
    private readonly record struct CompactBlob(byte[] Stored, uint Crc32, LorrovexCompressionAlgorithm Algorithm);

    /// <summary>
    /// A contiguous source range [SourceOffset, SourceOffset + Bytes) and the indexes of the jobs
    /// whose blobs lie back to back inside it.
    /// </summary>
    private readonly record struct PackedSpan(long SourceOffset, long Bytes, List<int> Jobs);

    private static void WriteMergeCatalog(Stream catalogStream, LorrovexInMemoryDatabaseState state, LorrovexPrimaryV3Codec.ParsedFile old, LorrovexCommitTouchSet touch, MemoryStream arenaAppend, long arenaBaseLength, LorrovexPrimaryCodecContext context, bool wideOffsets)
    {
        // The catalog payload starts with the collection count, then one entry group per
        // collection in the merged enumeration order.
        var collections = state.EnumerateCollectionNamesMerged();
        WriteInt32(catalogStream, collections.Count);
        foreach (var c in collections)
            WriteCollectionEntries(catalogStream, c, state, old, touch, arenaAppend, arenaBaseLength, context, wideOffsets);
    }

    private static void WriteCollectionEntries(Stream catalogStream, string collectionName, LorrovexInMemoryDatabaseState state, LorrovexPrimaryV3Codec.ParsedFile old, LorrovexCommitTouchSet touch, Stream arenaAppendStream, long arenaBaseLength, LorrovexPrimaryCodecContext context, bool wideOffsets)
    {
        // Entry layout: int32 name length and name, int32 id count, then per id: int32 id length,
        // id, offset (4 or 8 bytes), int32 length, uint32 CRC and, in version 4, one algorithm
        // byte.
        var cName = Utf8Strict.GetBytes(collectionName);
        WriteInt32(catalogStream, cName.Length);
        catalogStream.Write(cName);

        var ids = state.EnumerateDocumentIdsMerged(collectionName);
        WriteInt32(catalogStream, ids.Count);

        old.Catalog.TryGetValue(collectionName, out var oldOuter);
        // Must match the extension decision in PrepareInPlace, or the parser would misread entry
        // boundaries.
        bool canEmitV4 = old.HasCompressionExtension || context.CanCompress;

        foreach (var id in ids)
        {
            var idBytes = Utf8Strict.GetBytes(id);
            WriteInt32(catalogStream, idBytes.Length);
            catalogStream.Write(idBytes);

            long o;
            int l;
            uint c;
            LorrovexCompressionAlgorithm algorithm;
            // Blobs that can be carried forward keep their old arena offset and metadata, so their
            // bytes are not rewritten.
            if (LorrovexPrimaryV3Codec.TryCopyForwardBlob(state, collectionName, id, touch, old, oldOuter, old.EffectiveArenaLength, out var fromOld))
            {
                o = fromOld.Offset;
                l = fromOld.Length;
                c = fromOld.Crc32;
                algorithm = fromOld.CompressionAlgorithm;
            }
            else
            {
                var doc = state.TryGetDocument(collectionName, id)
                    ?? throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InternalInvariant, $"Missing document '{id}' while writing append catalog.");
                var (stored, alg) = LorrovexPrimaryV3Codec.EncodePayload(doc.Utf8Payload, context);
                algorithm = alg;
                // New blobs go after the old arena and earlier appends: base 10000 with 300 bytes
                // already appended gives offset 10300. checked throws if the sum overflows a long.
                o = checked(arenaBaseLength + arenaAppendStream.Length);
                l = stored.Length;
                c = LorrovexIeeeCrc32.Compute(stored);
                arenaAppendStream.Write(stored);
            }

            WriteOffset(catalogStream, o, wideOffsets);
            WriteInt32(catalogStream, l);
            WriteUInt32(catalogStream, c);
            // The algorithm byte is written for carried-forward and new blobs alike whenever the
            // file is version 4.
            if (canEmitV4)
                catalogStream.WriteByte((byte)algorithm);
        }
    }

    internal static bool CatalogEndsAtFileCrc(int catalogCrcPos, int fileCrcPos)
    {
        // The catalog may end right at the file CRC, or 12 bytes before it when an incremental CRC
        // trailer (uint32 mid CRC + int64 mid length) sits between them.
        int catalogEnd = catalogCrcPos + sizeof(uint);
        return catalogEnd == fileCrcPos || catalogEnd + 12 == fileCrcPos;
    }

    internal static bool TryReadIncrementalCrcTrailer(ReadOnlySpan<byte> file, int catalogCrcPos, int fileCrcPos, out LorrovexInPlaceCrcState crc)
    {
        crc = default;
        int trailerStart = catalogCrcPos + sizeof(uint);
        // Only a gap of exactly 12 bytes holds a trailer, and the file CRC itself must fit inside
        // the buffer.
        if (trailerStart + 12 != fileCrcPos || fileCrcPos + sizeof(uint) > file.Length)
            return false;

        uint savedMid = BinaryPrimitives.ReadUInt32LittleEndian(file[trailerStart..]);
        long savedMidLength = BinaryPrimitives.ReadInt64LittleEndian(file[(trailerStart + sizeof(uint))..]);
        if (savedMidLength <= 0)
            return false;

        // The prefix CRC is not stored; it is recomputed from the first 8 bytes of the file.
        uint savedPrefix8 = LorrovexIeeeCrc32.Compute(file[..8]);
        crc = new LorrovexInPlaceCrcState(savedPrefix8, savedMid, savedMidLength);
        return crc.HasMid;
    }

    private static byte[] BuildCatalogBlock(byte[] catalogBytes, bool wideOffsets)
    {
        using var catalogStream = new MemoryStream();
        // The wide magic tells readers that entry offsets are 8 bytes; the rest of the block
        // layout is the same.
        catalogStream.Write(wideOffsets ? CatalogMagicWide : CatalogMagic);
        WriteInt32(catalogStream, catalogBytes.Length);
        catalogStream.Write(catalogBytes);
        WriteUInt32(catalogStream, LorrovexIeeeCrc32.Compute(catalogBytes));
        return catalogStream.ToArray();
    }

    private static bool TryFindCatalogStart(ReadOnlySpan<byte> bytes, out int catalogMagicPos, out bool wideOffsets)
    {
        catalogMagicPos = -1;
        wideOffsets = false;
        // Inputs shorter than 32 bytes are never treated as append layout.
        if (bytes.Length < 32)
            return false;

        int fileCrcPos = bytes.Length - sizeof(uint);
        // If the last 4 bytes match the CRC of everything before them, the file has a valid
        // whole-file trailer; otherwise the catalog CRC must be the last thing in the file.
        bool hasTrailer = BinaryPrimitives.ReadUInt32LittleEndian(bytes[fileCrcPos..]) == LorrovexIeeeCrc32.Compute(bytes[..fileCrcPos]);
        // Scanning starts at the last place an 8-byte magic-plus-length header could begin in
        // front of the trailer.
        int scanFloor = (hasTrailer ? fileCrcPos : bytes.Length) - (CatalogMagic.Length + sizeof(int));

        // Scans backwards and stops at the first candidate that passes every check, so the catalog
        // nearest the end wins over older ones earlier in the file. Positions below 12 are never
        // checked.
        for (int pos = scanFloor; pos >= 12; pos--)
        {
            bool wide = CatalogMagicWide.SequenceEqual(bytes.Slice(pos, CatalogMagicWide.Length));
            if (!wide && !CatalogMagic.SequenceEqual(bytes.Slice(pos, CatalogMagic.Length)))
                continue;

            int catalogOffsetOffset = pos + CatalogMagic.Length;
            int catalogLen = BinaryPrimitives.ReadInt32LittleEndian(bytes[catalogOffsetOffset..]);
            if (catalogLen < 0)
                continue;

            int catalogPayloadPos = catalogOffsetOffset + 4;
            int catalogPayloadEnd = catalogPayloadPos + catalogLen;
            // With a trailer, the catalog CRC must end at the file CRC or 12 bytes before it; a
            // magic-like sequence at any other position is skipped.
            if (hasTrailer && !CatalogEndsAtFileCrc(catalogPayloadEnd, fileCrcPos))
                continue;
            if (!hasTrailer && catalogPayloadEnd + sizeof(uint) != bytes.Length)
                continue;

            var catalogBytes = bytes.Slice(catalogPayloadPos, catalogLen).ToArray();
            uint storedCatalogCrc = BinaryPrimitives.ReadUInt32LittleEndian(bytes[catalogPayloadEnd..]);
            // A matching magic and length are not enough: the payload CRC must also match, which
            // rejects byte patterns inside blob data that merely look like a catalog header.
            if (storedCatalogCrc != LorrovexIeeeCrc32.Compute(catalogBytes))
                continue;

            catalogMagicPos = pos;
            wideOffsets = wide;
            return true;
        }

        return false;
    }

    [ExcludeFromCodeCoverage]
    private static void ThrowCorrupt(string databaseFilePath)
    {
        throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.SnapshotTruncated, "Corrupt format v3 append primary file.", new LorrovexPersistenceFailureContext(LorrovexPersistenceStage.DeserializeSnapshotEnvelope, databaseFilePath));
    }

    private static (int version, ulong seq, uint schema, byte[] defsBytes, int arenaStart) ReadHeaderFields(ReadOnlySpan<byte> bytes, string databaseFilePath)
    {
        // Corrupt-file errors from here use the SnapshotTruncated code.
        if (!LorrovexPrimaryV3Codec.IsV3Primary(bytes))
            ThrowCorrupt(databaseFilePath);

        // The version sits at offset 4, right after the 4-byte magic, and the sequence starts at
        // offset 8.
        const int o = 8;
        int p = 4;
        int version = BinaryPrimitives.ReadInt32LittleEndian(bytes[p..]);

        // Sequence, schema and definitions length need at least 24 bytes in all.
        int min = o + sizeof(ulong) + sizeof(uint) + sizeof(int);
        if (bytes.Length < min)
            ThrowCorrupt(databaseFilePath);

        ulong seq = BinaryPrimitives.ReadUInt64LittleEndian(bytes[o..]);
        int q = o + sizeof(ulong);
        uint schema = BinaryPrimitives.ReadUInt32LittleEndian(bytes[q..]);

        int r = q + sizeof(uint);
        int defsLen = BinaryPrimitives.ReadInt32LittleEndian(bytes[r..]);
        int start = r + sizeof(int);
        // A negative length or definitions running past the end of the buffer both count as
        // corruption.
        if (defsLen < 0 || start + defsLen > bytes.Length)
            ThrowCorrupt(databaseFilePath);

        var defs = defsLen == 0 ? Array.Empty<byte>() : bytes.Slice(start, defsLen).ToArray();
        return (version, seq, schema, defs, start + defsLen);
    }

    internal static byte[] SerializeSecondaryIndexDefinitions(LorrovexInMemoryDatabaseState state)
    {
        // Each definition is cloned before serialization; the resulting JSON bytes are the
        // definitions block of the header.
        var list = new List<LorrovexSecondaryIndexDefinitionWire>();
        foreach (var d in state.SecondaryIndexDefinitions)
            list.Add(d.Clone());

        return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(list, LorrovexJsonPersistenceFormatter.EnvelopeWireOptions);
    }

    private static void WriteHeader(Stream stream, int formatVersion, ulong sequence, uint schemaVersion, byte[] defsJson)
    {
        // The definitions length is always written, even when it is 0; the definitions bytes
        // follow only when there are any.
        stream.Write("MISH"u8);
        WriteInt32(stream, formatVersion);
        WriteUInt64(stream, sequence);
        WriteUInt32(stream, schemaVersion);
        WriteInt32(stream, defsJson.Length);
        if (defsJson.Length != 0)
            stream.Write(defsJson);
    }

    private static void WriteOffset(Stream stream, long offset, bool wideOffsets)
    {
        if (wideOffsets)
        {
            WriteInt64(stream, offset);
            return;
        }

        // In narrow mode an offset above int.MaxValue throws OverflowException instead of being
        // silently truncated.
        WriteInt32(stream, checked((int)offset));
    }
    private static void WriteInt32(Stream stream, int value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, value); stream.Write(b); }
    private static void WriteInt64(Stream stream, long value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, value); stream.Write(b); }
    private static void WriteUInt32(Stream stream, uint value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, value); stream.Write(b); }
    private static void WriteUInt64(Stream stream, ulong value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, value); stream.Write(b); }

    /// <summary>
    /// Above int.MaxValue bytes, catalog offsets switch to 8 bytes (CAT8).
    /// </summary>
    internal static bool RequiresWideCatalog(long packedArenaBytes) => packedArenaBytes > int.MaxValue;

    private static bool AnyCompressedLocator(LorrovexInMemoryDatabaseState state, List<(string Collection, string Id)> jobs)
    {
        foreach (var (collection, id) in jobs)
        {
            // The directory locator is checked before the resident document's locator; a
            // compressed algorithm on either one makes the method return true.
            if (state.Directory is not null
                && state.Directory.TryGetBlob(collection, id, out var locator)
                && locator.CompressionAlgorithm != LorrovexCompressionAlgorithm.None)
            {
                return true;
            }

            if (state.Collections.TryGetValue(collection, out var docs)
                && docs.TryGetValue(id, out var doc)
                && doc.TryGetLocatorBlob(out var docLocator)
                && docLocator.CompressionAlgorithm != LorrovexCompressionAlgorithm.None)
            {
                return true;
            }
        }

        return false;
    }

    private static void WriteHeaderTracked(Stream dest, StreamingIeeeCrc crc, int formatVersion, ulong sequence, uint schemaVersion, byte[] defsJson)
    {
        // The header is built in a buffer first, so it passes through the tracker in one Add call
        // that starts at offset 0.
        using var header = new MemoryStream();
        WriteHeader(header, formatVersion, sequence, schemaVersion, defsJson);
        crc.Add(dest, header.ToArray());
    }

    private static List<(string Collection, string Id)> CollectLiveDocuments(
        LorrovexInMemoryDatabaseState state,
        out Dictionary<(string Collection, string Id), byte[]>? ramBodies)
    {
        ramBodies = null;
        // The RAM shortcut applies only when CanCompactFromRam finds every document in RAM pages.
        if (CanCompactFromRam(state))
        {
            ramBodies = new Dictionary<(string Collection, string Id), byte[]>(state.Pages.RamDocumentCount);
            state.Pages.CopyRamDocuments(ramBodies);
            // If the copy returned a different number of documents than the page store reports,
            // the RAM snapshot is dropped and the general enumeration below is used.
            if (ramBodies.Count == state.Pages.RamDocumentCount)
            {
                var sortedRam = new List<(string Collection, string Id)>(ramBodies.Count);
                foreach (var key in ramBodies.Keys)
                    sortedRam.Add(key);
                // Sorting by collection, then id, in ordinal order gives the grouping
                // WriteJobCatalog expects and makes the output order deterministic.
                sortedRam.Sort((a, b) =>
                {
                    int c = string.CompareOrdinal(a.Collection, b.Collection);
                    return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
                });
                return sortedRam;
            }
            ramBodies = null;
        }

        // Jobs follow the merged collection and id enumeration, grouped by collection in that
        // order.
        var jobs = new List<(string Collection, string Id)>();
        foreach (var collectionName in state.EnumerateCollectionNamesMerged())
            foreach (var id in state.EnumerateDocumentIdsMerged(collectionName))
                jobs.Add((collectionName, id));
        return jobs;
    }

    private static Dictionary<string, Dictionary<string, LorrovexPrimaryV3Codec.BlobRef>> WriteJobCatalog(
        LorrovexInMemoryDatabaseState state,
        List<(string Collection, string Id)> jobs,
        LorrovexPrimaryV3Codec.BlobRef[] packedRefs,
        bool[] omitted,
        bool wideOffsets,
        bool hasCompressionExtension,
        out byte[] catalogBlock)
    {
        using var catalogPayload = new MemoryStream();
        var catalog = new Dictionary<string, Dictionary<string, LorrovexPrimaryV3Codec.BlobRef>>(StringComparer.Ordinal);
        // WriteJobCatalog walks jobs once, in the order of EnumerateCollectionNamesMerged. For
        // each collection it skips jobs whose collection sorts lower, then takes the run with an
        // equal name. A collection with no jobs gets a count of 0 and an empty dictionary.
        var collections = state.EnumerateCollectionNamesMerged();
        WriteInt32(catalogPayload, collections.Count);
        int job = 0;
        foreach (var collection in collections)
        {
            var cName = Utf8Strict.GetBytes(collection);
            WriteInt32(catalogPayload, cName.Length);
            catalogPayload.Write(cName);

            while (job < jobs.Count && string.CompareOrdinal(jobs[job].Collection, collection) < 0)
                job++;
            int rangeStart = job;
            while (job < jobs.Count && string.Equals(jobs[job].Collection, collection, StringComparison.Ordinal))
                job++;

            int live = 0;
            for (int i = rangeStart; i < job; i++)
            {
                if (!omitted[i])
                    live++;
            }

            WriteInt32(catalogPayload, live);
            var byId = new Dictionary<string, LorrovexPrimaryV3Codec.BlobRef>(StringComparer.Ordinal);
            catalog[collection] = byId;
            for (int i = rangeStart; i < job; i++)
            {
                if (omitted[i])
                    continue;

                var id = jobs[i].Id;
                var blob = packedRefs[i];
                byId[id] = blob;
                var idBytes = Utf8Strict.GetBytes(id);
                WriteInt32(catalogPayload, idBytes.Length);
                catalogPayload.Write(idBytes);
                WriteOffset(catalogPayload, blob.Offset, wideOffsets);
                WriteInt32(catalogPayload, blob.Length);
                WriteUInt32(catalogPayload, blob.Crc32);
                if (hasCompressionExtension)
                    catalogPayload.WriteByte((byte)blob.CompressionAlgorithm);
            }
        }

        catalogBlock = BuildCatalogBlock(catalogPayload.ToArray(), wideOffsets);
        return catalog;
    }

    private static CompactWriteResult WriteUncompressedRamCompact(
        Stream dest,
        LorrovexInMemoryDatabaseState state,
        List<(string Collection, string Id)> jobs,
        Dictionary<(string Collection, string Id), byte[]> ramBodies,
        byte[] defsBytes)
    {
        // This path always writes version 3 with algorithm None, because it runs only when
        // compression is off.
        const int version = FormatVersionPlain;
        var crc = new StreamingIeeeCrc();
        WriteHeaderTracked(dest, crc, version, state.LastCommittedSequence, state.SchemaVersion, defsBytes);
        int defsEnd = 24 + defsBytes.Length;

        var refs = new LorrovexPrimaryV3Codec.BlobRef[jobs.Count];
        var omitted = new bool[jobs.Count];
        long arenaOut = 0;
        for (int i = 0; i < jobs.Count; i++)
        {
            // RAM bodies are stored unencoded; their CRC is computed here because no stored
            // locator exists to copy it from.
            var stored = ramBodies[jobs[i]];
            crc.Add(dest, stored);
            refs[i] = new LorrovexPrimaryV3Codec.BlobRef(
                arenaOut,
                stored.Length,
                LorrovexIeeeCrc32.Compute(stored),
                LorrovexCompressionAlgorithm.None);
            arenaOut += stored.Length;
        }

        crc.BeginCatalog();
        bool wide = RequiresWideCatalog(arenaOut);
        // No job is omitted on this path, so each RAM document gets one catalog entry.
        var catalog = WriteJobCatalog(state, jobs, refs, omitted, wide, hasCompressionExtension: false, out var catalogBlock);
        crc.Add(dest, catalogBlock);
        WriteUInt32(dest, crc.FileCrc);

        return new CompactWriteResult
        {
            Catalog = catalog,
            DefsEnd = defsEnd,
            FileLength = crc.BytesWritten + sizeof(uint),
            PackedArenaBytes = arenaOut,
            FormatVersion = version,
            Crc = crc.Seed,
            PrefixCopiedBytes = 0,
            SpanCopiedBytes = 0,
            BlobsResolved = jobs.Count,
        };
    }

    private static bool CanCompactFromRam(LorrovexInMemoryDatabaseState state)
    {
        // A directory must exist with no file-backed documents, at least one RAM document, and no
        // documents held in the resident collection maps.
        var dir = state.Directory;
        if (dir is null || dir.FileBackedDocumentCount != 0 || state.Pages.RamDocumentCount == 0)
            return false;
        foreach (var docs in state.Collections.Values)
            if (docs.Count > 0)
                return false;
        return true;
    }

    /// <summary>
    /// Groups live docs by contiguous source locators. Compact can copy each span with
    /// one positional read/write instead of random-reading every document from SSD.
    /// </summary>
    private static bool TryPlanPackedSpans(
        LorrovexInMemoryDatabaseState state,
        List<(string Collection, string Id)> jobs,
        out List<PackedSpan> spans)
    {
        // Only jobs with a usable packed locator take part; the others are left for the resolve
        // pass.
        spans = new List<PackedSpan>();
        var located = new List<(int Job, long Offset, int Length)>();
        for (int i = 0; i < jobs.Count; i++)
        {
            if (!TryGetPackedLocator(state, jobs[i].Collection, jobs[i].Id, out var loc))
                continue;
            located.Add((i, loc.Offset, loc.Length));
        }

        if (located.Count == 0)
            return false;

        // Sorting by source offset lets adjacent blobs be joined in one pass.
        located.Sort((a, b) => a.Offset.CompareTo(b.Offset));
        var current = new List<int>();
        long spanStart = -1;
        long spanEnd = -1;
        foreach (var (job, offset, length) in located)
        {
            if (length <= 0 || offset < 0)
                continue;
            // A new span starts whenever a blob does not begin exactly where the previous one
            // ended. Example: (0,100), (100,50), (200,10) give spans [0,150) with two jobs and
            // [200,210) with one.
            if (current.Count == 0 || offset != spanEnd)
            {
                if (current.Count > 0)
                {
                    spans.Add(new PackedSpan(spanStart, spanEnd - spanStart, current));
                    current = new List<int>();
                }
                spanStart = offset;
                spanEnd = offset;
            }
            current.Add(job);
            spanEnd += length;
        }

        if (current.Count > 0)
            spans.Add(new PackedSpan(spanStart, spanEnd - spanStart, current));

        return spans.Count > 0;
    }

    private static bool SpanCrcMatches(
        LorrovexInMemoryDatabaseState state,
        List<(string Collection, string Id)> jobs,
        List<int> spanJobs,
        long spanStart,
        byte[] span)
    {
        // Small spans are checked one by one; spans with 8 or more jobs are checked in parallel,
        // one result slot per job.
        if (spanJobs.Count < 8)
        {
            foreach (int ji in spanJobs)
            {
                if (!LocatorCrcMatches(state, jobs[ji].Collection, jobs[ji].Id, spanStart, span))
                    return false;
            }
            return true;
        }

        var ok = new bool[spanJobs.Count];
        Parallel.For(0, spanJobs.Count, new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount),
        }, i => ok[i] = LocatorCrcMatches(state, jobs[spanJobs[i]].Collection, jobs[spanJobs[i]].Id, spanStart, span));

        foreach (bool passed in ok)
        {
            if (!passed)
                return false;
        }
        return true;
    }

    private static bool LocatorCrcMatches(
        LorrovexInMemoryDatabaseState state,
        string collection,
        string id,
        long spanStart,
        byte[] span)
    {
        var loc = GetPackedLocator(state, collection, id);
        long relative = loc.Offset - spanStart;
        // The blob must lie entirely inside the copied span, and the relative-end check is done in
        // long arithmetic before the int cast below.
        if (loc.Offset < spanStart || loc.Length <= 0 || relative > span.Length - loc.Length)
            return false;
        uint actual = LorrovexIeeeCrc32.Compute(span.AsSpan((int)relative, loc.Length));
        return actual == loc.Crc32;
    }

    private static LorrovexPrimaryV3Codec.BlobRef GetPackedLocator(LorrovexInMemoryDatabaseState state, string collection, string id)
    {
        // A locator that was found while planning spans must still exist now; if it is gone, this
        // throws an InternalInvariant error.
        if (!TryGetPackedLocator(state, collection, id, out var loc))
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InternalInvariant, "Packed prefix locator disappeared during compact.");
        return loc;
    }

    private static bool TryGetPackedLocator(LorrovexInMemoryDatabaseState state, string collection, string id, out LorrovexPrimaryV3Codec.BlobRef blob)
    {
        blob = default;
        // The directory locator takes priority over the locator stored on the resident document;
        // both need a non-negative offset and a positive length.
        if (state.Directory is not null
            && state.Directory.TryGetBlob(collection, id, out blob)
            && blob.Offset >= 0
            && blob.Length > 0)
        {
            return true;
        }

        if (state.Collections.TryGetValue(collection, out var docs)
            && docs.TryGetValue(id, out var doc)
            && doc.TryGetLocatorBlob(out blob)
            && blob.Offset >= 0
            && blob.Length > 0)
        {
            return true;
        }

        blob = default;
        return false;
    }

    private static CompactBlob ResolveCompactBlob(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        LorrovexPrimaryCodecContext context,
        Dictionary<(string Collection, string Id), byte[]>? ramBodies = null)
    {
        // RAM bodies are unencoded, so they are encoded with the current context and their CRC is
        // computed over the stored result.
        if (ramBodies is not null && ramBodies.TryGetValue((collectionName, documentId), out var uncompressed))
        {
            var (stored, algorithm) = LorrovexPrimaryV3Codec.EncodePayload(uncompressed, context);
            return new CompactBlob(stored, LorrovexIeeeCrc32.Compute(stored), algorithm);
        }

        LorrovexStoredDocument? residentDoc = null;
        // Resident UTF-8 comes next and is also re-encoded, so the current compression setting
        // applies to it.
        if (state.Collections.TryGetValue(collectionName, out var docMap)
            && docMap.TryGetValue(documentId, out residentDoc)
            && residentDoc.TryGetResidentUtf8(out var inMemoryUtf8))
        {
            var (stored, algorithm) = LorrovexPrimaryV3Codec.EncodePayload(inMemoryUtf8, context);
            return new CompactBlob(stored, LorrovexIeeeCrc32.Compute(stored), algorithm);
        }

        if (state.Directory is not null
            && state.Directory.TryGetBlob(collectionName, documentId, out var locator))
        {
            // A directory locator served from RAM pages is re-encoded like a resident body.
            if (state.Pages.TryReadRam(locator, out var doc) && doc is not null)
            {
                var (stored, algorithm) = LorrovexPrimaryV3Codec.EncodePayload(doc.Utf8Payload, context);
                return new CompactBlob(stored, LorrovexIeeeCrc32.Compute(stored), algorithm);
            }
            // A locator read through the pager returns the stored bytes unchanged, so the
            // locator's CRC and algorithm are reused and the current compression setting does not
            // apply.
            if (state.Pager is not null && locator.Offset >= 0)
                return new CompactBlob(state.Pager.ReadStoredRaw(locator), locator.Crc32, locator.CompressionAlgorithm);
        }

        // When there is no directory locator, the resident document's own locator can still supply
        // raw stored bytes through the pager.
        if (residentDoc is not null && residentDoc.TryGetLocatorBlob(out var trackedLocator) && trackedLocator.Offset >= 0 && state.Pager is not null)
            return new CompactBlob(state.Pager.ReadStoredRaw(trackedLocator), trackedLocator.Crc32, trackedLocator.CompressionAlgorithm);

        // The last fallback loads the document through the state and encodes it; if the document
        // is missing, this throws an InternalInvariant error.
        var doc2 = state.TryGetDocument(collectionName, documentId)
            ?? throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InternalInvariant, $"Missing document '{documentId}' while compacting.");
        var (bytes, algorithm2) = LorrovexPrimaryV3Codec.EncodePayload(doc2.Utf8Payload, context);
        return new CompactBlob(bytes, LorrovexIeeeCrc32.Compute(bytes), algorithm2);
    }
}
