/*
 * Reads stored document payloads by blob reference, checks their CRC32, decodes them through the
 * codec and caches the decoded UTF-8. Reads come from a bound in-memory arena when one is set, or
 * otherwise from a random-access file at a base offset. GetUtf8 and GetUtf8Async look up a cache
 * keyed by a hash of offset, length and CRC. On a miss they read, verify, decode and insert.
 * Resident bytes are capped by MaxResidentBytes: entries are evicted in the order they were first
 * inserted, because a hit never moves a key. Hit, miss and size counters are updated with
 * Interlocked.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;

namespace DallaBex;

internal sealed class LorrovexDocumentPager
{
    /// <summary>
    /// Optional file port, used only while no arena is bound and a path is set.
    /// </summary>
    private readonly DallaBex.IO.IRandomAccessFilePort? _random;
    private readonly string? _path;
    private readonly LorrovexPrimaryCodecContext _codec;
    private readonly string _databaseFilePath;
    /// <summary>
    /// While this is non-null, every read is served from this array instead of the file.
    /// </summary>
    private byte[]? _arena;
    /// <summary>
    /// Array index that blob offsets are measured from.
    /// </summary>
    private int _arenaOrigin;
    /// <summary>
    /// Added to blob offsets when reading from the file.
    /// </summary>
    private long _arenaFileOffset;
    /// <summary>
    /// Sum of the lengths of all cached arrays.
    /// </summary>
    private long _residentBytes;
    private int _hits;
    private int _misses;
    private readonly ConcurrentDictionary<ulong, CacheEntry> _hot = new();
    /// <summary>
    /// Keys in insertion order; hits do not requeue them.
    /// </summary>
    private readonly ConcurrentQueue<ulong> _lru = new();
    /// <summary>
    /// Lets only one thread at a time run the eviction loop.
    /// </summary>
    private readonly Lock _evict = new();

    internal LorrovexDocumentPager(
        long maxResidentBytes,
        LorrovexPrimaryCodecContext codec,
        string databaseFilePath,
        DallaBex.IO.IRandomAccessFilePort? randomAccess = null,
        string? path = null)
    {
        // A zero or negative limit becomes 64 MiB, which is 67,108,864 bytes.
        MaxResidentBytes = maxResidentBytes > 0 ? maxResidentBytes : 64L * 1024 * 1024;
        _codec = codec ?? LorrovexPrimaryCodecContext.FromOptions(null);
        _databaseFilePath = databaseFilePath;
        _random = randomAccess;
        _path = path;
    }

    internal long MaxResidentBytes { get; }
    internal long ResidentBytes => Interlocked.Read(in _residentBytes);
    internal int CacheHits => Volatile.Read(in _hits);
    internal int CacheMisses => Volatile.Read(in _misses);
    /// <summary>
    /// Only reports that a port and a path are present; it does not check the file.
    /// </summary>
    internal bool CanPageFromFile => _random is not null && !string.IsNullOrEmpty(_path);

    /// <summary>
    /// Blob offsets count from index 0 of the array. Cached entries are kept across rebinding
    /// because their keys do not depend on the source.
    /// </summary>
    internal void BindArena(byte[] arena)
    {
        _arena = arena;
        _arenaOrigin = 0;
        _arenaFileOffset = 0;
    }

    /// <summary>Transient view over a whole primary file.</summary>
    internal void BindTransientPrimaryArena(byte[] primaryFile, int arenaOrigin)
    {
        ArgumentNullException.ThrowIfNull(primaryFile);
        ArgumentOutOfRangeException.ThrowIfNegative(arenaOrigin);
        // The origin serves as both the array index and the file offset. With origin 128, a blob
        // at offset 10 starts at index 138.
        _arena = primaryFile;
        _arenaOrigin = arenaOrigin;
        _arenaFileOffset = arenaOrigin;
    }

    internal void BindFile(long arenaFileOffset)
    {
        // Clearing the arena sends later reads to the file at arenaFileOffset plus the blob
        // offset.
        _arena = null;
        _arenaOrigin = 0;
        _arenaFileOffset = arenaFileOffset;
    }

    internal byte[] ReadStoredRaw(LorrovexPrimaryV3Codec.BlobRef blobRef)
    {
        byte[] stored = ReadStored(blobRef);
        // The CRC covers the stored bytes before decoding.
        if (ValmeDor.Hashing.LorrovexIeeeCrc32.Compute(stored) != blobRef.Crc32)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.CorruptSnapshot,
                "Format v3 payload CRC mismatch.",
                new LorrovexPersistenceFailureContext(
                    LorrovexPersistenceStage.VerifySnapshotIntegrity,
                    _databaseFilePath));
        }

        return stored;
    }

    internal bool TryCopyArenaRange(long offset, long length, Action<ReadOnlySpan<byte>> onChunk)
    {
        ArgumentNullException.ThrowIfNull(onChunk);
        // A zero length returns true without calling onChunk. A negative length, or a negative
        // offset with a non-zero length, returns false.
        if (offset < 0 || length <= 0)
        {
            return length == 0;
        }

        if (_arena is not null)
        {
            long absoluteOffset = _arenaOrigin + offset;
            // Written as a subtraction to avoid summing offset and length. A 100-byte arena at
            // origin 0 with offset 90 and length 20 fails because 90 > 80.
            if (absoluteOffset > _arena.Length - length)
            {
                return false;
            }

            onChunk(_arena.AsSpan(checked((int)absoluteOffset), checked((int)length)));
            return true;
        }

        if (_random is null || string.IsNullOrEmpty(_path) || length > int.MaxValue)
        {
            return false;
        }

        // The whole range is read into one buffer, which is why lengths above int.MaxValue are
        // refused first. Only IOException becomes false; other exceptions propagate.
        byte[] buffer = new byte[(int)length];
        try
        {
            _random.ReadAt(_path, _arenaFileOffset + offset, buffer);
        }
        catch (IOException)
        {
            return false;
        }

        // In both branches onChunk runs exactly once with the whole range.
        onChunk(buffer);
        return true;
    }

    internal byte[] GetUtf8(LorrovexPrimaryV3Codec.BlobRef blobRef)
    {
        ulong key = Hash(blobRef);
        if (_hot.TryGetValue(key, out CacheEntry? hot))
        {
            Interlocked.Increment(ref _hits);
            // The cached array itself is returned, so every caller shares that instance.
            return hot.Utf8;
        }

        Interlocked.Increment(ref _misses);
        byte[] result = LorrovexPrimaryV3Codec.DecodePayload(ReadStoredRaw(blobRef), blobRef.CompressionAlgorithm, _codec, _databaseFilePath).ToArray();
        // If two threads miss on the same key, both decode. Only the first array is cached, and
        // the second caller keeps its own copy.
        Insert(key, result);
        return result;
    }

    internal async ValueTask<byte[]> GetUtf8Async(LorrovexPrimaryV3Codec.BlobRef blobRef, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ulong key = Hash(blobRef);
        if (_hot.TryGetValue(key, out CacheEntry? hot))
        {
            Interlocked.Increment(ref _hits);
            return hot.Utf8;
        }

        Interlocked.Increment(ref _misses);
        byte[] stored = await ReadStoredAsync(blobRef, cancellationToken).ConfigureAwait(false);
        // Same integrity check as ReadStoredRaw, done inline after the asynchronous read.
        if (ValmeDor.Hashing.LorrovexIeeeCrc32.Compute(stored) != blobRef.Crc32)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.CorruptSnapshot,
                "Format v3 payload CRC mismatch.",
                new LorrovexPersistenceFailureContext(
                    LorrovexPersistenceStage.VerifySnapshotIntegrity,
                    _databaseFilePath));
        }

        byte[] decoded = LorrovexPrimaryV3Codec.DecodePayload(stored, blobRef.CompressionAlgorithm, _codec, _databaseFilePath).ToArray();
        Insert(key, decoded);
        return decoded;
    }

    private byte[] ReadStored(LorrovexPrimaryV3Codec.BlobRef blobRef)
    {
        if (_arena is not null)
        {
            return SliceBoundArena(blobRef);
        }

        if (_random is null || string.IsNullOrEmpty(_path))
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidOperation,
                "Document pager has no arena and no random-access file.",
                new LorrovexPersistenceFailureContext(
                    LorrovexPersistenceStage.OpenReadPrimaryFile,
                    _databaseFilePath));
        }

        byte[] stored = new byte[blobRef.Length];
        _random.ReadAt(_path, _arenaFileOffset + blobRef.Offset, stored);
        return stored;
    }

    private async ValueTask<byte[]> ReadStoredAsync(LorrovexPrimaryV3Codec.BlobRef blobRef, CancellationToken cancellationToken)
    {
        if (_arena is not null)
        {
            return SliceBoundArena(blobRef);
        }

        if (_random is null || string.IsNullOrEmpty(_path))
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidOperation,
                "Document pager has no arena and no random-access file.",
                new LorrovexPersistenceFailureContext(
                    LorrovexPersistenceStage.OpenReadPrimaryFile,
                    _databaseFilePath));
        }

        byte[] stored = new byte[blobRef.Length];
        await _random.ReadAtAsync(_path, _arenaFileOffset + blobRef.Offset, stored, cancellationToken).ConfigureAwait(false);
        return stored;
    }

    private byte[] SliceBoundArena(LorrovexPrimaryV3Codec.BlobRef blobRef)
    {
        long absoluteOffset = _arenaOrigin + blobRef.Offset;
        // Negative offsets or lengths, and ranges past the array end, are treated as a truncated
        // snapshot. With origin 128 and a 200-byte array, offset 60 and length 20 fails because
        // 188 > 180.
        if (blobRef.Offset < 0 || blobRef.Length < 0 || absoluteOffset > _arena!.Length - blobRef.Length)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.IncompleteSnapshot,
                "Paged blob is outside the bound arena.",
                new LorrovexPersistenceFailureContext(
                    LorrovexPersistenceStage.DeserializeSnapshotEnvelope,
                    _databaseFilePath));
        }

        // Copied out so the result is independent of the bound arena.
        return _arena.AsSpan(checked((int)absoluteOffset), blobRef.Length).ToArray();
    }

    private void Insert(ulong key, byte[] utf8)
    {
        CacheEntry entry = new(utf8);
        // Only the thread whose add succeeds counts the bytes and enqueues the key, so each cached
        // entry is counted once.
        if (_hot.TryAdd(key, entry))
        {
            Interlocked.Add(ref _residentBytes, utf8.Length);
            _lru.Enqueue(key);
            EvictIfNeeded();
        }
    }

    private void EvictIfNeeded()
    {
        // This unlocked check skips the lock while the cache stays under the limit.
        if (ResidentBytes <= MaxResidentBytes)
        {
            return;
        }

        using Lock.Scope _ = _evict.EnterScope();
        // The loop stops once under the limit or when the queue is empty. A dequeued key whose
        // entry is already gone frees nothing.
        while (ResidentBytes > MaxResidentBytes && _lru.TryDequeue(out ulong key))
        {
            if (_hot.TryRemove(key, out CacheEntry? entry))
            {
                Interlocked.Add(ref _residentBytes, -entry.Utf8.Length);
            }
        }
    }

    /// <summary>
    /// Mixes the offset multiplied by a 64-bit constant, the length shifted into the upper 32 bits,
    /// and the CRC in the low bits. References that hash equal share one cache entry.
    /// </summary>
    private static ulong Hash(LorrovexPrimaryV3Codec.BlobRef blobRef)
        => unchecked((ulong)(blobRef.Offset * -7046029254386353131L) ^ ((ulong)(uint)blobRef.Length << 32) ^ blobRef.Crc32);

    private sealed class CacheEntry(byte[] utf8)
    {
        internal byte[] Utf8 { get; } = utf8;
    }
}
