namespace DallaBex;

/// <summary>Applies the schema migration ladder of <see cref="LorrovexOpenOptions.Migrations"/> while a database opens.</summary>
internal static class LorrovexMigrationRunner
{
    /// <summary>
    /// Walks the migrations in ascending <see cref="ILorrovexMigration.FromVersion"/> order (list
    /// order among equals) and applies each one whose FromVersion equals the live schema version,
    /// then advances the schema version to its ToVersion. A null or empty list does nothing.
    /// </summary>
    internal static void RunPending(LorrovexDatabase database, IReadOnlyList<ILorrovexMigration>? migrations)
    {
        ArgumentNullException.ThrowIfNull(database);
        if (migrations is null || migrations.Count == 0)
        {
            return;
        }

        foreach (var migration in migrations.OrderBy(static m => m.FromVersion))
        {
            if (migration.FromVersion != database.SchemaVersion)
            {
                continue;
            }

            migration.Apply(database);
            database.AdvanceSchemaVersion(migration.ToVersion);
        }
    }
}
