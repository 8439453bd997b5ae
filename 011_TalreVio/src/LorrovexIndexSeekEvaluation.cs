/*
 * Filters the visible rows of one logical type by equality bindings and an optional half-open
 * trailing range, either by matching a declared secondary index or, when the spec opts in, by a
 * plain scan. The index path validates the spec and takes the first declared index whose leading
 * fields match the equality prefix. It maps bindings and every index field to cell positions, then
 * filters rows and orders them by the full composite key. With MaxRows set it keeps a bounded
 * buffer sorted by binary-search insertion; without it, it sorts all matches once at the end. The
 * scan path skips index resolution and ordering, returning matches in input order and stopping at
 * the cap.
 */
using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;
using TalreVio.Index;
using ValmeDor;

namespace TalreVio;

/// <summary>
/// Projects prefix-bound and bounded single-column seek predicates (v1.2 / v1.3).
/// </summary>
internal static class LorrovexIndexSeekEvaluation
{
    /// <summary>
    /// Validation runs in a fixed order: empty prefix, negative cap, known ordinals, index
    /// resolution, binding types, trailing range, then segment building. Binding and range checks
    /// come after resolution because they depend on whether the index field at each position
    /// carries a JSON path.
    /// </summary>
    internal static Result<IReadOnlyList<LorrovexRowRecord>> TryEvaluateSeek(
        LorrovexTypeDescriptor table,
        IEnumerable<LorrovexRowRecord> visibleRowsForType,
        LorrovexIndexSeekSpec seek)
    {
        // IsDefault is tested first because reading Length on a default ImmutableArray throws.
        if (seek.EqualityPrefix.IsDefault || seek.EqualityPrefix.Length == 0)
            return Result.Error<IReadOnlyList<LorrovexRowRecord>>(
                new SimpleError(
                    "Index seek requires at least one equality binding.",
                    "MDB_INDEX_SEEK",
                    ErrorSeverity.Critical));

        // Zero passes this check and is answered later with an empty list, without enumerating any
        // rows.
        if (seek.MaxRows is { } bound && bound < 0)
            return Result.Error<IReadOnlyList<LorrovexRowRecord>>(
                new SimpleError("MaxRows must not be negative.", "MDB_ARG", ErrorSeverity.Critical));

        Result schemaOrd = TryValidateSeekFieldOrdinals(table, seek);
        if (schemaOrd.IsError(out IError? ordErr))
            return Result.Error<IReadOnlyList<LorrovexRowRecord>>(ordErr);

        // The out index is non-null whenever this returns true, which the later null-forgiving
        // uses rely on.
        if (!TryResolveMatchingIndex(table, seek, out LorrovexIndexDescriptor? index))
            return Result.Error<IReadOnlyList<LorrovexRowRecord>>(
                new SimpleError(
                    "No declared secondary index matches the equality prefix.",
                    "MDB_INDEX_SEEK",
                    ErrorSeverity.Critical));

        Result bindingTypes = TryValidateSeekBindings(table, index!, seek);
        if (bindingTypes.IsError(out IError? bindErr))
            return Result.Error<IReadOnlyList<LorrovexRowRecord>>(bindErr);

        Result trailingValidation = TryValidateTrailingRange(table, index!, seek);
        if (trailingValidation.IsError(out IError? trailingErr))
            return Result.Error<IReadOnlyList<LorrovexRowRecord>>(trailingErr);

        // Each binding becomes a cell position plus expected value, keeping the binding's own JSON
        // path for key extraction.
        Result<ImmutableArray<EqualityBindingSegment>> equalityBuild =
            TryBuildEqualitySegments(table, seek.EqualityPrefix);
        if (!equalityBuild.IsSuccess(out ImmutableArray<EqualityBindingSegment> equalitySegments,
                out IError? equalityErr))
            return Result.Error<IReadOnlyList<LorrovexRowRecord>>(equalityErr);

        // Segments cover every index field, not just the prefix, so fields after the equality and
        // range keys still act as tie-breakers in the ordering.
        Result<ImmutableArray<ComparableIndexSegment>> segBuild =
            TryBuildComparableSegments(table, index!);
        if (!segBuild.IsSuccess(out ImmutableArray<ComparableIndexSegment> segments, out IError? buildErr))
            return Result.Error<IReadOnlyList<LorrovexRowRecord>>(buildErr);

        int? cap = seek.MaxRows;
        // Capacity is preallocated only for a positive cap; an uncapped seek grows the list as
        // rows match.
        List<LorrovexRowRecord> topRows = cap is { } c && c > 0
            ? new List<LorrovexRowRecord>(c)
            : new List<LorrovexRowRecord>();

        if (cap is 0)
            return Result.Success<IReadOnlyList<LorrovexRowRecord>>(topRows);

        // The index field right after the equality prefix is the one TryValidateTrailingRange
        // requires the range to target, so its JSON path tells MatchesTrailingRange to compare the
        // extracted key. It is null when the index has no further field, a case validation already
        // rejects whenever a range is present.
        string? trailingJsonPath = index!.Fields.Length > seek.EqualityPrefix.Length
            ? index.Fields[seek.EqualityPrefix.Length].JsonPath
            : null;

        foreach (LorrovexRowRecord row in visibleRowsForType)
        {
            if (!MatchesEqualitySegments(row.Cells, equalitySegments)
                || !MatchesTrailingRange(table, seek.TrailingRange, row.Cells, trailingJsonPath))
                continue;

            // A capped seek keeps the list sorted and never longer than the cap, so memory stays
            // bounded by the cap; an uncapped seek appends and defers ordering to one sort below.
            if (cap is { } boundedCap)
                InsertIntoCappedTopK(topRows, row, boundedCap, segments);
            else
                topRows.Add(row);
        }

        if (cap is null)
            topRows.Sort((left, right) => CompareRowsByFullIndexKey(segments, left, right));

        if (seek.MaxRows is { } trimAfter && trimAfter < topRows.Count)
            topRows.RemoveRange(trimAfter, topRows.Count - trimAfter);

        return Result.Success<IReadOnlyList<LorrovexRowRecord>>(topRows);
    }

