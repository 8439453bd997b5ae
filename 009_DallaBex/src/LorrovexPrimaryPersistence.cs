/*
 * Loads and saves the primary database file. Loading picks a decoder by content: empty bytes give
 * an empty volume, V3 bytes go to the V3 codec, and anything else goes to the JSON formatter.
 * Saving is split into a plan step and an execute step. PlanPrimarySecure or PlanFastCheckpoint
 * chooses between an in-place tail append and a full copy-forward image, and on the in-place path
 * stores the new parse in state.OpenPrimaryParsed. ExecutePlannedInPlace, or its async twin, later
 * writes a planned tail through the file access port, trying the packed-volume path first. Plans
 * carrying FullReplaceBytes come back from the execute methods unchanged.
 */
using DallaBex.IO;
using ValmeDor;
using System.Buffers;

namespace DallaBex;

/// <summary>
/// V3 primary: <b>append-only</b> — covered pages + indexes + sidecars at EOF; header repoint without rewriting old body bytes.
/// </summary>
internal static class LorrovexPrimaryPersistence
{
    public static LorrovexInMemoryDatabaseState DeserializePrimary(
        ReadOnlySpan<byte> bytes,
        string databaseFilePath,
        LorrovexPrimaryCodecContext? context = null)
    {
        // Zero-length input is treated as a fresh volume rather than as a parse error.
        if (bytes.Length == 0)
        {
            return LorrovexInMemoryDatabaseState.CreateEmptyVolume();
        }

        if (LorrovexPrimaryV3Codec.IsV3Primary(bytes))
        {
            return LorrovexPrimaryV3Codec.LoadState(bytes, databaseFilePath, context);
        }

       // Any non-empty input that the V3 probe does not recognise is handed to the JSON formatter.
       return LorrovexJsonPersistenceFormatter.Deserialize(bytes, databaseFilePath);
    }

    /// <summary>Plan commit: in-place append on V3 when the header is untouched and the file access supports it; else full copy-forward replace.</summary>
    public static LorrovexPrimaryCommitResult PlanPrimarySecure(
        LorrovexInMemoryDatabaseState state,
        string primaryPath,
        IFileAccessPort files,
        ReadOnlySpan<byte> existingPrimary,
        IReadOnlyList<LorrovexWriteOperation> journalOperations,
        LorrovexV3PrimaryCommitCache? v3Cache,
        LorrovexPrimaryCodecContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(primaryPath);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(journalOperations);

        // A null context falls back to default options, so context.CanCompress below can be read
        // without a null check.
        context ??= LorrovexPrimaryCodecContext.FromOptions(default);

        // The touch set comes from the journal operations; its HeaderMetadataTouched flag later
        // decides whether the existing header can be kept.
        LorrovexCommitTouchSet touch = LorrovexCommitTouchSet.FromOperations(journalOperations);
        bool diskV3 = existingPrimary.Length > 0 && LorrovexPrimaryV3Codec.IsV3Primary(existingPrimary);
        bool diskCompressed = diskV3 && LorrovexPrimaryV3Codec.IsCompressedPrimaryFormatVersion(existingPrimary);
        bool wantCompress = context.CanCompress;

        // Lookup order is: first a parse the cache already holds without reading bytes, then a
        // parse of the existing disk bytes, then the parse kept on state from open.
        LorrovexPrimaryV3Codec.ParsedFile? cache = v3Cache?.TryGetParsedOnly();
        if (cache is null && existingPrimary.Length > 0)
        {
            cache = v3Cache?.TryGetParsed(existingPrimary);
        }

        cache ??= state.OpenPrimaryParsed;

        // With no parse available, compression is judged from the disk header; diskCompressed is
        // false whenever the disk is not V3.
        bool cacheCompressed = cache is { } cachedParsed
            ? cachedParsed.HasCompressionExtension
            : diskCompressed;

        // First commit / session: can append to disk bytes, or reuse committed V3 parse (lazy pages after open).
        bool needsFullSeed = existingPrimary.Length == 0 && cache is null;
        // Nothing is on disk and there is no parse to build on, so only a full image can be
        // produced.
        if (needsFullSeed)
        {
            return FullReplaceResult(state, primaryPath, touch, context);
        }

        // A non-empty file that is not V3 cannot be appended to, so the commit rewrites it as a
        // full V3 image.
        if (existingPrimary.Length > 0 && !diskV3)
        {
            return FullReplaceResult(state, primaryPath, touch, context);
        }

        // Having a parse is enough; otherwise the disk bytes themselves must be in append layout.
        bool disk = cache != null || LorrovexPrimaryV3AppendCodec.IsAppendLayout(existingPrimary);
        // In-place needs three things: untouched header metadata, an appendable base, and a port
        // implementing the in-place interface.
        bool wantsInPlaceTail = !touch.HeaderMetadataTouched
                                && disk
                                && files is IV3PrimaryAppendInPlaceFileAccess;

        // Compression requested on an uncompressed base cannot be appended to — repack.
        bool cacheCompressionMismatch = wantCompress && !cacheCompressed;
        // Example: with wantCompress true and an uncompressed base, the mismatch forces a full
        // replace even when every in-place condition holds. A compressed base with compression not
        // wanted is not a mismatch under this check.
        if (!wantsInPlaceTail || cacheCompressionMismatch)
        {
            return FullReplaceResult(state, primaryPath, touch, context);
        }

        // The disk bytes are parsed as append layout only when no cached parse exists.
        LorrovexPrimaryV3Codec.ParsedFile basis =
            cache ?? LorrovexPrimaryV3AppendCodec.ParseAppend(existingPrimary, primaryPath, context);

        (int bytesWritten, LorrovexPrimaryV3Codec.ParsedFile parsed, long truncateOffset, byte[] inPlaceTail, int arenaAppendLength, LorrovexInPlaceCrcState? crcHint) =
            LorrovexPrimaryV3AppendCodec.PrepareInPlace(primaryPath, state, basis, touch, context);

        // The new parse replaces state.OpenPrimaryParsed during planning, before
        // ExecutePlannedInPlace writes any byte.
        state.OpenPrimaryParsed = parsed;

        // FullReplaceBytes is left null, and that is how the execute methods recognise an in-place
        // plan.
        return new LorrovexPrimaryCommitResult
        {
            FullReplaceBytes = null,
            BytesWritten = bytesWritten,
            TouchSet = touch,
            V3Parsed = parsed,
            InPlaceTruncateOffset = truncateOffset,
            InPlaceTail = inPlaceTail,
            ArenaAppendLength = arenaAppendLength,
            CrcHint = crcHint
        };
    }

