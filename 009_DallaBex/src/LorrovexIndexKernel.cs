/*
 * Answers secondary-index reads over a live store: equality finds and counts, filtered counts,
 * Int64 sums, ordered windows, vector nearest-neighbour and spatial queries, and named prepared
 * queries. Most equality-style queries first try the published snapshot's pinned directory and
 * fall back to the live state under the read lock taken through _live. Where documents must be
 * parsed, as for Int64 sums or the legacy sorted window, the document cells are copied under the
 * lock, and parsing, summing and sorting run after the lock is released. Definition lookups and
 * the vacant-index rebuild also run under _live's read or write lock.
 */
namespace DallaBex;

internal sealed class LorrovexIndexKernel
{
	private readonly LorrovexLiveStore _live;
	private readonly ILorrovexPersistenceInstrumentation? _instrumentation;
	/// <summary>
	/// Owner-supplied check, called before most query methods take any lock, so a disposed owner
	/// throws before the store is touched.
	/// </summary>
	private readonly Action _throwIfDisposed;
	/// <summary>
	/// Named prepared queries: Prepare registers an entry here and ExecutePrepared looks it up by
	/// name.
	/// </summary>
	private readonly LorrovexPreparedQueryCache _preparedQueries = new();

	internal LorrovexIndexKernel(
		LorrovexLiveStore live,
		ILorrovexPersistenceInstrumentation? instrumentation,
		Action throwIfDisposed)
	{
		ArgumentNullException.ThrowIfNull(live);
		ArgumentNullException.ThrowIfNull(throwIfDisposed);
		_live = live;
		_instrumentation = instrumentation;
		_throwIfDisposed = throwIfDisposed;
	}

	/// <summary>
	/// Reads through _live on every access rather than caching, so each use sees whatever state
	/// _live currently holds.
	/// </summary>
	private LorrovexInMemoryDatabaseState State => _live.State;

	/// <summary>
	/// Null when nothing is published; the pinned paths also need its RootPin and Directory to be
	/// set.
	/// </summary>
	private LorrovexPublishedReadSnapshot? Published => _live.Published;

	internal IReadOnlyList<string> Find(string collectionName, string fieldName, LorrovexIndexedFieldQuery query)
	{
		_throwIfDisposed();
		// The pinned path runs without the read lock; only when it cannot answer does the live
		// index get queried under the lock.
		if (TryFindAtPublishedPin(collectionName, fieldName, query, out var pinned))
			return pinned;
		_live.EnterRead();
		try
		{
			return State.SecondaryIndexes.Find(collectionName, fieldName, query, State.Directory);
		}
		finally
		{
			_live.ExitRead();
		}
	}

	internal int Count(string collectionName, string fieldName, LorrovexIndexedFieldQuery query)
	{
		_throwIfDisposed();
		// Tries the pinned count first, which never builds an id list and only applies to equality
		// queries. Next it counts the ids from a pinned find, and last it asks the live index.
		if (TryCountAtPublishedPin(collectionName, fieldName, query, out var pinnedCount))
			return pinnedCount;
		if (TryFindAtPublishedPin(collectionName, fieldName, query, out var pinned))
			return pinned.Count;
		_live.EnterRead();
		try
		{
			return State.SecondaryIndexes.Count(collectionName, fieldName, query, State.Directory);
		}
		finally
		{
			_live.ExitRead();
		}
	}

	internal int CountWithFieldFilter(
		string collectionName,
		string indexFieldName,
		LorrovexIndexedFieldQuery indexQuery,
		string filterFieldName,
		LorrovexIndexedFieldQuery filterQuery)
	{
		_throwIfDisposed();
		if (TryCountWithFilterAtPublishedPin(collectionName, indexFieldName, indexQuery, filterFieldName, filterQuery, out var pinned))
			return pinned;
		_live.EnterRead();
		try
		{
			// The full state is passed as well as the directory, since the filter field may have
			// to be read from the documents themselves.
			return State.SecondaryIndexes.CountWithFieldFilter(
				State, collectionName, indexFieldName, indexQuery, filterFieldName, filterQuery, State.Directory);
		}
		finally
		{
			_live.ExitRead();
		}
	}

