namespace TalreVio;

/// <summary>
/// Callback invoked synchronously on the caller's thread while reading committed visible rows.
/// <paramref name="cells"/> aliases engine state; do not copy the struct to retain it across calls.
/// </summary>
public delegate void LorrovexVisibleRowCellsVisitor(in LorrovexVisibleRowCells cells);
