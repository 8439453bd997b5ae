/*
 * Keeps a corpus's documents in one of two stores. With no directory, they sit in the plain
 * `Slots` buckets. With a directory, their UTF-8 bytes go into the allocator slab and the
 * directory holds a locator for the slot. Buckets are copy-on-write: callers pin them with a
 * reference count, and `WritableBucket` swaps in a copy before a pinned bucket is mutated.
 * `_ramSlots` maps each (collection, id) pair to its allocator slot, so lookups and removals check
 * it before falling back to `Slots`.
 */
using System.Collections.Concurrent;

namespace DallaBex;

internal sealed class LorrovexPageCorpus
{
	internal Dictionary<string, Dictionary<string, LorrovexStoredDocument>> Slots { get; } =
		new(StringComparer.Ordinal);

	internal LorrovexPageAllocator Allocator { get; } = new();

	// ── copy-on-write bucket tracking ──────────────────────────────
	// Collections cloned for snapshot isolation. Writers must
	// dereference from Slots[name] after any write/commit boundary
	// so mutations land on the current (non-COW) dictionary.

	internal void PinBucket(Dictionary<string, LorrovexStoredDocument> bucket)
	{
		using (_pinGate.EnterScope())
		{
			_pinned.TryGetValue(bucket, out var count);
			// A missing key leaves count at 0, so the first pin stores 1.
			_pinned[bucket] = count + 1;
		}
	}

	internal void UnpinBucket(Dictionary<string, LorrovexStoredDocument> bucket)
	{
		using (_pinGate.EnterScope())
		{
			// Unpinning a bucket that was never pinned does nothing. At zero the entry is removed
			// rather than kept as 0, because `WritableBucket` tests only key presence.
			if (!_pinned.TryGetValue(bucket, out var count)) return;
			if (count <= 1)
				_pinned.Remove(bucket);
			else
				_pinned[bucket] = count - 1;
		}
	}

	/// <summary>
	/// Returns a mutable bucket for <paramref name="collectionName"/>.
	/// If the current bucket is pinned (shared with a snapshot/reader),
	/// replaces it with a fresh copy so the caller's mutation is private.
	/// The returned reference is always the active bucket.
	/// </summary>
	internal Dictionary<string, LorrovexStoredDocument> WritableBucket(
		string collectionName)
	{
		if (!Slots.TryGetValue(collectionName, out var bucket))
		{
			// A bucket created here cannot be pinned yet, so it is returned without taking the
			// gate.
			bucket = new Dictionary<string, LorrovexStoredDocument>(StringComparer.Ordinal);
			Slots[collectionName] = bucket;
			return bucket;
		}

		using (_pinGate.EnterScope())
		{
			if (_pinned.ContainsKey(bucket))
			{
				// The copy replaces the bucket in `Slots` while pinned holders keep the original.
				// The pin entry stays keyed to the old dictionary, so the copy counts as unpinned.
				bucket = new Dictionary<string, LorrovexStoredDocument>(
					bucket, StringComparer.Ordinal);
				Slots[collectionName] = bucket;
			}
		}
		return bucket;
	}

	// ── RAM-document helpers ──

	private readonly Dictionary<Dictionary<string, LorrovexStoredDocument>, int> _pinned = new();
	private readonly Lock _pinGate = new();
	private readonly Dictionary<(string Collection, string Id), int> _ramSlots = new();
	
	internal bool Put(string collectionName, string documentId, LorrovexStoredDocument cell,
		LorrovexDocumentDirectory? directory, bool knownNew = false)
	{
		if (directory is null)
		{
			// Pure in-memory: keep cell in Slots bucket.
			var bucket = WritableBucket(collectionName);
			var isNew = !bucket.ContainsKey(documentId);
			bucket[documentId] = cell;
			return isNew;
		}

		// Primary-backed: immutable cell goes into the slab; locator is stored in
		// directory.
		var key = (collectionName, documentId);
		// Replacing a document frees its old slot first, and the `Alloc` just below may reuse that
		// same slot from the free stack.
		if (_ramSlots.TryGetValue(key, out var prior))
			Allocator.Free(prior);

		var utf8 = cell.Utf8Payload;
		var slot = Allocator.Alloc(utf8);
		_ramSlots[key] = slot;
		// The directory decides whether the document is new. The locator for slot 3 has offset -2
		// - 3 = -5, which marks it as a RAM slot rather than a file position.
		return directory.UpsertBlob(
			collectionName,
			documentId,
			LorrovexPageAllocator.ToLocator(slot, utf8.Length),
			knownNew);
	}

