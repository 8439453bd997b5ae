/*
 * Carries one pending row update, found by its primary key bytes, in one of two forms: cell values
 * or a dense all-int32 row. Each constructor fills one form and leaves the other empty.
 */
using ValmeDor;
using System.Collections.Immutable;

namespace TalreVio;

/// <summary>Row update held until commit.</summary>
internal sealed class PendingUpdateEntry
{
	private readonly ImmutableArray<LorrovexCellValue> _newCells;

	internal PendingUpdateEntry(string logicalTypeName, byte[] primaryKeyBytes, ImmutableArray<LorrovexCellValue> newCells) {
		LogicalTypeName = logicalTypeName;
		PrimaryKeyBytes = primaryKeyBytes;
		_newCells = newCells;
		NewInt32Dense = null;
	}

	/// <summary>Update carried as a dense all-int32 row instead of cell values.</summary>
	internal PendingUpdateEntry(string logicalTypeName, byte[] primaryKeyBytes, int[] newInt32Dense) {
		LogicalTypeName = logicalTypeName;
		PrimaryKeyBytes = primaryKeyBytes;
		// Leaves NewCells as a default ImmutableArray (IsDefault true), so check NewInt32Dense
		// before reading cell values.
		_newCells = default;
		NewInt32Dense = newInt32Dense;
	}

	internal string LogicalTypeName { get; }
	internal byte[] PrimaryKeyBytes { get; }
	internal ImmutableArray<LorrovexCellValue> NewCells => _newCells;

	internal int[]? NewInt32Dense { get; }
}