	internal long SumInt64(
		string collectionName,
		string indexFieldName,
		LorrovexIndexedFieldQuery query,
		string sumFieldName)
	{
		_throwIfDisposed();
		if (TrySumAtPublishedPin(collectionName, indexFieldName, query, sumFieldName, out var pinned))
			return pinned;
		LorrovexStoredDocument[] cells;
		_live.EnterRead();
		try
		{
			IReadOnlyList<string> ids;
			// With no live directory, an equality query and existing postings, the postings are
			// copied into a new list instead of going through Find. Any other case uses Find with
			// the directory.
			if (State.Directory is null
				&& query is LorrovexIndexedFieldEqualsValueQuery eqQuery
				&& State.SecondaryIndexes.TryGetEqualityPostings(collectionName, indexFieldName, eqQuery.Value, out var live)
				&& live is not null)
			{
				ids = [.. live];
			}
			else
			{
				ids = State.SecondaryIndexes.Find(collectionName, indexFieldName, query, State.Directory);
			}

			// Returns before allocating anything when no document matches.
			if (ids.Count == 0)
				return 0;

			// Cells are captured while the lock is held; SumCells parses and adds them after the
			// lock is released, so JSON parsing does not keep readers blocked.
			cells = CopyDocumentCells(State, collectionName, ids);
		}
		finally
		{
			_live.ExitRead();
		}

		return SumCells(cells, sumFieldName);
	}

	private bool TryCountAtPublishedPin(
		string collectionName,
		string fieldName,
		LorrovexIndexedFieldQuery query,
		out int count)
	{
		count = 0;
		// Only equality queries have a pinned counting path; range or other queries return false
		// and the caller falls back.
		if (query is not LorrovexIndexedFieldEqualsValueQuery eq)
			return false;
		// Both a root pin and a directory must be published, and that collection and field must
		// have an equality lane at the pin.
		if (Published is not { RootPin: { } pin, Directory: { } directory } ||
			!directory.HasEqualityLaneAtPin(pin, collectionName, fieldName))
			return false;
		count = directory.CountEqualityAtPin(pin, collectionName, fieldName, eq.Value);
		return true;
	}

