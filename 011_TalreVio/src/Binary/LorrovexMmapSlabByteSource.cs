/*
 * Acquires a raw pointer into a memory-mapped view when it is constructed, hands out spans at
 * offsets from that pointer, and releases the pointer once on Dispose.
 */
using System.IO.MemoryMappedFiles;

namespace TalreVio.Binary;

/// <summary>Pins the mmap view base pointer for zero-copy slab reads.</summary>
internal sealed class LorrovexMmapSlabByteSource : IDisposable
{
    private readonly MemoryMappedViewAccessor _accessor;
    private unsafe byte* _basePtr;
    private bool _acquired;

    internal unsafe LorrovexMmapSlabByteSource(MemoryMappedViewAccessor accessor)
    {
        _accessor = accessor;
        // AcquirePointer must be paired with the ReleasePointer call in Dispose.
        accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref _basePtr);
        _acquired = true;
    }

    internal unsafe ReadOnlySpan<byte> GetSpan(long offset, int length)
    {
        // Nothing checks bounds here. The caller must keep offset + length inside the view and
        // must not use the span after Dispose.
        return new ReadOnlySpan<byte>(_basePtr + offset, length);
    }

    public unsafe void Dispose()
    {
        // A second Dispose is a no-op, so ReleasePointer runs at most once.
        if (!_acquired)
        {
            return;
        }

        _accessor.SafeMemoryMappedViewHandle.ReleasePointer();
        _acquired = false;
        _basePtr = null;
    }
}