    /// <summary>
    /// v1.2 full-scan projection of equality bindings and optional trailing range (explicit opt-in;
    /// no index required).
    /// </summary>
    internal static Result<IReadOnlyList<LorrovexRowRecord>> TryEvaluateAllowFullTableScan(
        LorrovexTypeDescriptor table,
        IEnumerable<LorrovexRowRecord> visibleRowsForType,
        LorrovexIndexSeekSpec seek)
    {
        // This path runs only when the spec explicitly opts in; without the flag the caller gets
        // MDB_INDEX_REQUIRED instead of a scan.
        if (!seek.AllowFullTableScan)
            return Result.Error<IReadOnlyList<LorrovexRowRecord>>(
                new SimpleError(
                    "Full-table seek filter requires AllowFullTableScan.",
                    "MDB_INDEX_REQUIRED",
                    ErrorSeverity.Critical));

        if (seek.EqualityPrefix.IsDefault || seek.EqualityPrefix.Length == 0)
            return Result.Error<IReadOnlyList<LorrovexRowRecord>>(
                new SimpleError(
                    "Index seek requires at least one equality binding.",
                    "MDB_INDEX_SEEK",
                    ErrorSeverity.Critical));

        if (seek.MaxRows is { } bound && bound < 0)
            return Result.Error<IReadOnlyList<LorrovexRowRecord>>(
                new SimpleError("MaxRows must not be negative.", "MDB_ARG", ErrorSeverity.Critical));

        // Only ordinals are checked on this path; neither binding-type nor trailing-range
        // validation is called, so a binding whose wire type differs from the stored cell simply
        // fails to match in MatchesEqualitySegments.
        Result schemaOrd = TryValidateSeekFieldOrdinals(table, seek);
        if (schemaOrd.IsError(out IError? ordErr))
            return Result.Error<IReadOnlyList<LorrovexRowRecord>>(ordErr);

        Result<ImmutableArray<EqualityBindingSegment>> equalityBuild =
            TryBuildEqualitySegments(table, seek.EqualityPrefix);
        if (!equalityBuild.IsSuccess(out ImmutableArray<EqualityBindingSegment> equalitySegments,
                out IError? equalityErr))
            return Result.Error<IReadOnlyList<LorrovexRowRecord>>(equalityErr);

        int? cap = seek.MaxRows;
        List<LorrovexRowRecord> rows = cap is { } c && c > 0
            ? new List<LorrovexRowRecord>(c)
            : new List<LorrovexRowRecord>();

        if (cap is 0)
            return Result.Success<IReadOnlyList<LorrovexRowRecord>>(rows);

        // Rows are kept in enumeration order with no sorting. With a cap of 2, enumeration stops
        // right after the second matching row, so later rows are never read.
        foreach (LorrovexRowRecord row in visibleRowsForType)
        {
            if (!MatchesEqualitySegments(row.Cells, equalitySegments)
                || !MatchesTrailingRange(table, seek.TrailingRange, row.Cells))
                continue;

            rows.Add(row);
            if (cap is { } boundedCap && rows.Count >= boundedCap)
                break;
        }

        return Result.Success<IReadOnlyList<LorrovexRowRecord>>(rows);
    }