	private bool TryFindAtPublishedPin(
		string collectionName,
		string fieldName,
		LorrovexIndexedFieldQuery query,
		[System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IReadOnlyList<string>? ids)
	{
		ids = null;
		if (Published is not { RootPin: { } pin, Directory: { } directory })
			return false;
		var result = directory.FindEqualityQueryAtPin(pin, collectionName, fieldName, query);
		// A non-empty result is accepted as is. An empty result counts as a real answer only when
		// the lane exists; with no lane the pin cannot answer and the caller falls back to the
		// live index.
		if (result.Count == 0 && !directory.HasEqualityLaneAtPin(pin, collectionName, fieldName))
			return false;
		ids = result;
		return true;
	}

	private bool TrySumAtPublishedPin(
		string collectionName,
		string indexFieldName,
		LorrovexIndexedFieldQuery query,
		string sumFieldName,
		out long sum)
	{
		sum = 0;
		if (query is not LorrovexIndexedFieldEqualsValueQuery)
			return false;
		// Unlike the other pinned helpers, this one takes the read lock, because it also reads
		// State.HotColumns.
		_live.EnterRead();
		try
		{
			if (!TryFindAtPublishedPin(collectionName, indexFieldName, query, out var ids) ||
				Published is not { } snap)
			{
				return false;
			}

			// Each id takes its hot-column value if there is one, otherwise the Int64 parsed from
			// the snapshot document; missing documents or unreadable fields add nothing. Example:
			// a has hot value 5, b's payload holds 7, c is missing, so the sum is 12 and the
			// method returns true.
			foreach (var id in ids)
			{
				if (State.HotColumns.TryGet(collectionName, id, sumFieldName, out var value))
				{
					sum += value;
					continue;
				}

				var stored = snap.TryGetDocument(collectionName, id);
				if (stored is null ||
					!LorrovexUtf8JsonFieldAccess.TryReadInt64(stored.Utf8Payload, sumFieldName, out var parsed))
					continue;
				sum += parsed;
			}

			return true;
		}
		finally
		{
			_live.ExitRead();
		}
	}

	private bool TryCountWithFilterAtPublishedPin(
		string collectionName,
		string indexFieldName,
		LorrovexIndexedFieldQuery indexQuery,
		string filterFieldName,
		LorrovexIndexedFieldQuery filterQuery,
		out int count)
	{
		count = 0;
		// The filter must be an equality query; the index query may be anything the pinned find
		// accepts.
		if (filterQuery is not LorrovexIndexedFieldEqualsValueQuery filterEq)
			return false;
		if (!TryFindAtPublishedPin(collectionName, indexFieldName, indexQuery, out var ids) ||
			Published is not { RootPin: { } pin, Directory: { } directory } snap)
			return false;

		// Fast path: if filter field is also equality-indexed at the pin, count via set intersection.
		if (directory.HasEqualityLaneAtPin(pin, collectionName, filterFieldName))
		{
			// Builds a set from the filter lane's postings and counts how many index-query ids
			// fall in it. Example: ids {a, b, c} and filter postings {b, c, d} give 2.
			var filterSet = new HashSet<string>();
			foreach (var id in directory.FindEqualityAtPin(pin, collectionName, filterFieldName, filterEq.Value))
				filterSet.Add(id);

			var intersectCount = 0;
			foreach (var id in ids)
				if (filterSet.Contains(id))
					intersectCount++;

			count = intersectCount;
			return true;
		}

		// Fallback: read the filter field from each stored document.
		count = 0;
		// Without a filter lane, each document's canonical field text is compared ordinally with
		// the filter value; documents absent from the snapshot are skipped.
		foreach (var id in ids)
		{
			var stored = snap.TryGetDocument(collectionName, id);
			if (stored is null) continue;
			if (LorrovexUtf8JsonFieldAccess.TryReadCanonicalField(stored.Utf8Payload, filterFieldName, out var fval) &&
				string.Equals(fval, filterEq.Value, StringComparison.Ordinal))
				count++;
		}
		return true;
	}

	private static LorrovexStoredDocument[] CopyDocumentCells(
		LorrovexInMemoryDatabaseState state,
		string collectionName,
		IReadOnlyList<string> ids)
	{
		// Slot i holds the document for ids[i], so later passes can read cells by index alongside
		// ids.
		var cells = new LorrovexStoredDocument[ids.Count];
		for (var i = 0; i < ids.Count; i++)
			cells[i] = state.TryGetDocument(collectionName, ids[i]);
		return cells;
	}

	private static long SumPublished(
		LorrovexPublishedReadSnapshot snap,
		string collectionName,
		string sumFieldName,
		IReadOnlyList<string> ids)
	{
		// Below 64 ids the sum is done inline, without allocating a cell array. At 64 or more the
		// documents are gathered and handed to SumCells, which can spread the parsing across
		// threads.
		if (ids.Count < 64)
		{
			long small = 0;
			foreach (var id in ids)
				small = AddInt64Field(snap, collectionName, id, sumFieldName, small);
			return small;
		}

		var cells = new LorrovexStoredDocument[ids.Count];
		for (var i = 0; i < ids.Count; i++)
			cells[i] = snap.TryGetDocument(collectionName, ids[i])!;
		return SumCells(cells, sumFieldName);
	}

	internal IReadOnlyList<string> FindOrderedByInt64(
		string collectionName,
		string indexFieldName,
		LorrovexIndexedFieldQuery query,
		string orderByFieldName,
		bool descending,
		int skip,
		int limit)
	{
		_throwIfDisposed();
		// Negative skip or limit is rejected before any lock or lookup; zero is allowed.
		if (skip < 0 || limit < 0)
			throw new LorrovexPersistenceException(
				LorrovexPersistenceErrorCode.InvalidArgument,
				"Skip and limit must be non-negative.");
		// Covering lanes at the pin return ids straight from the index and never load documents.
		if (TryFindCoveringOrderedAtPublishedPin(
				collectionName, indexFieldName, query, orderByFieldName, descending, skip, limit, out var covered))
		{
			return covered;
		}

		IReadOnlyList<string>? cachedResult = null;
		IReadOnlyList<string>? materializeIds = null;
		LorrovexStoredDocument[]? materializeCells = null;
		_live.EnterRead();
		try
		{
			// The planner either returns the final window or reports LegacyMaterializeSort. In
			// that case the matching ids and their cells are captured here, and sorting is left
			// until after the lock is released.
			var (plan, ordered) = LorrovexIndexQueryPlanner.ExecuteOrderedWindow(
				State, collectionName, indexFieldName, query, orderByFieldName, descending, skip, limit);
			if (plan != LorrovexQueryPlanId.LegacyMaterializeSort)
			{
				LorrovexQueryPlanTelemetry.Notify(_instrumentation, plan, ordered.Count);
				cachedResult = ordered;
			}
			else
			{
				materializeIds = State.SecondaryIndexes.Find(collectionName, indexFieldName, query, State.Directory);
				LorrovexQueryPlanTelemetry.Notify(_instrumentation, LorrovexQueryPlanId.LegacyMaterializeSort, materializeIds.Count);
				materializeCells = CopyDocumentCells(State, collectionName, materializeIds);
			}
		}
		finally
		{
			_live.ExitRead();
		}

		// Exactly one branch ran: either cachedResult is set, or both materialize arrays are, so
		// the null-forgiving operators hold.
		return cachedResult
			?? MaterializeLegacyOrderedWindow(
				materializeIds!, materializeCells!, orderByFieldName, descending, skip, limit);
	}

	internal async IAsyncEnumerable<string> EnumerateOrderedAsync(
		string collectionName,
		string indexFieldName,
		LorrovexIndexedFieldQuery query,
		string orderByFieldName,
		bool descending,
		int skip,
		int limit,
		[System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		// Cancellation is checked before the whole window is computed synchronously, and again
		// before each id is yielded.
		cancellationToken.ThrowIfCancellationRequested();
		var ids = FindOrderedByInt64(
			collectionName, indexFieldName, query, orderByFieldName, descending, skip, limit);
		foreach (var id in ids)
		{
			cancellationToken.ThrowIfCancellationRequested();
			yield return id;
		}

		// Completes the async iterator without any real asynchronous work; results are already in
		// memory.
		await Task.CompletedTask.ConfigureAwait(false);
	}

	/// <summary>
	/// Does the same work as the locked part of FindOrderedByInt64, but the caller must already
	/// hold the read lock on state. The legacy sort runs here, inside that lock.
	/// </summary>
	internal static IReadOnlyList<string> BuildOrderedIndexWindowUnderReadLock(
		LorrovexInMemoryDatabaseState state,
		ILorrovexPersistenceInstrumentation? instrumentation,
		string collectionName,
		string indexFieldName,
		LorrovexIndexedFieldQuery query,
		string orderByFieldName,
		bool descending,
		int skip,
		int limit)
	{
		var (plan, ordered) = LorrovexIndexQueryPlanner.ExecuteOrderedWindow(
			state, collectionName, indexFieldName, query, orderByFieldName, descending, skip, limit);
		if (plan != LorrovexQueryPlanId.LegacyMaterializeSort)
		{
			LorrovexQueryPlanTelemetry.Notify(instrumentation, plan, ordered.Count);
			return ordered;
		}

		var ids = state.SecondaryIndexes.Find(collectionName, indexFieldName, query, state.Directory);
		LorrovexQueryPlanTelemetry.Notify(instrumentation, LorrovexQueryPlanId.LegacyMaterializeSort, ids.Count);
		return MaterializeLegacyOrderedWindow(
			ids, CopyDocumentCells(state, collectionName, ids), orderByFieldName, descending, skip, limit);
	}

	/// <summary>
	/// No-row-load covering-index fast paths under a pin. Compound equality+sort lane first,
	/// typed Int64 second. Returns false unless a lane exists; caller falls back.
	/// </summary>
	private bool TryFindCoveringOrderedAtPublishedPin(
		string collectionName,
		string indexFieldName,
		LorrovexIndexedFieldQuery query,
		string orderByFieldName,
		bool descending,
		int skip,
		int limit,
		[System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IReadOnlyList<string>? ids)
	{
		ids = null;
		// Index definitions must be published too, since the covering checks below consult them
		// before touching the directory.
		if (Published is not { RootPin: { } pin, Directory: { } directory, IndexDefinitions: { } defs })
			return false;

		// Compound covering: EQ(field) + sort(field) both in one index definition.
		if (query is LorrovexIndexedFieldEqualsValueQuery eqQuery &&
			HasCompoundCover(defs, collectionName, indexFieldName, orderByFieldName, descending) &&
			directory.HasCompoundLaneAtPin(pin, collectionName, indexFieldName))
		{
			// Skip and limit are passed down, so the window is cut inside the compound lane.
			ids = directory.FindCompoundWindowAtPin(pin, collectionName, indexFieldName, eqQuery.Value, descending, skip, limit);
			LorrovexQueryPlanTelemetry.Notify(_instrumentation, LorrovexQueryPlanId.CompoundOrderedScan, ids.Count);
			return true;
		}

		// Typed single-field covering: query field == orderBy field, typed Int64 index exists.
		if (string.Equals(indexFieldName, orderByFieldName, StringComparison.Ordinal) &&
			LorrovexSecondaryIndexDefinitionWire.HasTypedInt64(defs, collectionName, orderByFieldName) &&
			LorrovexTypedInt64IndexCatalog.TryParseInt64Range(query, out var lo, out var hi) &&
			directory.HasTypedLaneAtPin(pin, collectionName, orderByFieldName))
		{
			ids = directory.FindTypedWindowAtPin(pin, collectionName, orderByFieldName, lo, hi, descending, skip, limit);
			LorrovexQueryPlanTelemetry.Notify(_instrumentation, LorrovexQueryPlanId.TypedInt64OrderedScan, ids.Count);
			return true;
		}

		return false;
	}

	private static bool HasCompoundCover(
		IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs,
		string collectionName,
		string eqField,
		string sortField,
		bool descending)
	{
		// Looks for a compound definition on this collection with the same equality field, sort
		// field and sort direction. A descending definition does not cover an ascending request,
		// nor the reverse.
		foreach (var def in defs)
		{
			if (!LorrovexSecondaryIndexDefinitionWire.IsCompound(def)) continue;
			if (!string.Equals(def.CollectionName, collectionName, StringComparison.Ordinal)) continue;
			if (!string.Equals(def.FieldName, eqField, StringComparison.Ordinal)) continue;
			if (!string.Equals(def.SortFieldName, sortField, StringComparison.Ordinal)) continue;
			if (def.SortDescending != descending) continue;
			return true;
		}
		return false;
	}

	private static IReadOnlyList<string> MaterializeLegacyOrderedWindow(
		IReadOnlyList<string> ids,
		LorrovexStoredDocument[] cells,
		string orderByFieldName,
		bool descending,
		int skip,
		int limit)
	{
		if (ids.Count == 0)
			return [];

		(long Key, string Id)[] rows;
		// At 64 or more ids, keys are parsed in parallel into fixed slots. A slot whose document
		// or key is missing gets an empty id as a marker, and the pass at 472 drops those slots.
		if (ids.Count >= 64)
		{
			rows = new (long, string)[ids.Count];
			Parallel.For(0, ids.Count, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount) }, i =>
			{
				var stored = cells[i];
				if (stored is null ||
					!LorrovexUtf8JsonFieldAccess.TryReadInt64(stored.Utf8Payload, orderByFieldName, out var key))
				{
					rows[i] = (0L, string.Empty);
					return;
				}

				rows[i] = (key, ids[i]);
			});
		}
		else
		{
			// The sequential path simply leaves out documents without a readable Int64 key, so no
			// marker filtering is needed.
			var built = new List<(long Key, string Id)>(ids.Count);
			for (var i = 0; i < ids.Count; i++)
			{
				var stored = cells[i];
				if (stored is null ||
					!LorrovexUtf8JsonFieldAccess.TryReadInt64(stored.Utf8Payload, orderByFieldName, out var key))
					continue;
				built.Add((key, ids[i]));
			}

			rows = built.ToArray();
		}

		if (ids.Count >= 64)
		{
			var filled = new List<(long Key, string Id)>(ids.Count);
			foreach (var row in rows)
			{
				if (row.Id.Length != 0)
					filled.Add(row);
			}

			rows = filled.ToArray();
		}

		// Array.Sort is not stable, so ids with equal keys may come out in any order.
		if (descending)
			Array.Sort(rows, static (a, b) => b.Key.CompareTo(a.Key));
		else
			Array.Sort(rows, static (a, b) => a.Key.CompareTo(b.Key));

		// Example: 10 rows, skip 8, limit 5 gives take = min(5, 2) = 2, returning rows 8 and 9. A
		// skip of 10 or more returns empty.
		if (rows.Length <= skip)
			return [];

		var take = Math.Min(limit, rows.Length - skip);
		var orderedIds = new string[take];
		for (var i = 0; i < take; i++)
			orderedIds[i] = rows[skip + i].Id;
		return orderedIds;
	}

	internal IReadOnlyList<LorrovexVectorMatch> FindNearest(
		string collectionName,
		string fieldName,
		ReadOnlySpan<float> query,
		int k)
	{
		_throwIfDisposed();
		// A non-positive k returns an empty result without taking the lock.
		if (k <= 0)
			return [];
		_live.EnterRead();
		try
		{
			var ranked = State.VectorIndexes.FindNearest(collectionName, fieldName, query, k, State.Directory);
			// Copies the index's ranked results into public match objects while the lock is held,
			// keeping their order.
			var matches = new LorrovexVectorMatch[ranked.Count];
			for (var i = 0; i < ranked.Count; i++)
				matches[i] = new LorrovexVectorMatch(ranked[i].DocumentId, ranked[i].Score);
			return matches;
		}
		finally
		{
			_live.ExitRead();
		}
	}

	internal IReadOnlyList<string> FindSpatialIntersects(
		string collectionName,
		LorrovexBoundingBox box)
	{
		_throwIfDisposed();
		_live.EnterRead();
		try
		{
			return State.SpatialIndexes.QueryIntersects(collectionName, box, State.Directory);
		}
		finally
		{
			_live.ExitRead();
		}
	}

	internal LorrovexPreparedQuery Prepare(
		string name,
		string collectionName,
		string fieldName,
		LorrovexIndexedFieldQuery query)
	{
		_throwIfDisposed();
		string? indexKey = null;
		_live.EnterRead();
		try
		{
			// Any definition kind on this collection and field qualifies; only the match on
			// collection and field is checked.
			foreach (var definition in State.SecondaryIndexDefinitions)
			{
				if (!string.Equals(definition.CollectionName, collectionName, StringComparison.Ordinal) ||
					!string.Equals(definition.FieldName, fieldName, StringComparison.Ordinal))
				{
					continue;
				}

				indexKey = LorrovexSecondaryIndexCatalog.IndexKey(collectionName, fieldName);
				break;
			}
		}
		finally
		{
			_live.ExitRead();
		}

		// The exception is raised after the lock is released, and nothing is registered in the
		// cache in that case.
		if (indexKey is null)
		{
			throw new LorrovexPersistenceException(
				LorrovexPersistenceErrorCode.InvalidArgument,
				$"PrepareSecondaryQuery requires a registered secondary index on '{collectionName}.{fieldName}'.");
		}

		return _preparedQueries.Prepare(name, collectionName, fieldName, query, indexKey);
	}

	internal IReadOnlyList<string> ExecutePrepared(string name, LorrovexIndexedFieldQuery? boundQuery)
	{
		_throwIfDisposed();
		if (!_preparedQueries.TryGet(name, out var prepared) || prepared is null)
		{
			throw new LorrovexPersistenceException(
				LorrovexPersistenceErrorCode.InvalidArgument,
				$"Prepared query '{name}' is not registered.");
		}

		// A bound query overrides the stored one, but the collection, field and index key always
		// come from the registration.
		var query = boundQuery ?? prepared.Query;
		if (TryFindAtPublishedPin(prepared.CollectionName, prepared.FieldName, query, out var ids))
			return ids;
		_live.EnterRead();
		try
		{
			// The live fallback addresses the index by the key stored at Prepare time, not by
			// collection and field.
			return State.SecondaryIndexes.FindByIndexKey(prepared.IndexKey, query, State.Directory);
		}
		finally
		{
			_live.ExitRead();
		}
	}

	internal bool ContainsDefinition(string collectionName, string topLevelJsonPropertyName)
	{
		_throwIfDisposed();
		_live.EnterRead();
		try
		{
			// Matches on collection and field alone; kind, sort field and partial filter are not
			// compared.
			foreach (var definition in State.SecondaryIndexDefinitions)
			{
				if (string.Equals(definition.CollectionName, collectionName, StringComparison.Ordinal) &&
					string.Equals(definition.FieldName, topLevelJsonPropertyName, StringComparison.Ordinal))
				{
					return true;
				}
			}

			return false;
		}
		finally
		{
			_live.ExitRead();
		}
	}

	internal bool ContainsExtendedDefinition(LorrovexSecondaryIndexDefinitionWire candidate)
	{
		ArgumentNullException.ThrowIfNull(candidate);
		_throwIfDisposed();
		_live.EnterRead();
		try
		{
			foreach (var definition in State.SecondaryIndexDefinitions)
			{
				if (DefinitionsEqual(definition, candidate))
					return true;
			}

			return false;
		}
		finally
		{
			_live.ExitRead();
		}
	}

	internal bool ContainsDefinitionMatching(LorrovexSecondaryIndexDefinitionWire candidate)
	{
		ArgumentNullException.ThrowIfNull(candidate);
		_throwIfDisposed();
		_live.EnterRead();
		try
		{
			// Stricter than ContainsExtendedDefinition: the partial-filter field and canonical
			// value must also agree, with null and empty treated as equal.
			foreach (var definition in State.SecondaryIndexDefinitions)
			{
				if (!DefinitionsEqual(definition, candidate))
					continue;
				if (!string.Equals(
						definition.PartialEqualField ?? string.Empty,
						candidate.PartialEqualField ?? string.Empty,
						StringComparison.Ordinal))
					continue;
				if (!string.Equals(
						definition.PartialEqualCanonical ?? string.Empty,
						candidate.PartialEqualCanonical ?? string.Empty,
						StringComparison.Ordinal))
					continue;
				return true;
			}

			return false;
		}
		finally
		{
			_live.ExitRead();
		}
	}

	/// <summary>
	/// Null Kind and SortFieldName compare equal to empty. Partial-filter fields are not part of
	/// this comparison.
	/// </summary>
	internal static bool DefinitionsEqual(
		LorrovexSecondaryIndexDefinitionWire a,
		LorrovexSecondaryIndexDefinitionWire b) =>
		string.Equals(a.CollectionName, b.CollectionName, StringComparison.Ordinal) &&
		string.Equals(a.FieldName, b.FieldName, StringComparison.Ordinal) &&
		string.Equals(a.Kind ?? string.Empty, b.Kind ?? string.Empty, StringComparison.Ordinal) &&
		string.Equals(a.SortFieldName ?? string.Empty, b.SortFieldName ?? string.Empty, StringComparison.Ordinal) &&
		a.SortDescending == b.SortDescending;

	internal void EnsureVacantIndexesRebuilt(
		DallaBex.IO.IFileAccessPort files,
		string path,
		Action throwIfBackupQuiesced)
	{
		// A cheap check under the read lock lets the common case return without the dispose and
		// backup checks or a write lock.
		if (!HasVacantEqualityIndexUnlocked())
			return;

		_throwIfDisposed();
		throwIfBackupQuiesced();
		_live.EnterWrite();
		try
		{
			// Checked again under the write lock, because the state may have changed between
			// releasing the read lock and acquiring the write lock.
			if (!LorrovexIndexCatalogSidecar.HasVacantEqualityIndexForPopulatedCollection(_live.State))
				return;

			// Rebuilds every index, not only the vacant one, then writes the index sidecar with
			// durable set to false.
			_live.State.RebuildAllIndexes();
			LorrovexIndexCatalogSidecar.TryPersistIndexes(files, path, _live.State, durable: false);
		}
		finally
		{
			_live.ExitWrite();
		}
	}

	internal bool HasVacantEqualityIndexUnlocked()
	{
		// Takes the read lock itself; a caller must not already hold the write lock unless _live
		// allows that re-entry.
		_live.EnterRead();
		try
		{
			return LorrovexIndexCatalogSidecar.HasVacantEqualityIndexForPopulatedCollection(_live.State);
		}
		finally
		{
			_live.ExitRead();
		}
	}

	private static long SumCells(LorrovexStoredDocument?[] cells, string sumFieldName)
	{
		// Below 64 cells the sum runs inline. Otherwise each cell is parsed in parallel into its
		// own slot, and the slots are added in order afterwards.
		if (cells.Length < 64)
		{
			long small = 0;
			for (var i = 0; i < cells.Length; i++)
				small = AddCellInt64(cells[i], sumFieldName, small);
			return small;
		}

		var parts = new long[cells.Length];
		Parallel.For(
			0,
			cells.Length,
			new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
			i => parts[i] = AddCellInt64(cells[i], sumFieldName, 0));

		long sum = 0;
		// Checked addition throws OverflowException if the total leaves the Int64 range, rather
		// than wrapping.
		for (var i = 0; i < parts.Length; i++)
			sum = checked(sum + parts[i]);
		return sum;
	}

	private static long AddCellInt64(LorrovexStoredDocument? stored, string sumFieldName, long sum)
	{
		// Null cells and fields that do not parse as Int64 leave the running sum unchanged.
		// Example: values 3, missing and 4 give 7.
		if (stored is null)
			return sum;
		if (!LorrovexUtf8JsonFieldAccess.TryReadInt64(stored.Utf8Payload, sumFieldName, out var value))
			return sum;
		return checked(sum + value);
	}

	private static long AddInt64Field(
		LorrovexPublishedReadSnapshot snap,
		string collectionName,
		string id,
		string sumFieldName,
		long sum) =>
		AddCellInt64(snap.TryGetDocument(collectionName, id), sumFieldName, sum);
}
