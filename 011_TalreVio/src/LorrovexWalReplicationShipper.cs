/*
 * Builds a secondary database from frame bytes a primary emitted. It creates an empty live
 * database, disposes it, appends the frames unchanged to its WAL, then opens it again. Empty input
 * is rejected for the secondary but accepted as a no-op by the lower-level append. A failed append
 * deletes both files the create step left.
 */
using System;
using System.IO;
using TalreVio.Wal;
using Result = Robotico.Result.Result;
using SimpleError = Robotico.Result.Errors.SimpleError;
using Severity = Robotico.Result.Errors.ErrorSeverity;

namespace TalreVio;

/// <summary>Applies primary replication frames on a secondary graph via WAL tail replay.</summary>
public static class LorrovexWalReplicationShipper
{
    /// <summary>
    /// Opens a read-only secondary by materializing an empty durability store and replaying shipped frames.
    /// </summary>
    public static Robotico.Result.Result<LorrovexLiveDatabase> TryOpenSecondaryWithShippedFrames(
        LorrovexCreateLiveOptions secondaryCreate,
        ReadOnlyMemory<byte> encodedFrames)
    {
        ArgumentNullException.ThrowIfNull(secondaryCreate);
        if (encodedFrames.IsEmpty)
        {
            return Result.Error<LorrovexLiveDatabase>(
                new SimpleError("No replication frames to ship.", "MDB_REPL_EMPTY", Severity.Hard));
        }

        var created = LorrovexLiveDatabaseFactory.TryCreateLive(secondaryCreate);
        if (!created.IsSuccess(out var primary, out var createError))
            return Result.Error<LorrovexLiveDatabase>(createError);

        // Only the files the create step wrote are kept; the live instance is disposed before its
        // WAL is written to.
        primary.Dispose();

        var walPath = secondaryCreate.ResolveWalPath();
        var append = TryAppendEncodedFrames(walPath, encodedFrames);
        if (append.IsError(out var appendError))
        {
            // Removing both files leaves no partly built secondary behind; a failure in create or
            // open deletes nothing here.
            TryDeleteQuiet(secondaryCreate.DatabaseFilePath);
            TryDeleteQuiet(walPath);
            return Result.Error<LorrovexLiveDatabase>(appendError);
        }

        return LorrovexLiveDatabaseFactory.TryOpenLive(secondaryCreate.ToLiveOpenOptions());
    }

    /// <summary>Appends already-encoded WAL frames (same bytes the primary emitted) to a durability store.</summary>
    public static Robotico.Result.Result TryAppendEncodedFrames(string walFilePath, ReadOnlyMemory<byte> encodedFrames)
    {
        ArgumentException.ThrowIfNullOrEmpty(walFilePath);
        if (encodedFrames.IsEmpty)
            return Result.Success();

        try
        {
            // OpenOrCreate lets frames land in an existing WAL as well as in a new one.
            using var stream = new FileStream(walFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            using var appender = new LorrovexWalAppender(stream, leaveOpen: true);
            var header = appender.WriteFileHeaderIfEmpty();
            if (header.IsError(out var hdrError))
                return Result.Error(hdrError);

            // Seeking to the end puts the frames after the header and any earlier frames, whatever
            // position the header step left.
            stream.Position = stream.Length;
            stream.Write(encodedFrames.Span);
            // Flushing to disk makes the frames durable before success is reported.
            stream.Flush(flushToDisk: true);
            return Result.Success();
        }
        catch (IOException ex)
        {
            return Result.Error(new SimpleError(ex.Message, "MDB_REPL_IO", Severity.Hard));
        }
        catch (UnauthorizedAccessException ex)
        {
            return Result.Error(new SimpleError(ex.Message, "MDB_REPL_IO", Severity.Hard));
        }
    }

    private static void TryDeleteQuiet(string path)
    {
        try
        {
            // Only IOException is swallowed; other failures from the delete still propagate.
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (IOException)
        {
            // best-effort cleanup after failed ship
        }
    }
}
