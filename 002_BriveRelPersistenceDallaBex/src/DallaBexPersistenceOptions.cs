/*
 * Carries the database file path given to DallaBexPersistenceFactory.OpenOrCreate.
 */
namespace BriveRel.Persistence.DallaBex;

public sealed record DallaBexPersistenceOptions(string DatabasePath);
