/*
 * Keeps one workflow state snapshot per tenant and instance in the "mwf_snapshots" collection,
 * storing the revision and the state text. SaveAsync overwrites whatever is stored without
 * comparing revisions, so the most recent save wins even if its revision is lower.
 * TryLoadLatestAsync returns a successful null when nothing has been saved yet, which lets callers
 * tell "no snapshot" apart from a failure.
 */
using System.IO;
using System.Text.Json;
using DallaBex;
using Robotico.Result;

namespace BriveRel.Persistence.DallaBex;

public sealed class DallaBexWorkflowSnapshotStore : IWorkflowSnapshotStore
{
    public const string SnapshotsCollectionName = "mwf_snapshots";

    private readonly ILorrovexDatabase _database;
    private readonly System.Threading.Lock _writeLock = new();

    public DallaBexWorkflowSnapshotStore(ILorrovexDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        _database = database;
    }

    public Task<Result> SaveAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        long revision,
        string stateJson,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stateJson);
        cancellationToken.ThrowIfCancellationRequested();

        // The lock keeps the existence check and the insert-or-replace choice together for callers
        // sharing this instance.
        using (_writeLock.EnterScope())
        {
            var coll = _database.GetCollection(SnapshotsCollectionName);
            var docId = DocumentId(tenantId, instanceId);
            var utf8 = BuildSnapshotDocumentUtf8(revision, stateJson);
            if (coll.TryGetById(docId) is null)
                coll.InsertUtf8(docId, utf8);
            else
                coll.ReplaceUtf8(docId, utf8);
        }

        return Task.FromResult(Result.Success());
    }

    /// <summary>
    /// Reads without the lock. An absent document gives Success(null), not an error.
    /// </summary>
    public Task<Result<WorkflowSnapshotRecord?>> TryLoadLatestAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var coll = _database.GetCollection(SnapshotsCollectionName);
        var docId = DocumentId(tenantId, instanceId);
        var doc = coll.TryGetById(docId);
        if (doc is null)
            return Task.FromResult(Result.Success<WorkflowSnapshotRecord?>(null));

        var root = doc.Value;
        // No try/catch is used here, so a missing or non-numeric "revision" raises an exception to
        // the caller instead of returning an error result.
        var revision = root.GetProperty("revision").GetInt64();
        var state = root.GetProperty("stateJson").GetString() ?? string.Empty;
        return Task.FromResult(
            Result.Success<WorkflowSnapshotRecord?>(new WorkflowSnapshotRecord(revision, state)));
    }

    /// <summary>
    /// Has no task part, so each instance holds a single snapshot, for example "t1|w9".
    /// </summary>
    internal static string DocumentId(TenantId tenantId, WorkflowInstanceId instanceId) =>
        $"{tenantId.Value}|{instanceId.Value}";

    private static byte[] BuildSnapshotDocumentUtf8(long revision, string stateJson)
    {
        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            writer.WriteNumber("revision", revision);
            // stateJson is written as a JSON string value, so its content is escaped rather than
            // nested as an object, and GetString returns the original text.
            writer.WriteString("stateJson", stateJson);
            writer.WriteEndObject();
        }

        // Runs after the writer's using block has ended, so the flushed bytes are all in the
        // stream.
        return ms.ToArray();
    }
}
