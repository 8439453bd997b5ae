/*
 * Writes the document directory sidecar beside a primary file. The directory first gets the latest
 * committed sequence and, when given, a catalog. It is then written one of three ways: compacted,
 * appended through random-access ports, or rewritten in full atomically. Any exception thrown
 * while persisting is caught here and not passed to the caller. The async entry points defer to
 * the synchronous paths whenever the async port also implements the synchronous interface.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DallaBex.IO;
using static DallaBex.LorrovexPrimaryV3Codec;

namespace DallaBex;

/// <summary>Writes sibling directory.bin after V3 primary commits (storage-engine-note-34).</summary>
internal static class LorrovexDirectorySidecarPersistence
{
    internal static void TryPersist(
        DallaBex.IO.IFileAccessPort files,
        string primaryPath,
        LorrovexInMemoryDatabaseState state,
        Dictionary<string, Dictionary<string, BlobRef>>? catalog,
        bool compactLivePages = false,
        bool durableSidecar = true)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(state);

        // Without a loaded directory there is nothing to write, and no exception is raised.
        if (state.Directory is null)
        {
            return;
        }

        try
        {
            if (catalog is not null)
            {
                state.Directory.ApplyCatalogBlobs(catalog);
            }

            state.Directory.Sequence = state.LastCommittedSequence;
            var dirPath = LorrovexDocumentDirectory.SidecarPath(primaryPath);
            // Compaction rewrites the whole sidecar. Use a temp file here, not pwrite
            // in place: an interrupted write could otherwise leave a 32-byte-only file.
            if (compactLivePages)
            {
                var dirBytes = state.Directory.PersistCompacted();
                // A visible, non-atomic write happens only when the caller turns off durability
                // and the port is physical file access. Every other case takes the atomic path.
                if (!durableSidecar && files is DallaBex.IO.PhysicalFileAccess physical)
                {
                    physical.WriteAllBytesVisible(dirPath, dirBytes);
                }
                else
                {
                    files.WriteAllBytesAtomic(dirPath, dirBytes);
                }

                state.Directory.CompactSidecarIsCurrent = true;
            }
            else
            {
                // Appending needs both the write and read random-access interfaces. If the append
                // succeeds the method returns here, before the BindFile step below.
                if (files is IRandomAccessWritePort randomAccess &&
                    files is IRandomAccessFilePort randomRead &&
                    state.Directory.TryPersistAppend(
                        randomAccess,
                        randomRead,
                        dirPath))
                {
                    return;
                }

                // This full atomic rewrite runs when either port is missing or TryPersistAppend
                // returns false.
                files.WriteAllBytesAtomic(dirPath, state.Directory.Persist());
            }

            // Rebinds the directory to the file it just wrote, so pages can be read back from disk
            // with a bounded resident set.
            if (files is IRandomAccessFilePort bindPort)
            {
                state.Directory.BindFile(bindPort, dirPath, LorrovexPagedBPlusTree.DefaultMaxResidentPages);
            }
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// Persists an already-journaled patch around the active primary. This is safe
    /// because recovery re-applies records after journal_sequence, and the primary
    /// prefix itself is byte-identical to the previous committed state.
    /// </summary>
    internal static void TryPersistAppendOnly(
        DallaBex.IO.IFileAccessPort files,
        string primaryPath,
        LorrovexInMemoryDatabaseState state)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(state);

        if (state.Directory is null)
        {
            return;
        }

        try
        {
            // The sequence is stamped even when the port lacks random access and nothing gets
            // written.
            state.Directory.Sequence = state.LastCommittedSequence;
            if (files is IRandomAccessWritePort randomAccess &&
                files is IRandomAccessFilePort randomRead)
            {
                // Always append when the ports are available; first creation also
                // uses the append format.
                state.Directory.TryPersistAppend(
                    randomAccess,
                    randomRead,
                    LorrovexDocumentDirectory.SidecarPath(primaryPath));
            }
        }
        catch (System.Exception)
        {
        }
    }

    internal static void TryPersistFromFilePort(
        DallaBex.IO.IAsyncFileAccessPort files,
        string primaryPath,
        LorrovexInMemoryDatabaseState state,
        Dictionary<string, Dictionary<string, BlobRef>>? catalog)
    {
        // Sidecars are written only if the async port also implements the synchronous interface,
        // using the defaults: non-compacted and durable. Otherwise nothing is written.
        if (files is DallaBex.IO.IFileAccessPort sync)
        {
            TryPersist(sync, primaryPath, state, catalog);
        }
    }

    internal static async Task TryPersistAppendOnlyFromFilePortAsync(
        DallaBex.IO.IAsyncFileAccessPort files,
        string primaryPath,
        LorrovexInMemoryDatabaseState state,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(state);

        if (state.Directory is null)
        {
            return;
        }

        try
        {
            state.Directory.Sequence = state.LastCommittedSequence;
            if (files is IRandomAccessWritePort randomAccess &&
                files is IRandomAccessFilePort randomRead)
            {
                // Cancellation ends up as an exception, which the catch below also absorbs.
                await state.Directory.TryPersistAppendAsync(
                    randomAccess,
                    randomRead,
                    LorrovexDocumentDirectory.SidecarPath(primaryPath),
                    cancellationToken).ConfigureAwait(false);
            }
            else if (files is DallaBex.IO.IFileAccessPort sync)
            {
                // This fallback has no random-access ports, so it only stamps the sequence again
                // and writes nothing.
                TryPersistAppendOnly(sync, primaryPath, state);
            }
        }
        catch (System.Exception)
        {
        }
    }
}