    /// <summary>Execute truncate+append+header under the journal write — called from durable commit path, not in Prepare.</summary>
    public static LorrovexPrimaryCommitResult ExecutePlannedInPlace(
        IFileAccessPort files,
        string primaryPath,
        LorrovexPrimaryCommitResult planned,
        ulong sequence,
        uint schemaVersion)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(primaryPath);

        // A full-replace plan, or one without a tail or a truncate offset, is returned as is and
        // nothing is written here.
        if (planned.FullReplaceBytes is not null
            || planned.InPlaceTail is null
            || planned.InPlaceTruncateOffset is not { } truncateOffset)
        {
            return planned;
        }

        // The port is a separate argument from the one used in planning, so in-place support is
        // checked again here.
        if (files is not IV3PrimaryAppendInPlaceFileAccess commit)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.WritePrimarySnapshotFailed,
                "In-place Secure commit requires IV3PrimaryAppendInPlaceFileAccess.",
                new LorrovexPersistenceFailureContext(LorrovexPersistenceStage.WritePrimarySnapshotDuringCommit, primaryPath));
        }

        LorrovexInPlaceCrcState postCrc;
        // The packed-volume path is tried first; when it succeeds, its CRC state is used and the
        // plain append is skipped.
        if (LorrovexVolumePacker.TryCommitV3InPlacePacked(
            files,
            primaryPath,
            truncateOffset,
            planned.InPlaceTail,
            sequence,
            schemaVersion,
            planned.CrcHint,
            planned.ArenaAppendLength,
            out LorrovexInPlaceCrcState packedState))
        {
            postCrc = packedState;
        }
        else
        {
            // Falling back to the plain append on a packed file would truncate it at
            // truncateOffset. So a packed file that the packed path rejected stops with an error
            // instead.
            if (LorrovexVolumePacker.IsPackedFile(files, primaryPath))
            {
                throw new LorrovexPersistenceException(
                    LorrovexPersistenceErrorCode.PackedVolumeInPlaceCommitFailed,
                    "Packed volume in-place commit failed; refusing to truncate the btree tail.",
                    new LorrovexPersistenceFailureContext(LorrovexPersistenceStage.WritePrimarySnapshotDuringCommit, primaryPath));
            }

            // The plain in-place commit receives the tail, the offset, the sequence, the schema
            // version and the CRC hint, and returns the CRC state after the write.
            postCrc = commit.CommitV3AppendInPlace(
                primaryPath,
                truncateOffset,
                planned.InPlaceTail,
                sequence,
                schemaVersion,
                planned.CrcHint,
                planned.ArenaAppendLength);
        }

        // Without a parse, or when postCrc.HasMid is false, the plan is returned unchanged, so its
        // parse keeps its earlier CRC state.
        if (planned.V3Parsed is null || !postCrc.HasMid)
        {
            return planned;
        }

        // Only V3Parsed changes; every other field is copied from the plan.
        LorrovexPrimaryV3Codec.ParsedFile withCrc = planned.V3Parsed.WithIncrementalCrc(postCrc);
        return new LorrovexPrimaryCommitResult
        {
            FullReplaceBytes = null,
            BytesWritten = planned.BytesWritten,
            TouchSet = planned.TouchSet,
            V3Parsed = withCrc,
            InPlaceTruncateOffset = truncateOffset,
            InPlaceTail = planned.InPlaceTail,
            ArenaAppendLength = planned.ArenaAppendLength,
            CrcHint = planned.CrcHint
        };
    }

    /// <summary>Pure-async variant — uses <c>WriteAsync</c>/<c>FlushAsync</c> directly, no sync-over-async bridge.</summary>
    public static async Task<LorrovexPrimaryCommitResult> ExecutePlannedInPlaceAsync(
        IFileAccessPort files,
        string primaryPath,
        LorrovexPrimaryCommitResult planned,
        ulong sequence,
        uint schemaVersion,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(primaryPath);
        // Cancellation is checked once up front. The packed path below is a synchronous call that
        // does not take the token; only the plain append receives it.
        cancellationToken.ThrowIfCancellationRequested();

        // These are the same early-return and interface checks as in ExecutePlannedInPlace.
        if (planned.FullReplaceBytes is not null
            || planned.InPlaceTail is null
            || planned.InPlaceTruncateOffset is not { } truncateOffset)
        {
            return planned;
        }

        if (files is not IV3PrimaryAppendInPlaceFileAccess commit)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.WritePrimarySnapshotFailed,
                "In-place Secure commit requires IV3PrimaryAppendInPlaceFileAccess.",
                new LorrovexPersistenceFailureContext(LorrovexPersistenceStage.WritePrimarySnapshotDuringCommit, primaryPath));
        }

        LorrovexInPlaceCrcState postCrc;
        if (LorrovexVolumePacker.TryCommitV3InPlacePacked(
            files,
            primaryPath,
            truncateOffset,
            planned.InPlaceTail,
            sequence,
            schemaVersion,
            planned.CrcHint,
            planned.ArenaAppendLength,
            out LorrovexInPlaceCrcState packedState))
        {
            postCrc = packedState;
        }
        else
        {
            if (LorrovexVolumePacker.IsPackedFile(files, primaryPath))
            {
                throw new LorrovexPersistenceException(
                    LorrovexPersistenceErrorCode.PackedVolumeInPlaceCommitFailed,
                    "Packed volume in-place commit failed; refusing to truncate the btree tail.",
                    new LorrovexPersistenceFailureContext(LorrovexPersistenceStage.WritePrimarySnapshotDuringCommit, primaryPath));
            }

            // The tail was already checked for null above, and the null-forgiving operator only
            // restates that for the compiler.
            postCrc = await commit.CommitV3AppendInPlaceAsync(
                primaryPath,
                truncateOffset,
                planned.InPlaceTail!,
                sequence,
                schemaVersion,
                planned.CrcHint,
                planned.ArenaAppendLength,
                cancellationToken).ConfigureAwait(false);
        }

        if (planned.V3Parsed is null || !postCrc.HasMid)
        {
            return planned;
        }

        LorrovexPrimaryV3Codec.ParsedFile withCrc = planned.V3Parsed.WithIncrementalCrc(postCrc);
        return new LorrovexPrimaryCommitResult
        {
            FullReplaceBytes = null,
            BytesWritten = planned.BytesWritten,
            TouchSet = planned.TouchSet,
            V3Parsed = withCrc,
            InPlaceTruncateOffset = truncateOffset,
            InPlaceTail = planned.InPlaceTail,
            ArenaAppendLength = planned.ArenaAppendLength,
            CrcHint = planned.CrcHint
        };
    }

    /// <summary>
    /// Serializes the whole state as a compact copy-forward image, then parses those same bytes, so
    /// the parse matches exactly what will be written. Unlike the in-place path, this does not
    /// update state.OpenPrimaryParsed. The in-place fields stay unset, so the execute methods
    /// return this result unchanged.
    /// </summary>
    private static LorrovexPrimaryCommitResult FullReplaceResult(
        LorrovexInMemoryDatabaseState state,
        string primaryPath,
        LorrovexCommitTouchSet touch,
        LorrovexPrimaryCodecContext context)
    {
        (byte[] bytes, _, _) = LorrovexPrimaryV3AppendCodec.SerializeCompactCopyForward(state, context);
        // primaryPath is only passed on to the parser; PlanFastCheckpoint passes the label
        // "fast-checkpoint" here.
        LorrovexPrimaryV3Codec.ParsedFile parsed = LorrovexPrimaryV3AppendCodec.ParseAppend(bytes, primaryPath, context);
        return new LorrovexPrimaryCommitResult
        {
            FullReplaceBytes = bytes,
            BytesWritten = bytes.Length,
            TouchSet = touch,
            V3Parsed = parsed
        };
    }

    /// <summary>CheckPoint on a committed V3 primary: mutate / append bytes + header only — no closed-record update or full contiguous reload.</summary>
    public static LorrovexPrimaryCommitResult PlanFastCheckpoint(
        LorrovexInMemoryDatabaseState state,
        LorrovexPrimaryCodecContext? context = null,
        IFileAccessPort? files = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        context ??= LorrovexPrimaryCodecContext.FromOptions(default);

        // A checkpoint has no journal, so the touch set is gathered from pages marked dirty.
        LorrovexCommitTouchSet touch = state.Pages.CollectDirtyTouchSet();
        LorrovexPrimaryV3Codec.ParsedFile? basis = state.OpenPrimaryParsed;
        // A full replace happens when there is no parse from open, when the schema version or
        // index definitions changed, or when a port is given without in-place support. A null port
        // does not block the in-place path.
        if (basis is null
            || !HeaderUnchanged(basis, state)
            || (files is not null && files is not IV3PrimaryAppendInPlaceFileAccess))
        {
            return FullReplaceResult(state, "fast-checkpoint", touch, context);
        }

        (int bytesWritten, LorrovexPrimaryV3Codec.ParsedFile parsed, long truncateOffset, byte[] inPlaceTail, int arenaAppendLength, LorrovexInPlaceCrcState? crcHint) =
            LorrovexPrimaryV3AppendCodec.PrepareInPlace("fast-checkpoint", state, basis, touch, context);
        // As in PlanPrimarySecure, the parse on state is replaced while planning.
        state.OpenPrimaryParsed = parsed;
        return new LorrovexPrimaryCommitResult
        {
            FullReplaceBytes = null,
            BytesWritten = bytesWritten,
            TouchSet = touch,
            V3Parsed = parsed,
            InPlaceTruncateOffset = truncateOffset,
            InPlaceTail = inPlaceTail,
            ArenaAppendLength = arenaAppendLength,
            CrcHint = crcHint
        };
    }

    /// <summary>
    /// Treats the header as unchanged when the schema version matches and the serialized secondary
    /// index definitions match the cached ones byte for byte.
    /// </summary>
    private static bool HeaderUnchanged(LorrovexPrimaryV3Codec.ParsedFile parsed, LorrovexInMemoryDatabaseState state)
    {
        if (parsed.SchemaVersion != state.SchemaVersion)
        {
            return false;
        }

        byte[] indexDefs = LorrovexPrimaryV3AppendCodec.SerializeSecondaryIndexDefinitions(state);
        ReadOnlySpan<byte> cached = parsed.SecondaryIndexDefinitionsJson;
        // Example: a cached empty span against new bytes "[]" differ byte for byte, but both count
        // as empty, so the header still counts as unchanged.
        return cached.SequenceEqual(indexDefs) || (IsEmptyIndexDefs(cached) && IsEmptyIndexDefs(indexDefs));
    }

    private static bool IsEmptyIndexDefs(ReadOnlySpan<byte> json)
    {
        // An empty span and the literal "[]" both mean no definitions.
        return json.Length == 0 || json.SequenceEqual("[]"u8);
    }

    /// <summary>Test / non-I/O: bytes for a full compact copy-forward primary.</summary>
    public static byte[] WritePrimaryFull(
        LorrovexInMemoryDatabaseState state,
        LorrovexPrimaryCodecContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Only fileBytes is returned and the other tuple items are dropped; a null context is
        // passed to the codec as is.
        return LorrovexPrimaryV3AppendCodec.SerializeCompactCopyForward(state, context).fileBytes;
    }
}
