namespace TalreVio;

/// <summary>Logical type, <see cref="ColCount" />, and a mutable flat <c>int[]</c> buffer (<see cref="RowCount" /> rows); <see cref="PendingInt32UpdateBatch.AppendRow" /> grows it across serial calls in one transaction.</summary>
internal sealed class PendingInt32UpdateBatch {
	internal PendingInt32UpdateBatch(string logicalTypeName, int[] flat, int colCount, int rowCount) {
		LogicalTypeName = logicalTypeName;
		Flat = flat;
		ColCount = colCount;
		RowCount = rowCount;
	}

	internal string LogicalTypeName { get; }
	/// <summary>Row-major values, <see cref="ColCount" /> per row; replaced by a new array of exactly <see cref="RowCount" />*<see cref="ColCount" /> values on each <see cref="AppendRow" />.</summary>
	internal int[] Flat { get; private set; }
	internal int ColCount { get; }
	internal int RowCount { get; private set; }

	/// <summary>
	/// Each call copies the whole buffer into a fresh array one row larger, so n appends copy O(n²)
	/// values in total.
	/// </summary>
	internal void AppendRow(ReadOnlySpan<int> row) {
		// The width check comes before any copy, so a rejected row leaves Flat and RowCount
		// unchanged.
		if (row.Length != ColCount) {
			throw new ArgumentException("Cell count mismatch.", nameof(row));
		}
		var newRowCount = RowCount + 1;
		// Skipping zero-fill is fine here because the old rows and the new row together overwrite
		// every slot.
		var newFlat = GC.AllocateUninitializedArray<int>(newRowCount * ColCount);
		Flat.AsSpan().CopyTo(newFlat);
		// The new row goes at offset RowCount*ColCount, e.g. the fourth row of a 5-column batch
		// starts at index 15.
		row.CopyTo(newFlat.AsSpan(RowCount * ColCount, ColCount));
		// Flat is swapped before RowCount changes, so Flat.Length always equals RowCount*ColCount
		// between calls.
		Flat = newFlat;
		RowCount = newRowCount;
	}
}
