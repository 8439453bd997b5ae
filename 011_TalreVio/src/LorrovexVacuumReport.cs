namespace TalreVio;

/// <summary>Result of <see cref="LorrovexTable.Vacuum"/>.</summary>
public readonly record struct LorrovexVacuumReport(int RowsRemoved);
