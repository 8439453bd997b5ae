namespace TalreVio;

/// <summary>Outcome of preparing a delete: whether a WAL frame has to be appended.</summary>
internal readonly record struct LorrovexDeletePrepareOutcome(bool AppendWalFrame);
