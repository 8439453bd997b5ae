/*
 * Runs a write through its commit stages. The next journal sequence is reserved and the commit
 * line serialized under the live store's write lock. Once the journal is written, the mutation is
 * applied, the sequence advanced and the primary planned inside one write-lock section. The
 * document directory, pager binding and index and directory sidecars are then updated from the
 * commit result. BumpGenerationAndPublish is called only after the write lock is released. Once
 * directory locators are in place, overlay document bodies that can be read back from the primary
 * are swapped for locator-backed documents or dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DallaBex.Security;
using static DallaBex.LorrovexPrimaryV3Codec;

namespace DallaBex;

/// <summary>Orchestrates unary write → durable journal → in-memory apply → primary + sidecars (not thin store / repository / constructor wiring).</summary>
internal static class LorrovexCommitProtocol
{
    /// <summary>
    /// Serializes a single prepared operation into a commit line tagged with the next sequence. The
    /// prepare callback runs inside the write lock, so it sees state that no other writer is
    /// changing.
    /// </summary>
    internal static (ulong Sequence, byte[] Line, LorrovexWriteOperation PreparedOperation) PrepareUnaryJournal(
        LorrovexLiveStore live,
        LorrovexWriteOperation operation,
        Func<LorrovexWriteOperation, LorrovexWriteOperation> prepare)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(prepare);

        live.EnterWrite();
        try
        {
            // The sequence is only computed here and LastCommittedSequence stays as it is;
            // PlanSecureCommitUnderWriteLock stores it later. With checked arithmetic,
            // ulong.MaxValue + 1 throws OverflowException instead of wrapping to 0.
            var seq = checked(live.State.LastCommittedSequence + 1);
            var prepared = prepare(operation);
            var line = LorrovexJournalLineCodec.SerializeCommit(new[] { prepared }, seq);
            return (seq, line, prepared);
        }
        finally
        {
            live.ExitWrite();
        }
    }

    /// <summary>
    /// Batch form of PrepareUnaryJournal: the operations go into the line unchanged, with sequence
    /// LastCommittedSequence + 1.
    /// </summary>
    internal static (ulong Sequence, byte[] Line) AllocateNextJournalLine(
        LorrovexLiveStore live,
        IReadOnlyList<LorrovexWriteOperation> operations)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(operations);

        live.EnterWrite();
        try
        {
            var seq = checked(live.State.LastCommittedSequence + 1);
            var line = LorrovexJournalLineCodec.SerializeCommit(operations, seq);
            return (seq, line);
        }
        finally
        {
            live.ExitWrite();
        }
    }

    /// <summary>
    /// Returns true when the primary's contents are already known in memory, so the caller can skip
    /// reading the file. Full cached bytes come back as-is. If only a parsed form exists, in the
    /// cache or as openParsed, the bytes are empty but no read is asked for. If neither exists, it
    /// returns false with needsFullRead set.
    /// </summary>
    internal static bool TryResolveExistingPrimary(
        LorrovexV3PrimaryCommitCache cache,
        ParsedFile openParsed,
        out ReadOnlyMemory<byte> existingPrimary,
        out bool needsFullRead)
    {
        ArgumentNullException.ThrowIfNull(cache);
        if (cache.TryGetCached(out var bytes, out var parsed))
        {
            existingPrimary = bytes;
            needsFullRead = false;
            return true;
        }

        if (cache.TryGetParsedOnly() is not null || openParsed is not null)
        {
            existingPrimary = ReadOnlyMemory<byte>.Empty;
            needsFullRead = false;
            return true;
        }

        existingPrimary = default;
        needsFullRead = true;
        return false;
    }

    /// <summary>
    /// Order matters: the catalog is applied first, so the eviction pass can check each overlay
    /// document against directory locators from this commit. The pager is rebound before eviction
    /// because eviction builds locator documents on it. FullReplaceBytes being set counts as a full
    /// rewrite.
    /// </summary>
    internal static void ApplyDirectoryAfterCommit(
        LorrovexInMemoryDatabaseState state,
        LorrovexPrimaryCommitResult commit)
    {
        ArgumentNullException.ThrowIfNull(state);
        ApplyDirectoryCatalog(state, commit.V3Parsed?.Catalog, commit.TouchSet, commit.FullReplaceBytes is not null);
        RebindPagerToParsed(state, commit.V3Parsed);
        EvictPersistedOverlayBodies(state);
    }

    internal static void ApplyDirectoryCatalog(
        LorrovexInMemoryDatabaseState state,
        Dictionary<string, Dictionary<string, BlobRef>>? catalog,
        LorrovexCommitTouchSet? touch,
        bool fullRewrite)
    {
        ArgumentNullException.ThrowIfNull(state);
        // If no directory is loaded, or the commit produced no V3 parse, nothing changes, not even
        // the directory sequence.
        if (state.Directory is null || catalog is null)
        {
            return;
        }

        state.Directory.ApplyTouchedBlobs(catalog, touch);
        // A full rewrite moves every document, not only the touched ones, so the whole catalog is
        // applied after the touched documents (and with them the deletions) are.
        if (fullRewrite)
        {
            state.Directory.ApplyCatalogBlobs(catalog);
        }

        state.Directory.Sequence = state.LastCommittedSequence;
    }

    /// <summary>
    /// An arena is bound only when the parse holds one and the pager can't page from the file.
    /// Otherwise the pager reads the file from DefsEndOffset. Example: a zero-length arena always
    /// binds the file, whatever CanPageFromFile says.
    /// </summary>
    internal static void RebindPagerToParsed(LorrovexInMemoryDatabaseState state, ParsedFile? parsed)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.Pager is null || parsed is null)
        {
            return;
        }

        if (parsed.Arena.Length != 0 && !state.Pager.CanPageFromFile)
        {
            state.Pager.BindArena(parsed.Arena);
            return;
        }

        state.Pager.BindFile(parsed.DefsEndOffset);
    }

    /// <summary>
    /// RAM budget: after directory.bin captures locators, drop
    /// document bodies from the read overlay and release cold RAM pages.
    /// </summary>
    internal static void EvictPersistedOverlayBodies(LorrovexInMemoryDatabaseState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.Directory is null)
        {
            return;
        }

        // Keys are copied with ToList so collections and documents can be removed while the loop
        // runs.
        foreach (var collectionName in state.Collections.Keys.ToList())
        {
            var overlay = state.WritableCollectionBucket(collectionName);
            if (overlay.Count == 0)
            {
                state.Collections.Remove(collectionName);
                continue;
            }

            foreach (var id in overlay.Keys.ToList())
            {
                // A document the directory doesn't know about is dropped from the overlay.
                if (!state.Directory.TryGetBlob(collectionName, id, out var blob))
                {
                    overlay.Remove(id);
                    continue;
                }

                // A negative offset leaves the in-memory body where it is.
                if (blob.Offset < 0)
                {
                    continue;
                }

                // A zero or negative length has no stored body to point at, so the entry is
                // dropped rather than made into a locator.
                if (blob.Length <= 0)
                {
                    overlay.Remove(id);
                    continue;
                }

                // With a pager the entry becomes a locator-backed document read from the file on
                // demand. Without one it is removed.
                if (state.Pager is not null)
                {
                    overlay[id] = LorrovexStoredDocument.FromLocator(state.Pager, blob);
                }
                else
                {
                    overlay.Remove(id);
                }
            }

            if (overlay.Count == 0)
            {
                state.Collections.Remove(collectionName);
            }
        }

        // Runs after the overlay pass so the page cache releases RAM slots against the directory
        // as it now stands.
        state.Pages.ReleasePersistedRamSlots(state.Directory);
    }

    /// <summary>
    /// Returns null for any snapshot that isn't V3 primary format. Otherwise it parses the whole
    /// snapshot to get its blob catalog.
    /// </summary>
    internal static Dictionary<string, Dictionary<string, BlobRef>>? TryParseV3Catalog(
        ReadOnlySpan<byte> snapshot,
        string path,
        LorrovexPrimaryCodecContext context)
    {
        if (!IsV3Primary(snapshot))
        {
            return null;
        }

        return LorrovexPrimaryV3AppendCodec.ParseAppend(snapshot, path, context).Catalog;
    }

    /// <summary>
    /// One unary fast-journal lock: commit-line apply + optional checkpoint capture.
    /// Plans checkpoint under a single read lock (no separate whole-database clone).
    /// </summary>
    internal static LorrovexPrimaryCommitResult? ApplyUnderWriteLockThenMaybeCheckpoint(
        LorrovexLiveStore live,
        Action applyUnderLock,
        LorrovexFastJournalCheckpointTracker fastJournal,
        int journalBytes,
        CancellationToken cancellationToken = default,
        DallaBex.IO.IFileAccessPort? files = null)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(applyUnderLock);
        ArgumentNullException.ThrowIfNull(fastJournal);

        // The apply step and the tracker advance share one write-lock section, so the journal byte
        // count always matches applied state. TryAdvanceAfterAppend decides whether this append
        // pushes the journal past its checkpoint point.
        bool checkpointDue;
        live.EnterWrite();
        try
        {
            applyUnderLock();
            checkpointDue = fastJournal.TryAdvanceAfterAppend(journalBytes);
        }
        finally
        {
            live.ExitWrite();
        }

        // Published after the lock is released and before any checkpoint planning, so readers see
        // the write even when no checkpoint follows.
        live.BumpGenerationAndPublish();
        if (!checkpointDue)
        {
            return null;
        }

        // A read lock is enough to capture the checkpoint plan from current state. Null is
        // returned when no checkpoint was due.
        live.EnterRead();
        try
        {
            return fastJournal.PlanFastCheckpoint(live.State, cancellationToken, files);
        }
        finally
        {
            live.ExitRead();
        }
    }

    internal static void PersistFastCheckpointSidecars(
        DallaBex.IO.IFileAccessPort files,
        string path,
        LorrovexInMemoryDatabaseState state,
        LorrovexPrimaryCommitResult commit,
        LorrovexPrimaryCodecContext context)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(state);
        // A full replacement carries the new primary bytes, so sidecars are built from those.
        // Otherwise the commit's parsed catalog and touch set are used.
        if (commit.FullReplaceBytes is { } replaceBytes)
        {
            PersistFastCheckpointSidecarsFromPrimaryBytes(
                files,
                path,
                state,
                replaceBytes,
                context);

            return;
        }

        // Indexes are persisted before the directory is applied and written.
        LorrovexIndexCatalogSidecar.TryPersistIndexes(files, path, state, durable: true);
        ApplyDirectoryAfterCommit(state, commit);
        LorrovexDirectorySidecarPersistence.TryPersist(
            files,
            path,
            state,
            commit.V3Parsed?.Catalog,
            compactLivePages: false,
            durableSidecar: true);
    }

    internal static void PersistFastCheckpointSidecarsFromPrimaryBytes(
        DallaBex.IO.IFileAccessPort files,
        string path,
        LorrovexInMemoryDatabaseState state,
        ReadOnlySpan<byte> checkpointBytes,
        LorrovexPrimaryCodecContext context)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(state);

        LorrovexIndexCatalogSidecar.TryPersistIndexes(files, path, state, durable: true);
        // Null when the checkpoint bytes aren't V3. TryPersist then leaves the catalog alone and
        // only stamps and writes the directory.
        var catalog = TryParseV3Catalog(checkpointBytes, path, context);
        LorrovexDirectorySidecarPersistence.TryPersist(
            files,
            path,
            state,
            catalog,
            compactLivePages: false,
            durableSidecar: true);

        // The bytes are parsed a second time here to get the arena and definitions offset the
        // pager needs; non-V3 bytes leave the pager bound as before.
        if (IsV3Primary(checkpointBytes))
        {
            var parsedCheckpoint = LorrovexPrimaryV3AppendCodec.ParseAppend(checkpointBytes, path, context);
            RebindPagerToParsed(state, parsedCheckpoint);
        }

        // Runs last, after the sidecar write and pager rebind, so locator documents point into the
        // new layout.
        EvictPersistedOverlayBodies(state);
    }

    /// <summary>
    /// The mutation, the new LastCommittedSequence and the primary plan all happen inside one
    /// write-lock section, so no reader sees the sequence advanced without its data, or the
    /// reverse. The publish after release makes the change visible.
    /// </summary>
    internal static LorrovexPrimaryCommitResult PlanSecureCommitUnderWriteLock(
        LorrovexLiveStore live,
        Action<LorrovexInMemoryDatabaseState> applyCommittedMutationAfterJournalDurable,
        ulong nextSeq,
        string path,
        DallaBex.IO.IFileAccessPort syncFiles,
        ReadOnlySpan<byte> existingPrimary,
        IReadOnlyList<LorrovexWriteOperation> journalOperations,
        LorrovexV3PrimaryCommitCache v3PrimaryCache,
        LorrovexPrimaryCodecContext context)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(applyCommittedMutationAfterJournalDurable);
        ArgumentNullException.ThrowIfNull(v3PrimaryCache);

        var state = live.State;
        LorrovexPrimaryCommitResult plan;
        live.EnterWrite();
        try
        {
            applyCommittedMutationAfterJournalDurable(state);
            state.LastCommittedSequence = nextSeq;
            plan = LorrovexPrimaryPersistence.PlanPrimarySecure(
                state,
                path,
                syncFiles,
                existingPrimary,
                journalOperations,
                v3PrimaryCache,
                context);
        }
        finally
        {
            live.ExitWrite();
        }

        live.BumpGenerationAndPublish();
        return plan;
    }

    internal static async Task PersistFastCheckpointSidecarsFromAsyncPort(
        DallaBex.IO.IAsyncFileAccessPort files,
        string path,
        LorrovexInMemoryDatabaseState state,
        LorrovexPrimaryCommitResult commit,
        LorrovexPrimaryCodecContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(state);

        // Mirrors PersistFastCheckpointSidecarsFromPrimaryBytes: indexes are written through the
        // async port, while the directory goes through TryPersistFromFilePort, which only writes
        // when the async port also implements the synchronous one.
        if (commit.FullReplaceBytes is { } replaceBytes)
        {
            await LorrovexIndexCatalogSidecar.TryPersistIndexesAsync(files, path, state, cancellationToken)
                .ConfigureAwait(false);
            var catalog = TryParseV3Catalog(replaceBytes, path, context);
            LorrovexDirectorySidecarPersistence.TryPersistFromFilePort(files, path, state, catalog);

            if (IsV3Primary(replaceBytes))
            {
                var parsedCheckpoint = LorrovexPrimaryV3AppendCodec.ParseAppend(replaceBytes, path, context);
                RebindPagerToParsed(state, parsedCheckpoint);
            }

            EvictPersistedOverlayBodies(state);

            return;
        }

        await LorrovexIndexCatalogSidecar.TryPersistIndexesAsync(files, path, state, cancellationToken)
                .ConfigureAwait(false);
        ApplyDirectoryAfterCommit(state, commit);
        LorrovexDirectorySidecarPersistence.TryPersistFromFilePort(files, path, state, commit.V3Parsed?.Catalog);
    }

    /// <summary>
    /// True only when no group-commit coordinator is present; any non-null coordinator makes this
    /// false.
    /// </summary>
    internal static bool FastJournalRequiresDurableFlush(LorrovexFastJournalGroupCommitCoordinator? groupCommit) =>
        groupCommit is null;

    /// <summary>
    /// The directory is updated under the write lock. Sidecar work runs after the lock is released
    /// and reads live.State directly.
    /// </summary>
    internal static void ApplyDirectoryThenPersistAfterSecure(
        LorrovexLiveStore live,
        LorrovexPrimaryCommitResult commit,
        DallaBex.IO.IFileAccessPort files,
        string path)
    {
        ArgumentNullException.ThrowIfNull(live);

        live.EnterWrite();
        try
        {
            ApplyDirectoryAfterCommit(live.State, commit);
        }
        finally
        {
            live.ExitWrite();
        }

        // A packed volume gets its directory rebound from the packed file rather than an append to
        // a separate sidecar.
        if (LorrovexVolumePacker.IsPackedFile(files, path))
        {
            LorrovexVolumePacker.RebindLiveDirectory(files, path, live.State);
            return;
        }

        LorrovexDirectorySidecarPersistence.TryPersistAppendOnly(files, path, live.State);
    }

    /// <summary>
    /// Async twin of ApplyDirectoryThenPersistAfterSecure; the packed-file check and rebind still
    /// use the synchronous port.
    /// </summary>
    internal static async Task ApplyDirectoryThenPersistAfterSecureAsync(
        LorrovexLiveStore live,
        LorrovexPrimaryCommitResult commit,
        DallaBex.IO.IFileAccessPort syncFiles,
        DallaBex.IO.IAsyncFileAccessPort asyncFiles,
        string path,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(live);

        live.EnterWrite();
        try
        {
            ApplyDirectoryAfterCommit(live.State, commit);
        }
        finally
        {
            live.ExitWrite();
        }

        if (LorrovexVolumePacker.IsPackedFile(syncFiles, path))
        {
            LorrovexVolumePacker.RebindLiveDirectory(syncFiles, path, live.State);
            return;
        }

        await LorrovexDirectorySidecarPersistence
            .TryPersistAppendOnlyFromFilePortAsync(asyncFiles, path, live.State, cancellationToken)
            .ConfigureAwait(false);
    }
}
