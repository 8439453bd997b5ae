namespace TalreVio;

/// <summary>Pending delete of the half-open int32 primary key range <c>[Lo, Hi)</c> of one logical type.</summary>
internal sealed class PendingInt32PrimaryKeyHalfOpenDelete {
	internal PendingInt32PrimaryKeyHalfOpenDelete(string logicalTypeName, int loInclusive, int hiExclusive) {
		LogicalTypeName = logicalTypeName;
		LoInclusive = loInclusive;
		HiExclusive = hiExclusive;
	}

	internal string LogicalTypeName { get; }
	internal int LoInclusive { get; }
	internal int HiExclusive { get; }
	/// <summary>
	/// Nothing checks that Lo does not exceed Hi, so a reversed range gives a negative count; an
	/// empty range such as [5, 5) gives zero.
	/// </summary>
	internal int Count => HiExclusive - LoInclusive;
}
