/*
 * Opens or creates a single Lorrovex live database file and wraps it in the five TalreVio stores,
 * returning them all as one tuple inside a Result. Each entry point first normalizes the path to
 * end in ".lorrovex". TryCreate builds a new file from TalreVioSchema's types, TryOpen requires
 * the file to exist, and TryOpenOrCreate makes the parent directory and then picks between the
 * two. All three finish in FromDatabase, so every store in the tuple shares the same database
 * object.
 */
using TalreVio;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Persistence.TalreVio;

public static class TalreVioPersistenceFactory
{
    /// <summary>
    /// Creates a new file with the SlabV2 data layout and the schema types. Failures from the
    /// database factory come back as the Result error, while a null, empty or whitespace path
    /// throws instead.
    /// </summary>
    public static Result<(
        LorrovexLiveDatabase Database,
        TalreVioEventStore EventStore,
        TalreVioDefinitionStore DefinitionStore,
        TalreVioInstanceStore InstanceStore,
        TalreVioTaskStore TaskStore,
        TalreVioWorkflowSnapshotStore WorkflowSnapshotStore)> TryCreate(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Normalizing here means "wf" and "wf.lorrovex" both name the same file "wf.lorrovex"; the
        // suffix check ignores case.
        var normalizedPath = NormalizePath(path);
        var options = new LorrovexCreateLiveOptions(normalizedPath, TalreVioSchema.CreateSchemaTypes(), LorrovexDataLayoutKind.SlabV2);
        var open = LorrovexLiveDatabaseFactory.TryCreateLive(options);
        if (open.IsError(out var error))
        {
            return Result.Error<(
                LorrovexLiveDatabase Database,
                TalreVioEventStore EventStore,
                TalreVioDefinitionStore DefinitionStore,
                TalreVioInstanceStore InstanceStore,
                TalreVioTaskStore TaskStore,
                TalreVioWorkflowSnapshotStore WorkflowSnapshotStore)>(error!);
        }

        return Result.Success(FromDatabase(open.GetValue()));
    }

    public static Result<(
        LorrovexLiveDatabase Database,
        TalreVioEventStore EventStore,
        TalreVioDefinitionStore DefinitionStore,
        TalreVioInstanceStore InstanceStore,
        TalreVioTaskStore TaskStore,
        TalreVioWorkflowSnapshotStore WorkflowSnapshotStore)> TryOpen(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var normalizedPath = NormalizePath(path);
        // The existence check runs before opening, so a missing file yields MWF_STORE_NOT_FOUND
        // with the normalized path in the message, e.g. "wf" is reported as "wf.lorrovex".
        if (!File.Exists(normalizedPath))
        {
            return Result.Error<(
                LorrovexLiveDatabase Database,
                TalreVioEventStore EventStore,
                TalreVioDefinitionStore DefinitionStore,
                TalreVioInstanceStore InstanceStore,
                TalreVioTaskStore TaskStore,
                TalreVioWorkflowSnapshotStore WorkflowSnapshotStore)>(new SimpleError(
                $"TalreVio workflow store not found: {normalizedPath}",
                "MWF_STORE_NOT_FOUND"));
        }

        // Unlike TryCreate, no schema types or data layout are passed here, only the path.
        var options = new LorrovexLiveOpenOptions(normalizedPath);
        var open = LorrovexLiveDatabaseFactory.TryOpenLive(options);
        if (open.IsError(out var error))
        {
            return Result.Error<(
                LorrovexLiveDatabase Database,
                TalreVioEventStore EventStore,
                TalreVioDefinitionStore DefinitionStore,
                TalreVioInstanceStore InstanceStore,
                TalreVioTaskStore TaskStore,
                TalreVioWorkflowSnapshotStore WorkflowSnapshotStore)>(error!);
        }

        return Result.Success(FromDatabase(open.GetValue()));
    }

    public static Result<(
        LorrovexLiveDatabase Database,
        TalreVioEventStore EventStore,
        TalreVioDefinitionStore DefinitionStore,
        TalreVioInstanceStore InstanceStore,
        TalreVioTaskStore TaskStore,
        TalreVioWorkflowSnapshotStore WorkflowSnapshotStore)> TryOpenOrCreate(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var normalizedPath = NormalizePath(path);
        // For a bare name like "wf" the directory part is empty, so nothing is created and the
        // relative path resolves against the current directory.
        var directory = Path.GetDirectoryName(normalizedPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The path handed to TryOpen or TryCreate already ends in ".lorrovex", so their own
        // normalization leaves it unchanged.
        return File.Exists(normalizedPath)
            ? TryOpen(normalizedPath)
            : TryCreate(normalizedPath);
    }

    /// <summary>
    /// Builds one store of each kind over the given database without opening anything, so a caller
    /// can reuse a database it already holds; a null database throws.
    /// </summary>
    public static (
        LorrovexLiveDatabase Database,
        TalreVioEventStore EventStore,
        TalreVioDefinitionStore DefinitionStore,
        TalreVioInstanceStore InstanceStore,
        TalreVioTaskStore TaskStore,
        TalreVioWorkflowSnapshotStore WorkflowSnapshotStore) FromDatabase(LorrovexLiveDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        return (
            database,
            new TalreVioEventStore(database),
            new TalreVioDefinitionStore(database),
            new TalreVioInstanceStore(database),
            new TalreVioTaskStore(database),
            new TalreVioWorkflowSnapshotStore(database));
    }

    /// <summary>
    /// Appends the suffix only when it is missing: "data.LORROVEX" stays as it is, and "data"
    /// becomes "data.lorrovex".
    /// </summary>
    private static string NormalizePath(string path) =>
        path.EndsWith(".lorrovex", StringComparison.OrdinalIgnoreCase)
            ? path
            : path + ".lorrovex";
}