	internal bool ContainsSlot(string collectionName, string documentId)
	{
		return _ramSlots.ContainsKey((collectionName, documentId))
			|| (Slots.TryGetValue(collectionName, out var bucket) && bucket.ContainsKey(documentId));
	}

	internal bool TryGetSlot(string collectionName, string documentId, out LorrovexStoredDocument? stored)
	{
		stored = null;
		// A RAM slot takes precedence over a `Slots` entry with the same key.
		if (_ramSlots.TryGetValue((collectionName, documentId), out var slot))
		{
			var bytes = Allocator.Get(slot);
			// A freed slot reads back as null, so the lookup falls through to the bucket.
			if (bytes is not null)
			{
				stored = LorrovexStoredDocument.FromAllocatorUtf8(bytes);
				return true;
			}
		}

		return Slots.TryGetValue(collectionName, out var legacy)
			&& legacy.TryGetValue(documentId, out stored);
	}

	internal int RamDocumentCount => _ramSlots.Count;

	internal void CopyRamDocuments(Dictionary<(string Collection, string Id), byte[]> dest)
	{
		ArgumentNullException.ThrowIfNull(dest);
		foreach (var kv in _ramSlots)
		{
			var bytes = Allocator.Get(kv.Value);
			if (bytes is not null)
				dest[kv.Key] = bytes;
		}
	}

	internal bool TryReadRam(in LorrovexPrimaryV3Codec.BlobRef blob, out LorrovexStoredDocument? stored)
	{
		return Allocator.TryRead(in blob, out stored);
	}

	internal bool RemoveSlot(string collectionName, string documentId, bool removeEmptyCollection)
	{
		var removed = false;
		if (_ramSlots.Remove((collectionName, documentId), out var slot))
		{
			Allocator.Free(slot);
			removed = true;
		}

		// When the bucket has nothing to remove, it returns early so a pinned bucket is not copied
		// for no change.
		if (!Slots.TryGetValue(collectionName, out var bucket) || !bucket.ContainsKey(documentId))
			return removed;

		bucket = WritableBucket(collectionName);
		bucket.Remove(documentId);
		if (removeEmptyCollection && bucket.Count == 0)
			Slots.Remove(collectionName);
		return true;
	}

	internal void ReleasePersistedRamSlots(LorrovexDocumentDirectory directory)
	{
		ArgumentNullException.ThrowIfNull(directory);
		var drop = new List<(string Collection, string Id)>();
		foreach (var kv in _ramSlots)
		{
			// Slots are freed when the directory no longer knows the document or its locator now
			// has a file offset (>= 0). Locators still at -2 or below keep their slot.
			if (!directory.TryGetBlob(kv.Key.Collection, kv.Key.Id, out var blob) || blob.Offset >= 0)
			{
				Allocator.Free(kv.Value);
				drop.Add(kv.Key);
			}
		}

		// Removal happens after the loop because `_ramSlots` cannot be modified while being
		// enumerated.
		foreach (var key in drop)
			_ramSlots.Remove(key);
	}

	internal LorrovexCommitTouchSet CollectDirtyTouchSet()
	{
		var touch = new LorrovexCommitTouchSet();
		foreach (var kv in _ramSlots)
			touch.NoteDocument(kv.Key.Collection, kv.Key.Id);

		// Every document in every bucket is noted, not only ones changed since the last commit.
		foreach (var kv in Slots)
		{
			foreach (var localKey in kv.Value.Keys)
				touch.NoteDocument(kv.Key, localKey);
		}

		return touch;
	}

	internal void CopyFrom(LorrovexPageCorpus source)
	{
		ArgumentNullException.ThrowIfNull(source);
		Slots.Clear();
		foreach (var kv in source.Slots)
			Slots[kv.Key] = new Dictionary<string, LorrovexStoredDocument>(kv.Value, StringComparer.Ordinal);
		_ramSlots.Clear();
		foreach (var kv in source._ramSlots)
			_ramSlots[kv.Key] = kv.Value;
		Allocator.CopyFrom(source.Allocator);
	}
}
