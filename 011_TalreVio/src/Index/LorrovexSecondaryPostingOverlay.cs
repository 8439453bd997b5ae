/*
 * Holds secondary-index posting buckets keyed by logical type, index signature and first key, with
 * counters that cap how many first keys are clean or dirty. Clean inserts are queued in a FIFO and
 * evicted oldest-first once the clean cap is reached. Dirty first keys are admitted directly or
 * after a reservation step, and reservations count toward the same cap until admitted or released.
 * Clear and ResetTracking zero every counter.
 */
using ValmeDor;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Index;

/// <summary>Dirty and bounded-clean posting state for catalog-bound RAM secondary overlays.</summary>
internal sealed class LorrovexSecondaryPostingOverlay
{
	internal const int DefaultMaxCleanFirstKeys = 4096;

	internal const int DefaultMaxDirtyFirstKeys = 1048576;

	private readonly Dictionary<string, Dictionary<string, Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>>> _byType = new Dictionary<string, Dictionary<string, Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>>>(StringComparer.Ordinal);

	/// <summary>
	/// Insertion order of clean first keys; entries can go stale when a key later turns dirty.
	/// </summary>
	private readonly Queue<CleanKey> _cleanFifo = new Queue<CleanKey>();

	private int _cleanCount;

	private int _dirtyCount;

	/// <summary>
	/// Reservations not yet admitted; they count toward the dirty cap so a run of reservations
	/// cannot overshoot it.
	/// </summary>
	private int _reservedDirtyCount;

	private int _maxCleanFirstKeys = DefaultMaxCleanFirstKeys;

	private int _maxDirtyFirstKeys = DefaultMaxDirtyFirstKeys;

	internal int CleanFirstKeyCount => _cleanCount;

	internal int DirtyFirstKeyCount => _dirtyCount;

	internal int MaxCleanFirstKeys => _maxCleanFirstKeys;

	internal Dictionary<string, Dictionary<string, Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>>> ByType => _byType;

	internal void ConfigureCaps(int maxDirtyFirstKeys, int maxCleanFirstKeys = DefaultMaxCleanFirstKeys)
	{
		_maxDirtyFirstKeys = maxDirtyFirstKeys;
		_maxCleanFirstKeys = maxCleanFirstKeys;
	}

	internal void Clear()
	{
		_byType.Clear();
		ResetTracking();
	}

	internal void ResetTracking()
	{
		_cleanFifo.Clear();
		_cleanCount = 0;
		_dirtyCount = 0;
		_reservedDirtyCount = 0;
	}

	/// <summary>
	/// Runs only for catalog-bound overlays with a positive cap. It evicts while the count is at or
	/// above the cap, leaving room for one more clean insert.
	/// </summary>
	internal void EvictCleanUntilUnderCap(bool catalogBound, Func<string, string, LorrovexCellValue, bool> isDirty)
	{
		if (catalogBound && _maxCleanFirstKeys > 0)
		{
			while (_cleanCount >= _maxCleanFirstKeys && _cleanFifo.Count > 0)
			{
				CleanKey key = _cleanFifo.Dequeue();
				// A key that is now dirty leaves the FIFO and the clean count, but its bucket
				// stays.
				if (isDirty(key.LogicalTypeName, key.IndexSignature, key.FirstKey))
				{
					_cleanCount = Math.Max(0, _cleanCount - 1);
					continue;
				}
				if (_byType.TryGetValue(key.LogicalTypeName, out Dictionary<string, Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>> byIndex)
					&& byIndex.TryGetValue(key.IndexSignature, out Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket> byFirst)
					&& byFirst.Remove(key.FirstKey))
				{
					_cleanCount--;
				}
			}
		}
	}

	internal void NoteCleanInserted(string logicalTypeName, string indexSignature, LorrovexCellValue firstKey)
	{
		_cleanFifo.Enqueue(new CleanKey(logicalTypeName, indexSignature, firstKey));
		_cleanCount++;
	}

	internal Result TryReserveDirtyFirstKey(bool alreadyPresent, bool uncapped = false)
	{
		if (alreadyPresent)
		{
			return Result.Success();
		}

		// Example: cap 10, 6 dirty and 4 reserved gives 6 + 4 + 1 = 11 > 10, an error; a cap of 0
		// or less, or uncapped, skips the check.
		if (!uncapped && _maxDirtyFirstKeys > 0 && _dirtyCount + _reservedDirtyCount + 1 > _maxDirtyFirstKeys)
		{
			return Result.Error(new SimpleError("Secondary posting overlay dirty first-keys exceed MaxLiveMaterializedRowVersions. Checkpoint or raise the cap.", "MDB_RAM_MATERIALIZED", ErrorSeverity.Error, null, null));
		}

		_reservedDirtyCount++;
		return Result.Success();
	}

	internal Result TryAdmitDirtyFirstKey(bool alreadyPresent, bool uncapped = false)
	{
		if (alreadyPresent)
		{
			return Result.Success();
		}

		// Only admitted keys are compared here, without reservations; a successful admission then
		// consumes one reservation if any remain.
		if (!uncapped && _maxDirtyFirstKeys > 0 && _dirtyCount + 1 > _maxDirtyFirstKeys)
		{
			return Result.Error(new SimpleError("Secondary posting overlay dirty first-keys exceed MaxLiveMaterializedRowVersions. Checkpoint or raise the cap.", "MDB_RAM_MATERIALIZED", ErrorSeverity.Error, null, null));
		}

		_dirtyCount++;
		if (_reservedDirtyCount > 0)
		{
			_reservedDirtyCount--;
		}

		return Result.Success();
	}

	/// <summary>
	/// Drops all outstanding reservations and leaves admitted dirty counts unchanged.
	/// </summary>
	internal void ReleaseReservations() => _reservedDirtyCount = 0;

	private readonly record struct CleanKey(string LogicalTypeName, string IndexSignature, LorrovexCellValue FirstKey);
}