    /// <summary>
    /// The first candidate in declaration order that passes the checks wins, even when a later
    /// index would also match. Candidates with default field arrays, or with fewer fields than
    /// there are bindings, are skipped.
    /// </summary>
    private static bool TryResolveMatchingIndex(
        LorrovexTypeDescriptor table,
        LorrovexIndexSeekSpec seek,
        out LorrovexIndexDescriptor? index)
    {
        index = null;
        if (table.Indexes.IsDefault || table.Indexes.IsEmpty)
            return false;

        int prefixLength = seek.EqualityPrefix.Length;

        foreach (LorrovexIndexDescriptor candidate in table.Indexes)
        {
            if (candidate.Fields.IsDefault)
                continue;

            // This length check guarantees that each binding position has a corresponding index
            // field, which TryValidateSeekBindings depends on when it indexes Fields by binding
            // position.
            if (candidate.Fields.Length < prefixLength)
                continue;

            if (LorrovexIndexKeyResolver.IndexPrefixMatchesSeek(candidate.Fields, seek.EqualityPrefix))
            {
                index = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Each binding's ordinal is found by linear search over the schema fields; the first binding
    /// with no matching field stops validation with MDB_FIELD_ORDINAL.
    /// </summary>
    private static Result TryValidateSeekFieldOrdinals(
        LorrovexTypeDescriptor table,
        LorrovexIndexSeekSpec seek)
    {
        foreach (LorrovexIndexEqualityBinding binding in seek.EqualityPrefix)
        {
            bool matchedField = false;
            for (int i = 0; i < table.Fields.Length; i++)
            {
                if (table.Fields[i].Ordinal != binding.FieldOrdinal)
                    continue;
                matchedField = true;
                break;
            }

            if (!matchedField)
                return Result.Error(
                    new SimpleError(
                        "Unknown field ordinal for logical type.",
                        "MDB_FIELD_ORDINAL",
                        ErrorSeverity.Critical));
        }

        return Result.Success();
    }

    /// <summary>
    /// Binding i is paired with index field i. JSON-path positions only need a scalar wire type,
    /// since the extracted value has no schema type. Plain positions are checked against the
    /// column's schema through the row-filter validator.
    /// </summary>
    private static Result TryValidateSeekBindings(
        LorrovexTypeDescriptor table,
        LorrovexIndexDescriptor index,
        LorrovexIndexSeekSpec seek)
    {
        for (int i = 0; i < seek.EqualityPrefix.Length; i++)
        {
            LorrovexIndexEqualityBinding binding = seek.EqualityPrefix[i];
            LorrovexIndexSortField segment = index.Fields[i];

            if (!string.IsNullOrEmpty(segment.JsonPath))
            {
                if (!IsExtractedJsonKeyWire(binding.Value.WireType))
                    return Result.Error(
                        new SimpleError(
                            "JSON-path seek keys must be a scalar (string, integer, double, or boolean).",
                            "MDB_INDEX_SEEK",
                            ErrorSeverity.Critical));

                continue;
            }

            Result bindingValid = LorrovexRowFilterMatch.TryValidateFilterAgainstSchema(
                table,
                new LorrovexRowFilterSpec(binding.FieldOrdinal, binding.Value));

            if (bindingValid.IsError(out IError? bindErr))
                return Result.Error(bindErr);
        }

        return Result.Success();
    }

    /// <summary>
    /// These five wire types are the only ones accepted as JSON-extracted keys or as bounds on a
    /// JSON-path range field.
    /// </summary>
    private static bool IsExtractedJsonKeyWire(ValmeDorType wire)
        => wire is ValmeDorType.Utf8String or ValmeDorType.Int32 or ValmeDorType.Int64 or ValmeDorType.Double or ValmeDorType.Boolean;

    /// <summary>
    /// When the key cannot be resolved the default cell value is returned, so the row still takes
    /// part in ordering instead of making the sort fail.
    /// </summary>
    private static LorrovexCellValue ResolveSegment(
        ImmutableArray<LorrovexCellValue> cells,
        in ComparableIndexSegment segment)
    {
        if (!LorrovexIndexKeyResolver.TryResolve(cells, segment.CellIndex, segment.JsonPath, out LorrovexCellValue value))
            return default;
        return value;
    }

    /// <summary>
    /// Segments are compared in index order and the first non-zero result decides. Example: index
    /// (A ascending, B descending), rows with A=1,B=5 and A=1,B=7: A ties, B gives -1 and is
    /// flipped to 1, so the B=7 row comes first.
    /// </summary>
    private static int CompareRowsByFullIndexKey(
        ImmutableArray<ComparableIndexSegment> segments,
        LorrovexRowRecord left,
        LorrovexRowRecord right)
    {
        foreach (ComparableIndexSegment segment in segments)
        {
            LorrovexCellValue leftCell = ResolveSegment(left.Cells, segment);
            LorrovexCellValue rightCell = ResolveSegment(right.Cells, segment);
            // Plain columns use the schema wire type. A JSON-path key can differ in type from row
            // to row, so the left cell's own type is used, and any mismatch is resolved by
            // CompareMismatchedWires.
            ValmeDorType wireForNulls = string.IsNullOrEmpty(segment.JsonPath) ? segment.WireType : leftCell.WireType;

            int cmp = CompareNullableSegment(wireForNulls, leftCell, rightCell);
            if (segment.Direction == LorrovexIndexSortDirection.Descending)
                cmp = -cmp;
            if (cmp != 0)
                return cmp;
        }

        return 0;
    }

    private static Result<ImmutableArray<ComparableIndexSegment>> TryBuildComparableSegments(
        LorrovexTypeDescriptor table,
        LorrovexIndexDescriptor index)
    {
        // Maps each schema ordinal to its cell position and schema wire type; if an ordinal
        // appears twice, the later field overwrites the earlier entry.
        var ordinalMap = new Dictionary<ushort, (int CellIndex, ValmeDorType WireType)>();
        for (int i = 0; i < table.Fields.Length; i++)
        {
            LorrovexFieldDescriptor field = table.Fields[i];
            ordinalMap[field.Ordinal] = (i, field.WireType);
        }

        ImmutableArray<ComparableIndexSegment>.Builder builder =
            ImmutableArray.CreateBuilder<ComparableIndexSegment>(index.Fields.Length);

        foreach (LorrovexIndexSortField field in index.Fields)
        {
            // The only failure is an index field whose ordinal is absent from the table schema.
            if (!ordinalMap.TryGetValue(field.FieldOrdinal, out (int CellIndex, ValmeDorType WireType) mapped))
                return Result.Error<ImmutableArray<ComparableIndexSegment>>(
                    new SimpleError(
                        "Declared secondary index references unknown field ordinal.",
                        "MDB_SCHEMA_INDEX",
                        ErrorSeverity.Critical));

            builder.Add(new ComparableIndexSegment(mapped.CellIndex, mapped.WireType, field.Direction, field.JsonPath));
        }

        // MoveToImmutable requires the count to equal the capacity. That holds because every index
        // field adds exactly one segment or returns early.
        return Result.Success<ImmutableArray<ComparableIndexSegment>>(builder.MoveToImmutable());
    }

    private static Result<ImmutableArray<EqualityBindingSegment>> TryBuildEqualitySegments(
        LorrovexTypeDescriptor table,
        ImmutableArray<LorrovexIndexEqualityBinding> equalityPrefix)
    {
        // Maps ordinal to cell position; a duplicate ordinal keeps the last position.
        var ordinalMap = new Dictionary<ushort, int>();
        for (int i = 0; i < table.Fields.Length; i++)
            ordinalMap[table.Fields[i].Ordinal] = i;

        ImmutableArray<EqualityBindingSegment>.Builder builder =
            ImmutableArray.CreateBuilder<EqualityBindingSegment>(equalityPrefix.Length);

        foreach (LorrovexIndexEqualityBinding binding in equalityPrefix)
        {
            if (!ordinalMap.TryGetValue(binding.FieldOrdinal, out int cellIndex))
                return Result.Error<ImmutableArray<EqualityBindingSegment>>(
                    new SimpleError(
                        "Index seek references unknown field ordinal.",
                        "MDB_SCHEMA_INDEX",
                        ErrorSeverity.Critical));

            builder.Add(new EqualityBindingSegment(cellIndex, binding.Value, binding.JsonPath));
        }

        return Result.Success<ImmutableArray<EqualityBindingSegment>>(builder.MoveToImmutable());
    }

    /// <summary>
    /// Bindings combine with AND: a row fails on the first key that cannot be resolved or is not
    /// equal.
    /// </summary>
    private static bool MatchesEqualitySegments(
        ImmutableArray<LorrovexCellValue> rowCells,
        ImmutableArray<EqualityBindingSegment> equalitySegments)
    {
        foreach ((int cellIndex, LorrovexCellValue value, string? jsonPath) in equalitySegments)
        {
            if (!LorrovexIndexKeyResolver.TryResolve(rowCells, cellIndex, jsonPath, out LorrovexCellValue cell))
                return false;
            // Equality uses LorrovexCellValue.Equals, so the wire type has to match as well as the
            // value.
            if (!cell.Equals(value))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Validates <see cref="LorrovexIndexSeekSpec.TrailingRange"/> against schema, index layout (the next index key after the equality prefix), and range bounds.
    /// </summary>
    internal static Result TryValidateTrailingRange(
        LorrovexTypeDescriptor table,
        LorrovexIndexDescriptor index,
        LorrovexIndexSeekSpec seek)
    {
        // An absent range is valid and leaves the seek to equality bindings alone.
        if (seek.TrailingRange is not { } range)
            return Result.Success();

        if (range.MinInclusive is null && range.MaxExclusive is null)
            return Result.Error(
                new SimpleError(
                    "Trailing range requires at least one bound.",
                    "MDB_INDEX_SEEK",
                    ErrorSeverity.Critical));

        int prefixLength = seek.EqualityPrefix.Length;
        // The range must sit on the index field immediately after the prefix. Example: index on
        // ordinals 3, 5, 8 with one equality binding: the range must target ordinal 5, and an
        // index of only one field is rejected.
        if (index.Fields.IsDefault || index.Fields.Length <= prefixLength)
            return Result.Error(
                new SimpleError(
                    "Trailing range requires a composite index field after the equality prefix.",
                    "MDB_INDEX_SEEK",
                    ErrorSeverity.Critical));

        if (index.Fields[prefixLength].FieldOrdinal != range.FieldOrdinal)
            return Result.Error(
                new SimpleError(
                    "Trailing range field must be the next index key after the equality prefix.",
                    "MDB_INDEX_SEEK",
                    ErrorSeverity.Critical));

        // A JSON-path range field only needs scalar bounds, while a plain column's bounds are
        // checked against its schema type.
        bool jsonPath = !string.IsNullOrEmpty(index.Fields[prefixLength].JsonPath);
        if (range.MinInclusive is { } minBound)
        {
            Result trailingBoundValid = jsonPath
                ? IsExtractedJsonKeyWire(minBound.WireType)
                    ? Result.Success()
                    : Result.Error(
                        new SimpleError(
                            "JSON-path range bounds must be scalars.",
                            "MDB_INDEX_SEEK",
                            ErrorSeverity.Critical))
                : LorrovexRowFilterMatch.TryValidateFilterAgainstSchema(
                    table,
                    new LorrovexRowFilterSpec(range.FieldOrdinal, minBound));
            if (trailingBoundValid.IsError(out IError? trailingBoundErr))
                return Result.Error(trailingBoundErr);
        }

        if (range.MaxExclusive is { } maxBound)
        {
            Result trailingBoundValid = jsonPath
                ? IsExtractedJsonKeyWire(maxBound.WireType)
                    ? Result.Success()
                    : Result.Error(
                        new SimpleError(
                            "JSON-path range bounds must be scalars.",
                            "MDB_INDEX_SEEK",
                            ErrorSeverity.Critical))
                : LorrovexRowFilterMatch.TryValidateFilterAgainstSchema(
                    table,
                    new LorrovexRowFilterSpec(range.FieldOrdinal, maxBound));
            if (trailingBoundValid.IsError(out IError? trailingBoundErr))
                return Result.Error(trailingBoundErr);
        }

        return Result.Success();
    }

    /// <summary>
    /// Half-open compare on the row cell for <see cref="LorrovexIndexRangeBound.FieldOrdinal"/>.
    /// When <paramref name="jsonPath"/> is set, compares the extracted JSON key instead of the raw cell.
    /// </summary>
    internal static bool MatchesTrailingRange(
        LorrovexTypeDescriptor table,
        LorrovexIndexRangeBound? trailingRange,
        ImmutableArray<LorrovexCellValue> rowCells,
        string? jsonPath = null)
    {
        // No range means every row passes.
        if (trailingRange is not { } range)
            return true;

        int cellIndex = -1;
        ValmeDorType wireType = default;
        // The range field's schema position and wire type are found by linear search; an ordinal
        // missing from the schema makes every row fail.
        for (int i = 0; i < table.Fields.Length; i++)
        {
            if (table.Fields[i].Ordinal != range.FieldOrdinal)
                continue;

            cellIndex = i;
            wireType = table.Fields[i].WireType;
            break;
        }

        if (cellIndex < 0)
            return false;

        LorrovexCellValue current;
        if (!string.IsNullOrEmpty(jsonPath))
        {
            if (!LorrovexIndexKeyResolver.TryResolve(rowCells, cellIndex, jsonPath, out current))
                return false;
            // For an extracted key, the value's own wire type drives the comparison; a null keeps
            // the schema type, since only the null rule applies then.
            wireType = current.IsNull ? wireType : current.WireType;
        }
        else
        {
            current = GetCellByFieldCellIndex(rowCells, cellIndex);
        }

        // The match is half-open: min at or below the value and the value below max. With min 10
        // and max 20, values 10 and 19 pass and 20 fails. A null cell ranks below any bound, so it
        // fails a min bound but passes a range with only a max.
        if (range.MinInclusive is { } min
            && CompareNullableSegment(wireType, current, min) < 0)
            return false;

        return range.MaxExclusive is not { } max
               || CompareNullableSegment(wireType, current, max) < 0;
    }

    /// <summary>
    /// An out-of-range position yields the default cell value instead of throwing.
    /// </summary>
    private static LorrovexCellValue GetCellByFieldCellIndex(
        ImmutableArray<LorrovexCellValue> cells,
        int cellIndex)
    {
        if (cellIndex < 0 || cellIndex >= cells.Length)
            return default;
        return cells[cellIndex];
    }

    private static int CompareNullableSegment(
        ValmeDorType wireType,
        in LorrovexCellValue a,
        in LorrovexCellValue b)
    {
        // Nulls rank below every non-null value; descending segments flip this afterwards in
        // CompareRowsByFullIndexKey.
        if (a.IsNull && b.IsNull)
            return 0;
        if (a.IsNull)
            return -1;
        if (b.IsNull)
            return 1;

        Result<int> cmp = LorrovexCellSort.TryCompareNonNullKey(wireType, in a, in b);
        // The comparison fails only when the two values have mismatched wire types, as keys taken
        // from one JSON path may; such a pair is ordered by CompareMismatchedWires.
        if (!cmp.IsSuccess(out int v, out _))
            return CompareMismatchedWires(in a, in b);

        return v;
    }

    /// <summary>
    /// Orders two non-null values of different wire types, as a JSON path yields Int32, Int64 or
    /// Double keys row by row: numbers by value, anything else by wire type with every number
    /// ranked as Int32, so the order stays total.
    /// </summary>
    internal static int CompareMismatchedWires(in LorrovexCellValue a, in LorrovexCellValue b)
    {
        // Both sides are widened to double, so Int32 5 against Double 4.5 compares 5.0 with 4.5
        // and returns 1. A number against a string compares the Int32 rank with the string's wire
        // type.
        bool aNumber = TryGetNumber(in a, out double x);
        bool bNumber = TryGetNumber(in b, out double y);
        if (aNumber && bNumber)
            return x.CompareTo(y);
        return (aNumber ? ValmeDorType.Int32 : a.WireType).CompareTo(bNumber ? ValmeDorType.Int32 : b.WireType);
    }

    private static bool TryGetNumber(in LorrovexCellValue cell, out double value)
    {
        // A non-numeric cell yields 0 here, but the false return keeps it from being treated as a
        // number.
        value = cell.WireType switch
        {
            ValmeDorType.Int32 => cell.GetInt32(),
            ValmeDorType.Int64 => cell.GetInt64(),
            ValmeDorType.Double => cell.GetDouble(),
            _ => 0,
        };
        return cell.WireType is ValmeDorType.Int32 or ValmeDorType.Int64 or ValmeDorType.Double;
    }

    /// <summary>
    /// Maintains at most <paramref name="cap"/> rows sorted by the full composite key (O(cap) memory).
    /// </summary>
    private static void InsertIntoCappedTopK(
        List<LorrovexRowRecord> topRows,
        LorrovexRowRecord candidate,
        int cap,
        ImmutableArray<ComparableIndexSegment> segments)
    {
        // The position is found first so that a full buffer can reject a candidate without
        // inserting it.
        int insertPos = FindInsertPosition(topRows, candidate, segments);

        if (topRows.Count < cap)
        {
            topRows.Insert(insertPos, candidate);
            return;
        }

        // A candidate that sorts after every kept row of a full buffer is dropped unchanged.
        if (insertPos >= cap)
            return;

        // Because FindInsertPosition places ties before equal keys, a tie with the last kept row
        // displaces it. Example: cap 2, buffer [key 1, key 2], new key 2 inserts at 1, and the old
        // key 2 row is removed from index 2.
        topRows.Insert(insertPos, candidate);
        topRows.RemoveAt(cap);
    }

    private static int FindInsertPosition(
        List<LorrovexRowRecord> sortedRows,
        LorrovexRowRecord candidate,
        ImmutableArray<ComparableIndexSegment> segments)
    {
        int low = 0;
        int high = sortedRows.Count;

        while (low < high)
        {
            // This is a lower-bound search: on ties it moves left, so the result is the first
            // position whose row is not less than the candidate.
            int mid = low + ((high - low) / 2);
            if (CompareRowsByFullIndexKey(segments, candidate, sortedRows[mid]) <= 0)
                high = mid;
            else
                low = mid + 1;
        }

        return low;
    }

    /// <summary>
    /// Holds one index field's schema cell position, schema wire type, sort direction and optional
    /// JSON path.
    /// </summary>
    private readonly record struct ComparableIndexSegment(
        int CellIndex,
        ValmeDorType WireType,
        LorrovexIndexSortDirection Direction,
        string? JsonPath);

    /// <summary>
    /// Holds one equality binding's cell position, expected value and optional JSON path.
    /// </summary>
    private readonly record struct EqualityBindingSegment(int CellIndex, LorrovexCellValue Value, string? JsonPath);
}
