using System.Collections.Concurrent;

namespace DallaBex;

/// <summary>
/// Publish-time slab for materialized cells.
/// Pre-persist allocator locator uses negative offset = -2 - slot; mapped files use offset &gt;= 0.
/// Immutable cell COW: batched writers publish a new generation; snapshot forks pin the live generation.
/// </summary>
internal sealed class LorrovexPageAllocator
{
	// Allocator slots start at -2.
	internal const long RamSlotOffsetBase = -2;

	/// <summary>
	/// Running total of payload bytes held in live slots; Free clamps it at zero rather than
	/// letting it go negative.
	/// </summary>
	internal long ResidentBytes { get; private set; }
	// ── ACID generation ownership ──────────────────────────────────────

	internal LorrovexPageGeneration PinLive()
	{
		// The pin makes the next Alloc or Free clone the generation, so the caller keeps reading
		// an unchanged cell list.
		_live.Pin();
		return _live;
	}

	internal void Unpin(LorrovexPageGeneration generation)
	{
		generation.Unpin();
	}

	internal int Alloc(ReadOnlySpan<byte> utf8)
	{
		var copy = utf8.ToArray();
		var cells = Writable();
		// Reused slots come from the free stack first, so slot numbers stay dense and a freed
		// index is handed out again.
		if (_free.TryPop(out var slot))
		{
			cells[slot] = copy;
			ResidentBytes += copy.Length;
			return slot;
		}
		cells.Add(copy);
		ResidentBytes += copy.Length;
		return cells.Count - 1;
	}

	internal void Free(int slot)
	{
		var cells = Writable();
		// Out-of-range, empty or already freed slots are ignored, so a double Free never pushes
		// the same index twice.
		if (slot < 0 || slot >= cells.Count || cells[slot] is not { } bytes) return;
		ResidentBytes = Math.Max(0, ResidentBytes - bytes.Length);
		cells[slot] = null;
		_free.Push(slot);
	}

	internal byte[]? Get(int slot)
	{
		var cells = _live.Cells;
		return slot >= 0 && slot < cells.Count ? cells[slot] : null;
	}

	internal bool TryRead(in LorrovexPrimaryV3Codec.BlobRef blob, out LorrovexStoredDocument? stored)
	{
		return _live.TryRead(in blob, out stored);
	}

	internal void CopyFrom(LorrovexPageAllocator source)
	{
		ArgumentNullException.ThrowIfNull(source);
		_free.Clear();
		// The clone is unpinned, so this allocator can write without copying again until something
		// pins it.
		_live = source._live.CloneUnpinned();
		ResidentBytes = source.ResidentBytes;
		// The free stack is rebuilt from the null cells, since the source stack is not copied.
		for (var i = 0; i < _live.Cells.Count; i++)
		{
			if (_live.Cells[i] is null)
				_free.Push(i);
		}
	}

	internal static LorrovexPrimaryV3Codec.BlobRef ToLocator(int slot, int utf8Length)
	{
		// Slot 0 maps to offset -2 and slot 5 to -7, which keeps every RAM locator apart from file
		// offsets of 0 or more.
		return new LorrovexPrimaryV3Codec.BlobRef(RamSlotOffsetBase - slot, utf8Length, 0, LorrovexCompressionAlgorithm.None);
	}

	internal static bool TryGetSlot(in LorrovexPrimaryV3Codec.BlobRef blob, out int slot)
	{
		if (blob.Offset <= RamSlotOffsetBase)
		{
			// Primary locators encode RAM slots as -2 - slot.
			slot = checked((int)(RamSlotOffsetBase - blob.Offset));
			// A checked cast throws on offsets too negative to fit an int slot, not wrapping
			// round.
			return slot >= 0;
		}

		slot = -1;
		return false;
	}

	// ── helpers ─────────────────────────────────────────────────────────

	private List<byte[]?> Writable()
	{
		// Cloning only when pinned leaves pinned readers on the old generation while writes go to
		// a private copy.
		if (_live.IsPinned)
			_live = _live.CloneUnpinned();
		return _live.MutableCells;
	}

	private LorrovexPageGeneration _live = LorrovexPageGeneration.Empty();
	private readonly Stack<int> _free = new();
}
