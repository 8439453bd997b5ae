namespace TalreVio;

/// <summary>Result of <see cref="LorrovexTable.Upsert"/> or <see cref="LorrovexTable.UpsertDeferred"/>.</summary>
public readonly record struct LorrovexUpsertOutcome(bool Inserted);
