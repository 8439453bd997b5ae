/*
 * Opens a primary data file, maps it read-only into memory and checks its structure before handing
 * it to LorrovexMappedDatabase. Both public entry points validate the path, get a FileStream from
 * a file port and pass it to TryMapAndParse. That method either maps the file directly or, when
 * the header reports encryption, reads the whole file, unseals it with the resolved key and parses
 * the unsealed mapping instead. TryParseMappedDatabase then reads the header, can check the
 * data-region CRC, parses the schema, and reads the optional index postings, type-cardinality and
 * trailing magic-prefixed sections. Ownership of the stream, mapping and accessor moves down this
 * chain, and each stage disposes what it owns when it returns an error.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using TalreVio.Binary;
using TalreVio.Buffers;
using TalreVio.IO;
using TalreVio.Security;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio;

/// <summary>
/// Opens a primary data file read-only using a shared memory mapping.
/// </summary>
public static class LorrovexMappedDatabaseFactory
{
    /// <summary>
    /// Opens the file and validates headers, SchemaBlob CRC, optional index postings section, and mapping layout.
    /// </summary>
    /// <param name="options">Path and hooks.</param>
    /// <returns>Opened database or error.</returns>
    public static Result<LorrovexMappedDatabase> TryOpenReadOnly(LorrovexOpenOptions options)
    {
        // A null options object throws instead of producing an error result; an empty or
        // whitespace path becomes an MDB_PATH error result.
        ArgumentNullException.ThrowIfNull(options);

        if (string.IsNullOrWhiteSpace(options.DatabaseFilePath))
        {
            return Result.Error<LorrovexMappedDatabase>(new SimpleError("Database file path is required.",
                "MDB_PATH"));
        }

        // With no port supplied, the physical read-only port singleton is used, and with no pool
        // the null buffer pool is used; open errors are passed through unchanged.
        var filePort = options.FilePort ?? LorrovexPhysicalReadOnlyFilePort.Instance;
        var streamResult = filePort.TryOpenReadStream(options.DatabaseFilePath);
        if (!streamResult.IsSuccess(out var stream, out IError? openErr)) return Result.Error<LorrovexMappedDatabase>(openErr);

        ILorrovexBufferPool bufferPool = options.BufferPool ?? LorrovexNullBufferPool.Instance;
        return TryMapAndParse(stream, bufferPool, options.ValidateSlabDataRegionCrcOnOpen,
            options.EncryptionAtRest);
    }

    /// <summary>
    /// Opens the file via <see cref="ILorrovexAsyncReadOnlyFilePort" /> when the options supply one;
    /// otherwise uses synchronous <see cref="LorrovexOpenOptions.FilePort" /> after a single cancellation check.
    /// </summary>
    /// <param name="options">Path and hooks.</param>
    /// <param name="cancellationToken">Propagated to the async file port when provided.</param>
    public static async Task<Result<LorrovexMappedDatabase>> TryOpenReadOnlyAsync(LorrovexOpenOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (string.IsNullOrWhiteSpace(options.DatabaseFilePath))
        {
            return Result.Error<LorrovexMappedDatabase>(new SimpleError("Database file path is required.",
                "MDB_PATH"));
        }

        Result<FileStream> streamResult;
        if (options.AsyncFilePort is not null)
            streamResult =
                await options.AsyncFilePort.TryOpenReadStreamAsync(options.DatabaseFilePath, cancellationToken)
                    .ConfigureAwait(false);
        else
        {
            // In the sync fallback the token is checked once, before opening; the open, mapping
            // and parsing that follow do not observe cancellation.
            cancellationToken.ThrowIfCancellationRequested();
            var filePort = options.FilePort ?? LorrovexPhysicalReadOnlyFilePort.Instance;
            streamResult = filePort.TryOpenReadStream(options.DatabaseFilePath);
        }

        if (!streamResult.IsSuccess(out var stream, out IError? openErr)) return Result.Error<LorrovexMappedDatabase>(openErr);

        ILorrovexBufferPool bufferPool = options.BufferPool ?? LorrovexNullBufferPool.Instance;
        return TryMapAndParse(stream, bufferPool, options.ValidateSlabDataRegionCrcOnOpen,
            options.EncryptionAtRest);
    }

    /// <summary>
    /// Takes ownership of stream, so on every path it is either disposed here or handed to the
    /// memory mapping. Plaintext files are mapped straight from the stream, while encrypted ones
    /// are read fully, unsealed, and the unsealed mapping is parsed instead.
    /// </summary>
    private static Result<LorrovexMappedDatabase> TryMapAndParse(FileStream stream, ILorrovexBufferPool bufferPool,
        bool validateSlabDataRegionCrcOnOpen,
        LorrovexEncryptionAtRestOptions? encryptionAtRest)
    {
        // While this is true, the finally block disposes the stream. It is cleared once the stream
        // has been disposed explicitly or given to the mapping, so an exception from
        // CreateFromFile still closes the stream.
        var keepStreamOpen = true;
        try
        {
            // Seeking is needed because the length is read and the position is reset to 0 more
            // than once below.
            if (!stream.CanSeek)
            {
                return Result.Error<LorrovexMappedDatabase>(new SimpleError("Stream must be seekable for memory mapping.",
                    "MDB_STREAM_NOT_SEEKABLE"));
            }

            var length = stream.Length;
            // The fixed 512-byte header block is the minimum size, so a 511-byte file fails here
            // before any read.
            if (length < 512)
            {
                return Result.Error<LorrovexMappedDatabase>(new SimpleError("File is too small to contain a header.",
                    "MDB_FILE_SIZE"));
            }

            stream.Position = 0;
            var headerBlock = new byte[512];
            // With throwOnEndOfStream false, ReadAtLeast returns the count actually read, so a
            // short read becomes an error result rather than an exception.
            if (stream.ReadAtLeast(headerBlock, headerBlock.Length, false) != headerBlock.Length)
            {
                return Result.Error<LorrovexMappedDatabase>(new SimpleError("Could not read primary header.",
                    "MDB_PATH"));
            }

            // The mode is read from the plaintext header block; None skips this branch and the
            // file is mapped as-is.
            var encMode = LorrovexPrimaryEncryptionCodec.ReadEncryptionMode(headerBlock);
            if (encMode != LorrovexEncryptionMode.None)
            {
                if (encryptionAtRest is null)
                {
                    return Result.Error<LorrovexMappedDatabase>(new SimpleError(
                        "Primary is encrypted; provide EncryptionAtRest options with the DEK.",
                        "MDB_ENCRYPTION_REQUIRED"));
                }

                var keyResult = encryptionAtRest.TryResolveKeyBytes();
                if (!keyResult.IsSuccess(out var keyBytes, out IError? keyErr)) return Result.Error<LorrovexMappedDatabase>(keyErr);

                // The whole encrypted file is read into one int-indexed array, so files longer
                // than int.MaxValue bytes are rejected.
                if (length > int.MaxValue)
                {
                    return Result.Error<LorrovexMappedDatabase>(new SimpleError(
                        "Encrypted primary exceeds addressable length.",
                        "MDB_FILE_SIZE"));
                }

                stream.Position = 0;
                var fullLen = (int)length;
                // ArrayPool may return a larger array than requested, so each use below is sliced
                // to exactly fullLen bytes.
                var rentBlob = ArrayPool<byte>.Shared.Rent(fullLen);
                try
                {
                    stream.ReadExactly(rentBlob.AsSpan(0, fullLen));
                    var unsealResult =
                        LorrovexPrimaryEncryptionCodec.TryUnsealPhysicalPrimaryToAnonymousMap(
                            rentBlob.AsSpan(0, fullLen), keyBytes);
                    // On an unseal error keepStreamOpen is still true, so the outer finally
                    // disposes the stream.
                    if (!unsealResult.IsSuccess(out var unsealed, out IError? sealErr))
                        return Result.Error<LorrovexMappedDatabase>(sealErr);

                    // The ciphertext is fully buffered, so the stream is no longer needed; parsing
                    // runs on the unsealed mapping, whose length replaces the physical file
                    // length.
                    stream.Dispose();
                    keepStreamOpen = false;
                    try
                    {
                        return TryParseMappedDatabase(unsealed.Map, unsealed.Length, bufferPool,
                            validateSlabDataRegionCrcOnOpen);
                    }
                    catch
                    {
                        // If parsing throws, the unsealed mapping is disposed before the exception
                        // propagates.
                        unsealed.Map.Dispose();
                        throw;
                    }
                }
                finally
                {
                    // The rented buffer is returned whether unsealing succeeds, fails or throws.
                    ArrayPool<byte>.Shared.Return(rentBlob);
                }
            }

            stream.Position = 0;

            // Capacity equals the current file length, so the mapping and the later view cover
            // exactly the bytes on disk.
            var capacity = length;
            // The final false is leaveOpen, so the mapping takes over the stream and closes it
            // when the mapping is disposed.
            var mapped = MemoryMappedFile.CreateFromFile(
                stream,
                null,
                capacity,
                MemoryMappedFileAccess.Read,
                HandleInheritability.None,
                false);
            keepStreamOpen = false;

            return TryParseMappedDatabase(mapped, capacity, bufferPool, validateSlabDataRegionCrcOnOpen);
        }
        finally
        {
            if (keepStreamOpen) stream.Dispose();
        }
    }

    /// <summary>
    /// Takes ownership of mappedFile. Each error return disposes both the accessor and the mapping,
    /// while on success both pass to LorrovexMappedDatabase, so the caller disposes neither.
    /// </summary>
    private static Result<LorrovexMappedDatabase> TryParseMappedDatabase(
        MemoryMappedFile mappedFile,
        long fileLengthBytes,
        ILorrovexBufferPool bufferPool,
        bool validateSlabDataRegionCrcOnOpen)
    {
        MemoryMappedViewAccessor accessor;
        try
        {
            // The view spans the whole file from offset 0. If creating it throws, only the mapping
            // exists to dispose, so it is released before rethrowing.
            accessor = mappedFile.CreateViewAccessor(0, fileLengthBytes, MemoryMappedFileAccess.Read);
        }
        catch
        {
            DisposeMappedIfViewAccessorFailed(mappedFile);
            throw;
        }

        try
        {
            var primaryHeader = new byte[512];
            accessor.ReadArray(0, primaryHeader, 0, primaryHeader.Length);
            // The parser is given the file length so declared offsets can be checked against it;
            // each later read here uses offsets from this header.
            var headerResult = LorrovexHeaderParser.TryParse(primaryHeader, fileLengthBytes);
            if (!headerResult.IsSuccess(out LorrovexFileHeader header, out IError? headerErr))
            {
                accessor.Dispose();
                mappedFile.Dispose();
                return Result.Error<LorrovexMappedDatabase>(headerErr);
            }

            // When the option is false, the data region is not read at all during open.
            if (validateSlabDataRegionCrcOnOpen)
            {
                var dataCrcResult =
                    LorrovexPrimaryDataIntegrity.ValidateDataRegionChecksum(accessor, header, fileLengthBytes);
                if (dataCrcResult.IsError(out IError? dataCrcErr))
                {
                    accessor.Dispose();
                    mappedFile.Dispose();
                    return Result.Error<LorrovexMappedDatabase>(dataCrcErr);
                }
            }

            // The schema is copied into one managed array, so a length above int.MaxValue is
            // rejected before the cast below.
            if (header.SchemaByteLength > int.MaxValue)
            {
                accessor.Dispose();
                mappedFile.Dispose();
                return Result.Error<LorrovexMappedDatabase>(new SimpleError("Schema block too large for MVP reader.",
                    "MDB_SCHEMA_SIZE"));
            }

            var schemaLen = (int)header.SchemaByteLength;
            var schemaBytes = new byte[schemaLen];
            accessor.ReadArray((long)header.SchemaOffsetBytes, schemaBytes, 0, schemaLen);

            // The parser checks the copied bytes against the header's SchemaCrc32; the registry's
            // type count later sizes the cardinality check.
            var schemaResult = LorrovexSchemaBlobParser.TryParse(schemaBytes, header.SchemaCrc32);
            if (!schemaResult.IsSuccess(out LorrovexSchemaRegistry registry, out IError? schemaErr))
            {
                accessor.Dispose();
                mappedFile.Dispose();
                return Result.Error<LorrovexMappedDatabase>(schemaErr);
            }

            ReadOnlyMemory<byte>? indexSection = null;
            // A zero offset means there is no index postings section, and indexSection stays null.
            if (header.IndexPostingsOffsetBytes > 0)
            {
                var idxResult = TryReadIndexPostingsPayload(accessor, header, fileLengthBytes);
                if (!idxResult.IsSuccess(out var idxPayload, out IError? idxErr))
                {
                    accessor.Dispose();
                    mappedFile.Dispose();
                    return Result.Error<LorrovexMappedDatabase>(idxErr);
                }

                indexSection = idxPayload;
            }

            ReadOnlyMemory<ulong>? typeCards = null;
            ReadOnlyMemory<byte>? btreeSection = null;
            ReadOnlyMemory<byte>? pkMapsSection = null;
            ReadOnlyMemory<byte>? slabPageCrcSection = null;
            // The B-tree, primary-key map and slab page CRC sections are only looked for when a
            // type-cardinality section exists, because they are found by walking forward from its
            // end.
            if (header.TypeCardinalityOffsetBytes > 0)
            {
                var tc = TryReadTypeCardinalityCounts(accessor, header, fileLengthBytes, registry.Types.Length);
                if (!tc.IsSuccess(out var tcPair, out IError? tcErr))
                {
                    accessor.Dispose();
                    mappedFile.Dispose();
                    return Result.Error<LorrovexMappedDatabase>(tcErr);
                }

                typeCards = tcPair.Counts;
                // This cast is unchecked, but TryReadTypeCardinalityCounts already converted the
                // same offset with checked, so it fits. Example: offset 4096 with a 100-byte
                // section puts the next probe at 4196.
                var cursor = (int)header.TypeCardinalityOffsetBytes + tcPair.TotalLength;
                // Sections are probed in a fixed order: B-tree pages, then primary-key maps, then
                // slab page CRCs. A missing or mismatched section leaves cursor unchanged, so the
                // next magic is tested at the same position.
                if (TryReadOptionalMagicSection(accessor, header, fileLengthBytes, cursor,
                        LorrovexIndexBTreePagesSectionConstants.MagicAscii, out ReadOnlyMemory<byte> btreeBlob,
                        out cursor))
                {
                    btreeSection = btreeBlob;
                }

                if (TryReadOptionalMagicSection(accessor, header, fileLengthBytes, cursor,
                        LorrovexLeadingInt32PrimaryKeyMapsSectionConstants.MagicAscii, out ReadOnlyMemory<byte> pkBlob,
                        out cursor))
                {
                    pkMapsSection = pkBlob;
                }

                if (TryReadOptionalMagicSection(accessor, header, fileLengthBytes, cursor,
                        LorrovexSlabPageCrcSectionConstants.MagicAscii, out ReadOnlyMemory<byte> slabCrcBlob, out _))
                {
                    slabPageCrcSection = slabCrcBlob;
                }
            }

            // On success the returned database owns the mapping and accessor; absent sections are
            // passed as null.
            return Result.Success(new LorrovexMappedDatabase(
                mappedFile,
                accessor,
                header,
                registry,
                fileLengthBytes,
                bufferPool,
                indexSection,
                typeCards,
                btreeSection,
                pkMapsSection,
                slabPageCrcSection));
        }
        catch
        {
            // An exception after the accessor exists disposes both before rethrowing, as the
            // error-return paths do.
            DisposeMappedAfterParseFailure(accessor, mappedFile);
            throw;
        }
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static void DisposeMappedAfterParseFailure(MemoryMappedViewAccessor accessor, MemoryMappedFile mappedFile)
    {
        accessor.Dispose();
        mappedFile.Dispose();
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static void DisposeMappedIfViewAccessorFailed(MemoryMappedFile mappedFile)
    {
        mappedFile.Dispose();
    }

    /// <summary>
    /// Asks the wire codec for the section bounds from the header and file length, copies that
    /// whole section out of the view, then lets the codec validate it and return only the payload.
    /// </summary>
    private static Result<ReadOnlyMemory<byte>> TryReadIndexPostingsPayload(MemoryMappedViewAccessor accessor,
        LorrovexFileHeader header,
        long fileLengthBytes)
    {
        var indexOffsetResult =
            LorrovexIndexPostingsV1WireCodec.TryParseSectionOffset(fileLengthBytes, header,
                out var sectionStart, out var sectionLength);
        if (!indexOffsetResult.IsSuccess(out _, out IError? offsetErr)) return Result.Error<ReadOnlyMemory<byte>>(offsetErr);

        var fullSection = new byte[sectionLength];
        accessor.ReadArray(sectionStart, fullSection, 0, sectionLength);

        return LorrovexIndexPostingsV1WireCodec.TryValidateAndExtractPayload(fullSection);
    }

    private static Result<(ReadOnlyMemory<ulong> Counts, int TotalLength)> TryReadTypeCardinalityCounts(
        MemoryMappedViewAccessor accessor,
        LorrovexFileHeader header,
        long fileLengthBytes,
        int expectedTypeCount)
    {
        if (header.TypeCardinalityOffsetBytes == 0)
        {
            return Result.Error<(ReadOnlyMemory<ulong>, int)>(new SimpleError("Type cardinality section not present.",
                "MDB_TYPE_CARDINALITY"));
        }

        // Once the file is known to be at least the declared payload length, the later bounds
        // checks against FilePayloadLengthBytes also keep reads inside the file.
        if ((ulong)fileLengthBytes < header.FilePayloadLengthBytes)
        {
            return Result.Error<(ReadOnlyMemory<ulong>, int)>(new SimpleError("Primary file shorter than declared payload.",
                "MDB_FILE_SIZE"));
        }

        // checked makes an offset above int.MaxValue throw OverflowException, which the caller's
        // catch turns into disposal and a rethrow.
        var sectionStart = checked((int)header.TypeCardinalityOffsetBytes);
        const int headerLen = LorrovexTypeCardinalitySectionConstants.SectionHeaderByteLength;
        if (sectionStart + headerLen > fileLengthBytes)
        {
            return Result.Error<(ReadOnlyMemory<ulong>, int)>(new SimpleError("Type cardinality section truncated.",
                "MDB_TYPE_CARDINALITY"));
        }

        var headerBytes = new byte[headerLen];
        accessor.ReadArray(sectionStart, headerBytes, 0, headerLen);
        // The section's payload length is a little-endian uint32 at byte 12 of the fixed header;
        // header and payload are then assembled into one buffer for the codec.
        long wireSectionByteLength = BinaryPrimitives.ReadUInt32LittleEndian(headerBytes.AsSpan(12));
        // Example: a payload length of 80 gives a total of 100 bytes, header included, which must
        // end within FilePayloadLengthBytes. The sum is a long, so a length above int.MaxValue
        // fails this check.
        var totalLength = headerLen + wireSectionByteLength;
        if (sectionStart + totalLength > (long)header.FilePayloadLengthBytes)
        {
            return Result.Error<(ReadOnlyMemory<ulong>, int)>(new SimpleError("Type cardinality section exceeds payload.",
                "MDB_TYPE_CARDINALITY"));
        }

        var fullSection = new byte[totalLength];
        headerBytes.CopyTo(fullSection.AsSpan(0, headerLen));
        // A zero-length payload skips the second read, leaving only the copied header.
        if (wireSectionByteLength > 0)
        {
            accessor.ReadArray(sectionStart + headerLen, fullSection, headerLen, (int)wireSectionByteLength);
        }

        // The codec validates the whole section and checks the counts against the registry's type
        // count.
        var tcResult = LorrovexTypeCardinalityV1WireCodec.TryValidateAndExtractCounts(
            fullSection, expectedTypeCount);
        if (!tcResult.IsSuccess(out ReadOnlyMemory<ulong> counts, out IError? tcErr))
            return Result.Error<(ReadOnlyMemory<ulong>, int)>(tcErr);

        // The total length, header included, is returned so the caller can find where the next
        // section starts.
        return Result.Success((counts, (int)totalLength));
    }

    /// <summary>
    /// Probes sectionStart for a section whose 20-byte prefix begins with magic and holds a
    /// little-endian uint32 payload length at byte 12. It returns false, with an empty result and
    /// nextStart unchanged, when the prefix would pass the declared payload, the magic differs, or
    /// the section would overrun the payload or the file.
    /// </summary>
    private static bool TryReadOptionalMagicSection(MemoryMappedViewAccessor accessor,
        LorrovexFileHeader header,
        long fileLengthBytes,
        int sectionStart,
        ReadOnlySpan<byte> magic,
        out ReadOnlyMemory<byte> sectionBytes,
        out int nextStart)
    {
        sectionBytes = ReadOnlyMemory<byte>.Empty;
        nextStart = sectionStart;

        // The whole 20-byte prefix must lie within the declared payload before anything is read.
        if (sectionStart < 0 || sectionStart + 20 > (long)header.FilePayloadLengthBytes) return false;

        var prefix = new byte[20];
        accessor.ReadArray(sectionStart, prefix, 0, 20);
        if (!prefix.AsSpan()[..magic.Length].SequenceEqual(magic)) return false;

        // The sum is a long, so a length above int.MaxValue overruns below and the section is
        // skipped.
        var totalLen = 20L + BinaryPrimitives.ReadUInt32LittleEndian(prefix.AsSpan(12));
        // Example: a payload length of 100 gives totalLen 120, so at sectionStart 4196 the section
        // must end by byte 4316 of both payload and file, and nextStart becomes 4316.
        if (sectionStart + totalLen > (long)header.FilePayloadLengthBytes ||
            sectionStart + totalLen > fileLengthBytes)
        {
            return false;
        }

        // The returned bytes include the 20-byte prefix as well as the payload.
        var full = new byte[totalLen];
        accessor.ReadArray(sectionStart, full, 0, (int)totalLen);
        sectionBytes = full;
        nextStart = sectionStart + (int)totalLen;
        return true;
    }
}
