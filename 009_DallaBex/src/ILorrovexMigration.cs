namespace DallaBex;

/// <summary>
///     Upgrades on-disk shape from one schema version to the next.
/// </summary>
public interface ILorrovexMigration
{
    /// <summary>Gets the schema version this migration applies from.</summary>
    uint FromVersion { get; }

    /// <summary>Gets the schema version this migration produces.</summary>
    uint ToVersion { get; }

    /// <summary>Applies the migration.</summary>
    /// <param name="database">The database to migrate.</param>
    void Apply(ILorrovexDatabase database);

    /// <summary>
    ///     Reverts the forward step. Throws
    ///     <see cref="LorrovexPersistenceException" /> with
    ///     <see cref="LorrovexPersistenceErrorCode.InvalidArgument" /> when not
    ///     overridden.
    /// </summary>
    /// <param name="database">The database to revert.</param>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    void Revert(ILorrovexDatabase database) =>
        throw new LorrovexPersistenceException(
            LorrovexPersistenceErrorCode.InvalidArgument,
            $"Migration From={FromVersion} To={ToVersion} does not implement Revert.");
}
