/*
 * Opens the database file at a path, creating it when absent, and builds the event, definition,
 * instance, task and snapshot stores over that single database handle. They are returned together
 * in a named tuple alongside the database. The options overload checks for null and delegates to
 * the path overload.
 */
using DallaBex;

namespace BriveRel.Persistence.DallaBex;

public static class DallaBexPersistenceFactory
{
    public static (
        ILorrovexDatabase Database,
        DallaBexEventStore EventStore,
        DallaBexDefinitionStore DefinitionStore,
        DallaBexInstanceStore InstanceStore,
        DallaBexTaskStore TaskStore,
        DallaBexWorkflowSnapshotStore SnapshotStore)
        OpenOrCreate(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // CreateIfNotExists makes a missing file get created rather than failing the open.
        var database = LorrovexDatabaseFactory.OpenOrCreate(new LorrovexOpenOptions
        {
            DatabaseFilePath = path,
            CreateIfNotExists = true
        });
        // Every returned store wraps this same database object, so they all read and write the
        // same file.
        return (
            database,
            new DallaBexEventStore(database),
            new DallaBexDefinitionStore(database),
            new DallaBexInstanceStore(database),
            new DallaBexTaskStore(database),
            new DallaBexWorkflowSnapshotStore(database));
    }

    public static (
        ILorrovexDatabase Database,
        DallaBexEventStore EventStore,
        DallaBexDefinitionStore DefinitionStore,
        DallaBexInstanceStore InstanceStore,
        DallaBexTaskStore TaskStore,
        DallaBexWorkflowSnapshotStore SnapshotStore)
        OpenOrCreate(DallaBexPersistenceOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return OpenOrCreate(options.DatabasePath);
    }
}
