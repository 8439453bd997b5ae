/*
 * Holds up to frameCount verified 4,096-byte page images addressed by page id, each frame with a
 * pin count so that pinned pages are never evicted. A reader pins with TryPinCached or TryPin,
 * reads through TryGetPinnedPayload, and calls Unpin once per successful pin. A miss takes a frame
 * through a clock sweep that gives recently referenced frames a second chance. Frame buffers are
 * allocated lazily and reused for later pages.
 */
namespace TalreVio.Pages;

using TalreVio.Buffers;

/// <summary>Fixed-capacity page-addressed cache that never inspects file length.</summary>
internal sealed class LorrovexBoundedPageCache : IDisposable
{
    /// <summary>
    /// Guards every array and counter below; the Unsynchronized helpers assume it is already held.
    /// </summary>
    private readonly System.Threading.Lock _lock = new();
    private readonly byte[][] _frames;
    /// <summary>
    /// uint.MaxValue marks a slot with no page; the constructor fills every entry with it.
    /// </summary>
    private readonly uint[] _pageIds;
    private readonly int[] _pins;
    private readonly bool[] _referenced;
    private int _clock;
    private long _hits;
    private long _misses;
    private long _evictions;
    private bool _disposed;

    internal LorrovexBoundedPageCache(int frameCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frameCount);
        _frames = new byte[frameCount][];
        _pageIds = new uint[frameCount];
        _pins = new int[frameCount];
        _referenced = new bool[frameCount];
        Array.Fill(_pageIds, uint.MaxValue);
    }

    internal long MaxPinnedBytes => _frames.Length * 4096L;

    internal int FrameCount => _frames.Length;

    internal LorrovexBufferPoolStats GetStats()
    {
        using (_lock.EnterScope())
        {
            // Counts bytes held by allocated frames, whether pinned or not, while activePins
            // counts frames whose pin count is above zero.
            long pinned = 0;
            var activePins = 0;
            for (var i = 0; i < _frames.Length; i++)
            {
                if (_frames[i] is not null)
                    pinned += 4096;

                if (_pins[i] > 0)
                    activePins++;
            }

            return new LorrovexBufferPoolStats(pinned, activePins, _hits, _misses, _evictions);
        }
    }

    internal bool TryPinCached(uint pageId)
    {
        using (_lock.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var slot = FindSlotUnsynchronized(pageId);
            if (slot < 0)
                return false;

            // A hit also sets the reference bit, so the next clock pass spares this frame once.
            _pins[slot]++;
            _referenced[slot] = true;
            _hits++;
            return true;
        }
    }

    /// <summary>
    /// Pins <paramref name="pageId"/>, loading <paramref name="page4096"/> into a free or evicted frame on a miss.
    /// The page is verified (magic, id, length, CRC) before it is cached; each success must be balanced by
    /// one <see cref="Unpin"/>.
    /// </summary>
    internal Result TryPin(uint pageId, ReadOnlySpan<byte> page4096)
    {
        using (_lock.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var cached = FindSlotUnsynchronized(pageId);
            if (cached >= 0)
            {
                _pins[cached]++;
                _referenced[cached] = true;
                _hits++;
                return Result.Success();
            }

            // Decoding into scratch checks magic, length bound and CRC before any frame is
            // touched, so a bad page never enters the cache.
            Span<byte> scratch = stackalloc byte[LorrovexChecksummedPage.PayloadByteLength];
            var decode = LorrovexChecksummedPage.TryDecode(page4096, out var decodedId, scratch, out _);
            if (decode.IsError(out var decodeError))
                return Result.Error(decodeError);

            if (decodedId != pageId)
                return Result.Error(new Robotico.Result.Errors.SimpleError("Page id does not match the requested page.", "MDB_PAGE"));

            var slot = TryAcquireSlotUnsynchronized();
            if (slot < 0)
                return Result.Error(new Robotico.Result.Errors.SimpleError("Every page frame is pinned.", "MDB_PAGE"));

            var frame = _frames[slot] ??= new byte[LorrovexChecksummedPage.PageByteLength];
            page4096[..LorrovexChecksummedPage.PageByteLength].CopyTo(frame);
            _pageIds[slot] = pageId;
            _pins[slot] = 1;
            _referenced[slot] = true;
            _misses++;
            return Result.Success();
        }
    }

    internal Result TryGetPinnedPayload(uint pageId, out ReadOnlyMemory<byte> payload)
    {
        payload = ReadOnlyMemory<byte>.Empty;
        using (_lock.EnterScope())
        {
            var slot = FindSlotUnsynchronized(pageId);
            if (slot < 0 || _pins[slot] <= 0 || _frames[slot] is null)
                return Result.Error(new Robotico.Result.Errors.SimpleError("Page is not pinned.", "MDB_PAGE"));

            var frame = _frames[slot];
            // Reads the payload length from header bytes 8-9 and returns a view past the 16-byte
            // header that points into the frame itself; eviction skips pinned frames, so the view
            // keeps this page's bytes while the pin is held.
            var payloadLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(frame.AsSpan(8, 2));
            payload = frame.AsMemory(16, payloadLength);
            return Result.Success();
        }
    }

    internal void Unpin(uint pageId)
    {
        using (_lock.EnterScope())
        {
            var slot = FindSlotUnsynchronized(pageId);
            // Unknown pages and frames already at zero pins are ignored, so extra calls cannot
            // drive the count negative.
            if (slot >= 0 && _pins[slot] > 0)
                _pins[slot]--;
        }
    }

    public void Dispose()
    {
        using (_lock.EnterScope())
        {
            // Only TryPinCached and TryPin check this flag; payload lookups and Unpin still work
            // after disposal.
            _disposed = true;
        }
    }

    private int FindSlotUnsynchronized(uint pageId)
    {
        for (var i = 0; i < _pageIds.Length; i++)
            if (_pageIds[i] == pageId && _frames[i] is not null)
                return i;

        return -1;
    }

    private int TryAcquireSlotUnsynchronized()
    {
        var capacity = _frames.Length;
        // Two passes over all frames: the first may only clear reference bits, so the second takes
        // any unpinned frame, and -1 means all are pinned. E.g. with 4 unpinned, referenced frames
        // and the clock at 0, sweeps 0-3 clear the bits and sweep 4 returns slot 0.
        for (var sweep = 0; sweep < capacity * 2; sweep++)
        {
            var index = _clock;
            _clock = (_clock + 1) % capacity;
            if (_pins[index] > 0)
                continue;

            if (!_referenced[index] || _frames[index] is null)
            {
                // Counts an eviction only when a real page is displaced, not when an empty or
                // never-used slot is taken.
                if (_frames[index] is not null && _pageIds[index] != uint.MaxValue)
                    _evictions++;

                _pageIds[index] = uint.MaxValue;
                return index;
            }

            _referenced[index] = false;
        }

        return -1;
    }
}
