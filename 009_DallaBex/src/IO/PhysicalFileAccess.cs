/*
 * Implements the file ports on the real file system: whole-file reads and writes, atomic replaces,
 * positioned reads and writes, plain and journal appends, Linux hole punching and in-place V3
 * commits. Two caches keep open FileStreams keyed by full path, read handles guarded by _readIo
 * and journal append handles guarded by _journalIo, and no method holds both semaphores at once.
 * Every path that changes a file, except the journal appends, calls InvalidateReadStream so a
 * later ReadAt reopens the file instead of reading through a stale cached handle. Atomic replaces
 * write and durably flush a uniquely named temp in the target directory, rename it over the
 * target, then fsync the directory on Linux.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using ValmeDor.IO;

namespace DallaBex.IO;

/// <summary>
/// Adapter OS real sobre <see cref="System.IO.File"/>. Sin estado de dominio ni reintentos silenciosos.
/// </summary>
public sealed class PhysicalFileAccess : IFileAccessPort, ValmeDor.IO.IFileAccessPort, IAsyncFileAccessPort, ValmeDor.IO.IAsyncFileAccessPort,
    IRandomAccessVolume, IV3PrimaryAppendInPlaceFileAccess, IJournalGroupCommitFileAccess, IRandomAccessFilePort, IAtomicStreamWritePort,
    IRandomAccessWritePort, ISparseFileReclaimPort, IVisibleFileWrite
{
    /// <summary>
    /// Linux fallocate mode flags; TryPunchHoles ORs them so the byte range is deallocated while
    /// the file's reported length stays the same.
    /// </summary>
    private const int FallocKeepSize = 1;
    private const int FallocPunchHole = 2;

    /// <summary>
    /// The libc bindings are only reached after an OperatingSystem.IsLinux() check, in
    /// TryPunchHoles and FlushDirectoryDurable.
    /// </summary>
    [DllImport("libc", EntryPoint = "fallocate", SetLastError = true)]
    private static extern int Fallocate(int fd, int mode, long offset, long len);

    /// <summary>
    /// Called with flags 0, read-only, to get a descriptor on a directory so it can be passed to
    /// fsync.
    /// </summary>
    [DllImport("libc", EntryPoint = "open", SetLastError = true)]
    private static extern int OpenNative(string path, int flags);

    [DllImport("libc", EntryPoint = "fsync", SetLastError = true)]
    private static extern int FsyncNative(int fd);

    [DllImport("libc", EntryPoint = "close", SetLastError = true)]
    private static extern int CloseNative(int fd);

    /// <inheritdoc />
    public Task<long> GetFileLengthBytesAsync(string path, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once up front; the length query then runs synchronously and its
        // result is wrapped in a completed task.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(GetFileLengthBytes(path));
    }

    /// <inheritdoc />
    public Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(FileExists(path));
    }

    /// <inheritdoc />
    public Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken = default)
    {
        // Reads straight through the File API and neither uses nor fills the cached read handles.
        ArgumentNullException.ThrowIfNull(path);
        cancellationToken.ThrowIfCancellationRequested();
        return File.ReadAllBytesAsync(path, cancellationToken);
    }

    /// <inheritdoc />
    public async Task WriteAllBytesAtomicAsync(string path, ReadOnlyMemory<byte> content, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        cancellationToken.ThrowIfCancellationRequested();
        // The path is made full before taking its directory so a bare name such as "data.bin"
        // resolves to the current directory instead of an empty string; a root path yields null
        // and is rejected.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (string.IsNullOrEmpty(directory))
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.FilePathResolutionFailed, "Could not resolve directory for path.");
        Directory.CreateDirectory(directory);
        // The temp sits in the target's directory so the later File.Move is a rename on the same
        // volume, and the GUID in "N" form keeps concurrent replaces from sharing a temp name.
        var tempPath = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".lorrovex.tmp");
        try
        {
            var stream = new FileStream(
                tempPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            await using (stream)
            {
                await stream.WriteAsync(content, cancellationToken).ConfigureAwait(false);
                // FlushAsync empties the FileStream's own buffer into the OS first, so the durable
                // flush that follows covers all of content.
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                LorrovexOsFileSync.FlushDataDurable(stream);
            }

            var finalPath = Path.GetFullPath(path);
            // On Linux a cached read handle would keep pointing at the replaced file's data after
            // the rename; closing it here makes the next ReadAt open the new file.
            InvalidateReadStream(finalPath);
            File.Move(tempPath, finalPath, overwrite: true);
            // Persists the directory entry changed by the rename; outside Linux it does nothing.
            FlushDirectoryDurable(directory);
        }
        finally
        {
            // After a successful move the temp name no longer exists and this does nothing; when
            // any earlier step throws, it removes the partial temp.
            TryDeleteTemp(tempPath);
        }
    }

    /// <inheritdoc />
    public async Task AppendAllBytesAsync(string path, ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        cancellationToken.ThrowIfCancellationRequested();
        var full = Path.GetFullPath(path);
        var dir = Path.GetDirectoryName(full);
        if (string.IsNullOrEmpty(dir))
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.FilePathResolutionFailed, "Could not resolve directory for path.");
        Directory.CreateDirectory(dir);
        InvalidateReadStream(full);
        // FileMode.Append creates a missing file and puts every write at the end; FileShare.Read
        // lets other handles keep reading meanwhile. Only the stream buffer is flushed here; no
        // durable flush is requested.
        var stream = new FileStream(full, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.Asynchronous);
        await using (stream)
        {
            await stream.WriteAsync(data, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public Task DeleteFileIfExistsAsync(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The synchronous delete also drops any cached journal and read handle for the path.
        DeleteFileIfExists(path);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public bool OffersAsyncPersistence => true;

    /// <inheritdoc />
    public bool FileExists(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        return File.Exists(path);
    }

    /// <inheritdoc />
    public byte[] ReadAllBytes(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        return File.ReadAllBytes(path);
    }

    internal byte[] ReadAllBytesShared(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // The checked cast throws OverflowException for a file longer than int.MaxValue bytes
        // instead of allocating a truncated buffer; an empty file gives an empty array.
        // FileShare.ReadWrite lets this open a file that another handle, such as a cached journal
        // stream or a write session, still holds for writing.
        var buffer = new byte[checked((int)stream.Length)];
        stream.ReadExactly(buffer);
        return buffer;
    }

    /// <inheritdoc />
    public void ReadAt(string path, long offset, Span<byte> destination)
    {
        ArgumentNullException.ThrowIfNull(path);
        var full = Path.GetFullPath(path);
        // All ReadAt calls share one cached FileStream per path whose position Seek moves, so
        // _readIo keeps one reader's seek and read from interleaving with another's. ReadExactly
        // throws EndOfStreamException if the file ends before destination is full.
        _readIo.Wait();
        try
        {
            var stream = GetOrCreateReadStreamUnlocked(full);
            stream.Seek(offset, SeekOrigin.Begin);
            stream.ReadExactly(destination);
        }
        finally
        {
            _readIo.Release();
        }
    }

    /// <inheritdoc />
    public async ValueTask ReadAtAsync(string path, long offset, Memory<byte> destination, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        cancellationToken.ThrowIfCancellationRequested();
        var full = Path.GetFullPath(path);
        // Same lock as ReadAt, taken with WaitAsync so cancellation can abandon the wait; it stays
        // held across the awaited read so the shared position cannot move mid-read.
        await _readIo.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stream = GetOrCreateReadStreamUnlocked(full);
            stream.Seek(offset, SeekOrigin.Begin);
            await stream.ReadExactlyAsync(destination, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _readIo.Release();
        }
    }

    /// <summary>
    /// Truncates and rewrites the target in place, so unlike the atomic writes a reader can see
    /// partial content. Flush pushes the bytes to the OS so other handles see them, but no durable
    /// flush follows. The cache is dropped after writing so the next ReadAt opens a handle whose
    /// buffer holds none of the old bytes.
    /// </summary>
    internal void WriteAllBytesVisible(string path, ReadOnlyMemory<byte> content)
    {
        ArgumentNullException.ThrowIfNull(path);
        var full = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(full);
        if (string.IsNullOrEmpty(directory))
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.FilePathResolutionFailed, "Could not resolve directory for path.");
        Directory.CreateDirectory(directory);

        using var stream = new FileStream(full, FileMode.Create, FileAccess.Write, FileShare.Read);
        stream.Write(content.Span);
        stream.Flush();
        InvalidateReadStream(full);
    }

    /// <summary>
    /// Explicit interface mapping that forwards to the internal method.
    /// </summary>
    void IVisibleFileWrite.WriteAllBytesVisible(string path, ReadOnlyMemory<byte> content) => WriteAllBytesVisible(path, content);

    /// <inheritdoc />
    public void WriteAllBytesAtomic(string path, ReadOnlyMemory<byte> content)
    {
        ArgumentNullException.ThrowIfNull(path);
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath);
        if (string.IsNullOrEmpty(directory))
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.FilePathResolutionFailed, "Could not resolve directory for path.");

        Directory.CreateDirectory(directory);
        var tempPath = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".lorrovex.tmp");
        try
        {
            // The durable flush runs inside the using block, before disposal, so the temp's data
            // is synced before it is renamed over the target.
            using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(content.Span);
                LorrovexOsFileSync.FlushDataDurable(stream);
            }

            InvalidateReadStream(fullPath);
            File.Move(tempPath, fullPath, overwrite: true);
            FlushDirectoryDurable(directory);
        }
        finally
        {
            TryDeleteTemp(tempPath);
        }
    }

    /// <inheritdoc />
    public void WriteAt(string path, long offset, ReadOnlySpan<byte> data) =>
        WriteAtCore(path, offset, data, durableFlush: true);

    /// <inheritdoc />
    public void WriteAtUnflushed(string path, long offset, ReadOnlySpan<byte> data) =>
        WriteAtCore(path, offset, data, durableFlush: false);

    /// <inheritdoc />
    public void FlushDataDurable(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var full = Path.GetFullPath(path);
        // A missing file is a no-op rather than an error. A fresh handle with FileShare.ReadWrite
        // is used so the flush can run while a write session still holds the file.
        if (!File.Exists(full))
            return;
        InvalidateReadStream(full);
        using var stream = new FileStream(full, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
        LorrovexOsFileSync.FlushDataDurable(stream);
    }

    private void WriteAtCore(string path, long offset, ReadOnlySpan<byte> data, bool durableFlush)
    {
        ArgumentNullException.ThrowIfNull(path);
        var full = Path.GetFullPath(path);
        InvalidateReadStream(full);
        // OpenOrCreate creates a missing file, and FileShare.ReadWrite lets cached journal or
        // session handles stay open.
        using var stream = new FileStream(full, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
        // Extends the file when offset lies past its end. Example: a 10-byte file and offset 16
        // sets the length to 16, leaving bytes 10 to 15 as a gap, then data lands at 16; offsets
        // at or below the end overwrite in place.
        if (stream.Length < offset)
            stream.SetLength(offset);
        stream.Seek(offset, SeekOrigin.Begin);
        stream.Write(data);
        // WriteAtUnflushed skips this; its bytes still reach the OS when the stream is disposed at
        // the end of the method.
        if (durableFlush)
            LorrovexOsFileSync.FlushDataDurable(stream);
    }

    /// <inheritdoc />
    public bool TryPunchHoles(string path, IReadOnlyList<(long Offset, long Length)> holes)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(holes);
        // Returns false instead of throwing when the platform has no fallocate or there is nothing
        // to punch.
        if (!OperatingSystem.IsLinux() || holes.Count == 0)
            return false;

        var full = Path.GetFullPath(path);
        InvalidateReadStream(full);
        try
        {
            using var stream = new FileStream(full, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            // On Linux the SafeFileHandle wraps the descriptor number fallocate needs; the stream
            // stays open for the whole loop, which keeps that descriptor valid.
            var handle = stream.SafeFileHandle.DangerousGetHandle();
            var native = handle.ToInt32();
            if (native < 0)
                return false;
            foreach (var (offset, length) in holes)
            {
                // Invalid entries are skipped, not fatal. Example: holes (0,4096), (-1,10) and
                // (8192,0) punch only the first range.
                if (offset < 0 || length <= 0)
                    continue;
                // The first failing call stops the loop; holes punched before it stay punched and
                // no durable flush runs.
                if (Fallocate(native, FallocKeepSize | FallocPunchHole, offset, length) != 0)
                    return false;
            }

            LorrovexOsFileSync.FlushDataDurable(stream);
            return true;
        }
        catch (IOException)
        {
            // FileNotFoundException from FileMode.Open is an IOException and lands here; other
            // exceptions, such as UnauthorizedAccessException, propagate.
            return false;
        }
    }

    /// <inheritdoc />
    public void SetFileLength(string path, long length)
    {
        ArgumentNullException.ThrowIfNull(path);
        var full = Path.GetFullPath(path);
        InvalidateReadStream(full);
        // A missing file is created with the requested length; a smaller length truncates and a
        // larger one extends.
        using var stream = new FileStream(full, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
        stream.SetLength(length);
        LorrovexOsFileSync.FlushDataDurable(stream);
    }

    /// <inheritdoc />
    public void AppendAllBytes(string path, ReadOnlyMemory<byte> data)
    {
        ArgumentNullException.ThrowIfNull(path);
        var full = Path.GetFullPath(path);
        var dir = Path.GetDirectoryName(full);
        if (string.IsNullOrEmpty(dir))
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.FilePathResolutionFailed, "Could not resolve directory for path.");
        Directory.CreateDirectory(dir);
        InvalidateReadStream(full);
        // Nothing flushes explicitly here; disposing the stream at the end of the method pushes
        // the bytes to the OS.
        using var stream = new FileStream(full, FileMode.Append, FileAccess.Write, FileShare.Read);
        stream.Write(data.Span);
    }

    /// <inheritdoc />
    public void DeleteFileIfExists(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // The cached journal append handle is closed first so it does not keep writing into a file
        // being deleted. The journal lock is released before InvalidateReadStream takes the read
        // lock, so the two are never nested. A missing file still has its cache entries dropped.
        OnJournalRemoved(path);
        InvalidateReadStream(Path.GetFullPath(path));
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <inheritdoc />
    public long GetFileLengthBytes(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var full = Path.GetFullPath(path);
        // A missing file reports 0, so callers cannot tell it apart from an empty one.
        if (!File.Exists(full))
            return 0;
        var info = new FileInfo(full);
        return info.Length;
    }

    /// <summary>
    /// Keys are full paths compared ordinally, so paths that differ only in letter case are
    /// separate entries. A stream lives here until OnJournalRemoved, DeleteFileIfExists or
    /// ReleaseCachedHandles disposes it.
    /// </summary>
    private readonly Dictionary<string, FileStream> _journalStreams = new(StringComparer.Ordinal);
    private readonly Dictionary<string, FileStream> _readStreams = new(StringComparer.Ordinal);
    /// <summary>
    /// Both semaphores have count 1 and are not reentrant: code holding one must not call anything
    /// that takes the same one, for example InvalidateReadStream while holding _readIo would block
    /// forever.
    /// </summary>
    private readonly SemaphoreSlim _journalIo = new(1, 1);
    private readonly SemaphoreSlim _readIo = new(1, 1);

    /// <summary>
    /// The caller must hold _readIo. Sharing Read, Write and Delete keeps the cached handle from
    /// blocking writers, renames or deletes through other handles. If the file is missing,
    /// FileNotFoundException propagates and nothing is cached.
    /// </summary>
    private FileStream GetOrCreateReadStreamUnlocked(string fullPath)
    {
        if (_readStreams.TryGetValue(fullPath, out var cached))
            return cached;

        var stream = new FileStream(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: 4096,
            FileOptions.RandomAccess | FileOptions.Asynchronous);
        _readStreams[fullPath] = stream;
        return stream;
    }

    /// <inheritdoc />
    public void ReleaseCachedHandles()
    {
        // The read cache is cleared and its lock released before the journal lock is taken,
        // keeping the one-lock-at-a-time rule.
        _readIo.Wait();
        try
        {
            foreach (var stream in _readStreams.Values)
                stream.Dispose();

            _readStreams.Clear();
        }
        finally
        {
            _readIo.Release();
        }

        _journalIo.Wait();
        try
        {
            foreach (var stream in _journalStreams.Values)
                stream.Dispose();

            _journalStreams.Clear();
        }
        finally
        {
            _journalIo.Release();
        }
    }

    /// <summary>
    /// Must be called without _readIo held; a path with no cached handle is a no-op.
    /// </summary>
    internal void InvalidateReadStream(string fullPath)
    {
        _readIo.Wait();
        try
        {
            if (_readStreams.Remove(fullPath, out var cached))
                cached.Dispose();
        }
        finally
        {
            _readIo.Release();
        }
    }

    private static void FlushDirectoryDurable(string directory)
    {
        if (!OperatingSystem.IsLinux())
            return;
        try
        {
            // A negative descriptor means the directory could not be opened; the flush is then
            // skipped silently.
            var fd = OpenNative(directory, 0);
            if (fd < 0)
                return;
            try
            {
                FsyncNative(fd);
            }
            finally
            {
                CloseNative(fd);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // El commit es por fichero; el fsync de directorio no puede convertirse en autoridad distinta.
        }
    }

    /// <summary>
    /// Only IOException is swallowed; any other exception from Exists or Delete propagates.
    /// </summary>
    private static void TryDeleteTemp(string tempPath)
    {
        try
        {
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
        catch (IOException)
        {
            // Limpieza best-effort; el temp huérfano nunca promueve por sí solo.
        }
    }

    /// <inheritdoc />
    public void AppendJournalWithDurability(string journalPath, ReadOnlyMemory<byte> data, bool durableFlush)
    {
        ArgumentNullException.ThrowIfNull(journalPath);
        // One semaphore serializes appends to every journal, not per path. The cached stream is
        // reused so each append skips reopening; with durableFlush false the bytes may stay in the
        // FileStream buffer until a later flush or disposal.
        _journalIo.Wait();
        try
        {
            var stream = GetOrCreateJournalStreamUnlocked(journalPath);
            stream.Write(data.Span);
            if (durableFlush)
                LorrovexOsFileSync.FlushDataDurable(stream);
        }
        finally
        {
            _journalIo.Release();
        }
    }

    /// <inheritdoc />
    public async Task AppendJournalWithDurabilityAsync(
        string journalPath,
        ReadOnlyMemory<byte> data,
        bool durableFlush,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(journalPath);
        cancellationToken.ThrowIfCancellationRequested();
        await _journalIo.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stream = GetOrCreateJournalStreamUnlocked(journalPath);
            await stream.WriteAsync(data, cancellationToken).ConfigureAwait(false);
            if (durableFlush)
            {
                // FlushAsync moves the FileStream buffer to the OS before the durable flush, so
                // the flush covers everything written so far.
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                LorrovexOsFileSync.FlushDataDurable(stream);
            }
        }
        finally
        {
            _journalIo.Release();
        }
    }

    /// <inheritdoc />
    public void FlushJournalDurable(string journalPath)
    {
        ArgumentNullException.ThrowIfNull(journalPath);
        // Only a journal stream already cached is flushed; if none exists this does nothing, even
        // when the file exists on disk.
        var full = NormalizeJournalPath(journalPath);
        _journalIo.Wait();
        try
        {
            if (_journalStreams.TryGetValue(full, out var stream))
                LorrovexOsFileSync.FlushDataDurable(stream);
        }
        finally
        {
            _journalIo.Release();
        }
    }

    /// <inheritdoc />
    public async Task FlushJournalDurableAsync(string journalPath, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(journalPath);
        cancellationToken.ThrowIfCancellationRequested();
        await _journalIo.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Path normalization here runs inside the lock, unlike the synchronous variant;
            // GetFullPath touches no shared state, so either order gives the same key.
            var full = NormalizeJournalPath(journalPath);
            if (_journalStreams.TryGetValue(full, out var stream))
            {
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                LorrovexOsFileSync.FlushDataDurable(stream);
            }
        }
        finally
        {
            _journalIo.Release();
        }
    }

    /// <inheritdoc />
    public void OnJournalRemoved(string journalPath)
    {
        ArgumentNullException.ThrowIfNull(journalPath);
        // Drops only the cached handle, and disposing it writes any buffered bytes into the file;
        // the file itself is not deleted.
        var full = NormalizeJournalPath(journalPath);
        _journalIo.Wait();
        try
        {
            if (_journalStreams.Remove(full, out var stream))
                stream.Dispose();
        }
        finally
        {
            _journalIo.Release();
        }
    }

    private FileStream GetOrCreateJournalStreamUnlocked(string journalPath)
    {
        // The caller must hold _journalIo. The directory is created lazily on first append; a root
        // path yields null and throws the persistence exception. FileShare.Read lets
        // ReadAllBytesShared read the journal while this handle stays open.
        var full = NormalizeJournalPath(journalPath);
        if (_journalStreams.TryGetValue(full, out var cached))
            return cached;

        Directory.CreateDirectory(Path.GetDirectoryName(full)
            ?? throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.FilePathResolutionFailed, "Could not resolve directory for path."));
        var stream = new FileStream(full, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.Asynchronous);
        _journalStreams[full] = stream;
        return stream;
    }

    /// <summary>
    /// Creation, lookup, flush and removal all derive keys here, so "dir/../j.log" and "j.log" from
    /// the same working directory share one cached stream.
    /// </summary>
    private static string NormalizeJournalPath(string journalPath) => Path.GetFullPath(journalPath);

    /// <inheritdoc />
    public IRandomAccessWriteSession OpenWrite(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var full = Path.GetFullPath(path);
        // The caller owns the returned session and must dispose it to release the file handle; the
        // read cache is dropped only once, when the session opens.
        InvalidateReadStream(full);
        return new PhysicalRandomAccessWriteSession(full);
    }

    /// <inheritdoc />
    public IAsyncRandomAccessWriteSession OpenWriteAsync(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var full = Path.GetFullPath(path);
        InvalidateReadStream(full);
        return new PhysicalAsyncRandomAccessWriteSession(full);
    }

    /// <inheritdoc />
    public IAtomicStreamReplace BeginReplace(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var full = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(full);
        if (string.IsNullOrEmpty(directory))
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.FilePathResolutionFailed, "Could not resolve directory for path.");
        Directory.CreateDirectory(directory);
        // The caller writes through the returned Stream and then calls Commit; disposing without
        // Commit deletes the temp and leaves the target untouched. The 64 KiB buffer suits one
        // long sequential write.
        InvalidateReadStream(full);
        var temp = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".lorrovex.tmp");
        var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 65536, FileOptions.SequentialScan);
        return new PhysicalAtomicStreamReplace(this, full, temp, stream);
    }

    /// <inheritdoc />
    public void CommitV3AppendInPlace(string path, long truncateOffset, ReadOnlySpan<byte> tail, ulong sequence, uint schemaVersion)
        => CommitV3AppendInPlace(path, truncateOffset, tail, sequence, schemaVersion, crcHint: null);

    /// <inheritdoc />
    public LorrovexInPlaceCrcState CommitV3AppendInPlace(
        string path,
        long truncateOffset,
        ReadOnlySpan<byte> tail,
        ulong sequence,
        uint schemaVersion,
        LorrovexInPlaceCrcState? crcHint) =>
        CommitV3AppendInPlace(path, truncateOffset, tail, sequence, schemaVersion, crcHint, arenaAppendLength: 0);

    /// <inheritdoc />
    public LorrovexInPlaceCrcState CommitV3AppendInPlace(
        string path,
        long truncateOffset,
        ReadOnlySpan<byte> tail,
        ulong sequence,
        uint schemaVersion,
        LorrovexInPlaceCrcState? crcHint,
        int arenaAppendLength)
    {
        ArgumentNullException.ThrowIfNull(path);
        var full = Path.GetFullPath(path);
        InvalidateReadStream(full);
        // FileMode.Open requires the file to exist; ReadWrite access lets the CRC callbacks read
        // from the same stream the writes go to. The full path opens the file, while the caller's
        // path as given is passed to Execute.
        using var stream = new FileStream(full, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        // Each callback binds one step of Execute to this single stream. The stream is offered as
        // crcStream only when the hint lacks HasMid; otherwise null is passed.
        return LorrovexPrimaryV3InPlaceCommit.Execute(
            path,
            truncateOffset,
            tail,
            sequence,
            schemaVersion,
            writeAt: (offset, data) =>
            {
                // Sets Position directly without extending the file, unlike the asynchronous
                // callback.
                stream.Position = offset;
                stream.Write(data);
            },
            setLength: len => stream.SetLength(len),
            computeBodyCrc: () => LorrovexPrimaryV3InPlaceCommit.ComputeStreamCrc(stream),
            getLength: () => stream.Length,
            hint: crcHint,
            crcStream: crcHint is { HasMid: true } ? null : stream,
            flushWrittenData: () => LorrovexOsFileSync.FlushDataDurable(stream),
            arenaAppendLength: arenaAppendLength);
    }

    /// <inheritdoc />
    public async ValueTask<LorrovexInPlaceCrcState> CommitV3AppendInPlaceAsync(
        string path,
        long truncateOffset,
        ReadOnlyMemory<byte> tail,
        ulong sequence,
        uint schemaVersion,
        LorrovexInPlaceCrcState? crcHint,
        int arenaAppendLength,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        cancellationToken.ThrowIfCancellationRequested();
        var full = Path.GetFullPath(path);
        InvalidateReadStream(full);
        await using var stream = new FileStream(
            full,
            FileMode.Open,
            FileAccess.ReadWrite,
            FileShare.ReadWrite,
            bufferSize: 4096,
            FileOptions.Asynchronous);
        return await LorrovexPrimaryV3InPlaceCommit.ExecuteAsync(
            path,
            truncateOffset,
            tail,
            sequence,
            schemaVersion,
            writeAtAsync: async (offset, data, ct) =>
            {
                // Extends a short file up to offset before writing, as WriteAtCore does.
                if (stream.Length < offset)
                    stream.SetLength(offset);
                stream.Position = offset;
                await stream.WriteAsync(data, ct).ConfigureAwait(false);
            },
            setLength: len => stream.SetLength(len),
            computeBodyCrc: () => LorrovexPrimaryV3InPlaceCommit.ComputeStreamCrc(stream),
            getLength: () => stream.Length,
            hint: crcHint,
            crcStream: crcHint is { HasMid: true } ? null : stream,
            flushWrittenDataAsync: _ =>
            {
                // The durable flush runs synchronously and its cancellation token is not
                // consulted; the completed ValueTask only satisfies the callback shape.
                LorrovexOsFileSync.FlushDataDurable(stream);
                return ValueTask.CompletedTask;
            },
            arenaAppendLength: arenaAppendLength,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Owns a temp file and its stream until Commit renames the temp over the final path or Dispose
    /// deletes it.
    /// </summary>
    private sealed class PhysicalAtomicStreamReplace : IAtomicStreamReplace
    {
        private readonly PhysicalFileAccess _owner;
        private readonly string _finalPath;
        private readonly string _tempPath;
        private FileStream? _stream;
        private bool _committed;

        internal PhysicalAtomicStreamReplace(PhysicalFileAccess owner, string finalPath, string tempPath, FileStream stream)
        {
            _owner = owner;
            _finalPath = finalPath;
            _tempPath = tempPath;
            _stream = stream;
        }

        /// <summary>
        /// Throws once Commit has run or Dispose has released the stream.
        /// </summary>
        public Stream Stream => _stream ?? throw new ObjectDisposedException(nameof(PhysicalAtomicStreamReplace));

        public bool PreservesExistingFileUntilCommit => true;

        /// <summary>
        /// A repeated Commit returns at once. The order matters: durably flush the temp, close it
        /// so it can be renamed, drop the owner's cached read handle, rename, then sync the
        /// directory.
        /// </summary>
        public void Commit()
        {
            if (_committed)
                return;
            var stream = _stream ?? throw new ObjectDisposedException(nameof(PhysicalAtomicStreamReplace));
            LorrovexOsFileSync.FlushDataDurable(stream);
            stream.Dispose();
            _stream = null;
            _owner.InvalidateReadStream(_finalPath);
            // If the move throws, _committed stays false and _stream is already null, so a later
            // Dispose deletes the temp and the target keeps its old content.
            File.Move(_tempPath, _finalPath, overwrite: true);
            var dir = Path.GetDirectoryName(_finalPath);
            if (!string.IsNullOrEmpty(dir))
                PhysicalFileAccess.FlushDirectoryDurable(dir);
            _committed = true;
        }

        public void Dispose()
        {
            // After a successful Commit the temp name is gone, so there is nothing to delete.
            if (_committed)
                return;
            _stream?.Dispose();
            _stream = null;
            try
            {
                // Temp cleanup swallows IOException so Dispose does not throw from a failed
                // delete.
                if (File.Exists(_tempPath))
                    File.Delete(_tempPath);
            }
            catch (IOException)
            {
            }
        }
    }

    private sealed class PhysicalRandomAccessWriteSession : IRandomAccessWriteSession
    {
        private readonly FileStream _stream;

        internal PhysicalRandomAccessWriteSession(string fullPath)
        {
            // One handle stays open for the whole session; FileShare.ReadWrite lets other handles
            // read and write the same file meanwhile.
            _stream = new FileStream(fullPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
        }

        public void Write(long offset, ReadOnlySpan<byte> data)
        {
            // Extends the file when offset lies past its end, as WriteAtCore does, before seeking
            // and writing.
            if (_stream.Length < offset)
                _stream.SetLength(offset);
            _stream.Seek(offset, SeekOrigin.Begin);
            _stream.Write(data);
        }

        public void SetLength(long length) => _stream.SetLength(length);

        /// <summary>
        /// Durable flush through the session's own handle; unlike WriteAt, the session's writes are
        /// not flushed until this is called.
        /// </summary>
        public void FlushDataDurable() => LorrovexOsFileSync.FlushDataDurable(_stream);

        public void Dispose() => _stream.Dispose();
    }

    private sealed class PhysicalAsyncRandomAccessWriteSession : IAsyncRandomAccessWriteSession
    {
        private readonly FileStream _stream;

        internal PhysicalAsyncRandomAccessWriteSession(string fullPath)
        {
            // FileOptions.Asynchronous lets WriteAsync use the OS's asynchronous I/O on this
            // handle.
            _stream = new FileStream(
                fullPath,
                FileMode.OpenOrCreate,
                FileAccess.Write,
                FileShare.ReadWrite,
                bufferSize: 4096,
                FileOptions.Asynchronous);
        }

        public async ValueTask WriteAsync(long offset, ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
        {
            // Same extension rule as the synchronous session: a short file is grown to offset
            // first.
            if (_stream.Length < offset)
                _stream.SetLength(offset);
            _stream.Seek(offset, SeekOrigin.Begin);
            await _stream.WriteAsync(data, cancellationToken).ConfigureAwait(false);
        }

        public void SetLength(long length) => _stream.SetLength(length);

        public ValueTask FlushDataDurableAsync(CancellationToken cancellationToken = default)
        {
            // Checks cancellation once, then runs the durable flush synchronously and returns a
            // completed ValueTask.
            cancellationToken.ThrowIfCancellationRequested();
            LorrovexOsFileSync.FlushDataDurable(_stream);
            return ValueTask.CompletedTask;
        }

        public ValueTask DisposeAsync() => _stream.DisposeAsync();
    }

}
