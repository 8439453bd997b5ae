/*
 * Keeps workflow task records as JSON documents in the "mwf_tasks" collection, one per tenant,
 * instance and task, keyed by a pipe-joined id. UpsertAsync and ClaimAsync read the stored
 * document, work out its next version and write it back while holding this instance's lock, so two
 * writes through the same store cannot both read the same version. GetAsync reads without the
 * lock. Every document goes out through BuildTaskDocumentUtf8 and comes back through
 * TryParseTaskDocument, so the two must agree on property names. The work is synchronous, and
 * results are handed back as already-completed tasks.
 */
using System.IO;
using System.Text.Json;
using DallaBex;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Persistence.DallaBex;

public sealed class DallaBexTaskStore : ITaskStore
{
    public const string TasksCollectionName = "mwf_tasks";

    private readonly ILorrovexDatabase _database;
    /// <summary>
    /// Wraps the read, version computation and write in UpsertAsync and ClaimAsync so that they
    /// happen as one step for callers sharing this instance.
    /// </summary>
    private readonly System.Threading.Lock _writeLock = new();

    public DallaBexTaskStore(ILorrovexDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        _database = database;
    }

    /// <summary>
    /// The caller's Version is ignored. A new document starts at 0, and an existing one gets its
    /// stored version plus 1. For example, a stored version of 3 is written back as 4.
    /// </summary>
    public Task<Result> UpsertAsync(WorkflowTaskRecord task, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(task);
        cancellationToken.ThrowIfCancellationRequested();

        using (_writeLock.EnterScope())
        {
            var coll = _database.GetCollection(TasksCollectionName);
            var docId = DocumentId(task.TenantId, task.InstanceId, task.TaskId);
            var existing = coll.TryGetById(docId);
            long nextVer;
            if (existing is null)
                nextVer = 0;
            else
            {
                // A stored document with no "version" property counts as version 0, so its
                // replacement becomes 1. A version that cannot be read stops the upsert before
                // anything is written.
                var verParse = TryParseVersion(existing.Value);
                if (verParse.IsError(out var verErr))
                    return Task.FromResult(Result.Error(verErr));
                nextVer = verParse.GetValue() + 1;
            }

            var stored = task with { Version = nextVer };
            var utf8 = BuildTaskDocumentUtf8(stored);
            // Insert and replace are chosen from the same lookup made under the lock, so the
            // document cannot appear or vanish in between through this store.
            if (existing is null)
                coll.InsertUtf8(docId, utf8);
            else
                coll.ReplaceUtf8(docId, utf8);
        }

        return Task.FromResult(Result.Success());
    }

    public Task<Result<WorkflowTaskRecord>> GetAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        string taskId,
        CancellationToken cancellationToken = default)
    {
        // Reads without the write lock, so it may see a document just before or just after a
        // concurrent write.
        cancellationToken.ThrowIfCancellationRequested();

        var coll = _database.GetCollection(TasksCollectionName);
        var docId = DocumentId(tenantId, instanceId, taskId);
        var doc = coll.TryGetById(docId);
        if (doc is null)
        {
            return Task.FromResult(
                Result.Error<WorkflowTaskRecord>(
                    new SimpleError(
                        $"Task {taskId} not found for instance {instanceId}.",
                        "MWF_INSTANCE_NOT_FOUND",
                        ErrorSeverity.Error)));
        }

        return Task.FromResult(TryParseTaskDocument(doc.Value));
    }

    /// <summary>
    /// Optimistic claim: it succeeds only when the stored version equals expectedVersion and the
    /// task is still Pending. Checks run in the order existence, parse, version, status, so a stale
    /// version is reported before a non-pending status.
    /// </summary>
    public Task<Result> ClaimAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        string taskId,
        string assignee,
        long expectedVersion,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskId);
        ArgumentException.ThrowIfNullOrWhiteSpace(assignee);
        cancellationToken.ThrowIfCancellationRequested();

        using (_writeLock.EnterScope())
        {
            var coll = _database.GetCollection(TasksCollectionName);
            var docId = DocumentId(tenantId, instanceId, taskId);
            var doc = coll.TryGetById(docId);
            if (doc is null)
            {
                return Task.FromResult(
                    Result.Error(
                        new SimpleError(
                            $"Task {taskId} not found for instance {instanceId}.",
                            "MWF_INSTANCE_NOT_FOUND",
                            ErrorSeverity.Error)));
            }

            var parsed = TryParseTaskDocument(doc.Value);
            if (parsed.IsError(out var parseErr))
                return Task.FromResult(Result.Error(parseErr));

            var cur = parsed.GetValue();
            if (cur.Version != expectedVersion)
            {
                return Task.FromResult(
                    Result.Error(
                        new SimpleError(
                            $"Task {taskId} revision conflict: expected {expectedVersion}, actual {cur.Version}.",
                            "MWF_REVISION_CONFLICT",
                            ErrorSeverity.Error)));
            }

            if (cur.Status != WorkflowTaskStatus.Pending)
            {
                return Task.FromResult(
                    Result.Error(
                        new SimpleError(
                            $"Task {taskId} is not pending.",
                            "MWF_INTERPRETER_INVARIANT",
                            ErrorSeverity.Error)));
            }

            // Example: expectedVersion 2, stored version 2 and status Pending give a document that
            // is Claimed, has the new assignee and has version 3. A second claimant still passing
            // 2 then gets MWF_REVISION_CONFLICT.
            var next = cur with
            {
                Assignee = assignee,
                Status = WorkflowTaskStatus.Claimed,
                Version = cur.Version + 1,
            };
            var utf8 = BuildTaskDocumentUtf8(next);
            coll.ReplaceUtf8(docId, utf8);
        }

        return Task.FromResult(Result.Success());
    }

    /// <summary>
    /// Joins the three parts with '|', for example tenant "t1", instance "w9" and task "a" give
    /// "t1|w9|a". GetAsync, UpsertAsync and ClaimAsync all build the id here, so they address the
    /// same document.
    /// </summary>
    internal static string DocumentId(TenantId tenantId, WorkflowInstanceId instanceId, string taskId) =>
        $"{tenantId.Value}|{instanceId.Value}|{taskId}";

    private static byte[] BuildTaskDocumentUtf8(WorkflowTaskRecord task)
    {
        using var ms = new MemoryStream();
        // The writer is disposed before ms.ToArray() so its buffered output is flushed into the
        // stream. Reading the stream inside the block could return an incomplete document.
        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            writer.WriteString("tenantId", task.TenantId.Value);
            writer.WriteString("instanceId", task.InstanceId.Value);
            writer.WriteString("taskId", task.TaskId);
            writer.WriteString("taskName", task.TaskName);
            // A null assignee is left out entirely, and TryParseTaskDocument reads a missing
            // "assignee" back as null.
            if (task.Assignee is not null)
                writer.WriteString("assignee", task.Assignee);
            // The status is stored as the enum member's name, which is what Enum.Parse expects
            // when reading it back.
            writer.WriteString("status", task.Status.ToString());
            writer.WriteNumber("version", task.Version);
            writer.WriteEndObject();
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Turns the listed JSON, missing-key, argument and format exceptions into an MWF_UNKNOWN_EVENT
    /// error result instead of throwing. A missing required property fails through GetProperty's
    /// KeyNotFoundException, and an unknown status name fails through Enum.Parse's
    /// ArgumentException.
    /// </summary>
    private static Result<WorkflowTaskRecord> TryParseTaskDocument(JsonElement document)
    {
        try
        {
            var tenant = new TenantId(document.GetProperty("tenantId").GetString() ?? string.Empty);
            var instance = new WorkflowInstanceId(document.GetProperty("instanceId").GetString() ?? string.Empty);
            var taskId = document.GetProperty("taskId").GetString() ?? string.Empty;
            var taskName = document.GetProperty("taskName").GetString() ?? string.Empty;
            var assignee = document.TryGetProperty("assignee", out var assignObj) ? assignObj.GetString() : null;
            var statusObj = document.GetProperty("status");
            // A JSON null status falls back to Pending, but an absent "status" property is treated
            // as corruption.
            var status = Enum.Parse<WorkflowTaskStatus>(statusObj.GetString() ?? "Pending");
            var verParse = TryParseVersion(document);
            if (verParse.IsError(out var verErr))
                return Result.Error<WorkflowTaskRecord>(verErr);
            var version = verParse.GetValue();
            return Result.Success(
                new WorkflowTaskRecord(tenant, instance, taskId, taskName, assignee, status, version));
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or ArgumentException or FormatException)
        {
            return Result.Error<WorkflowTaskRecord>(
                new SimpleError($"Task document JSON is corrupt: {ex.Message}", "MWF_UNKNOWN_EVENT",
                    ErrorSeverity.Error));
        }
    }

    /// <summary>
    /// Shared by UpsertAsync and TryParseTaskDocument. A missing "version" gives 0. A non-numeric
    /// value, or one outside the range of long, comes back as an error result.
    /// </summary>
    private static Result<long> TryParseVersion(JsonElement document)
    {
        try
        {
            return Result.Success(document.TryGetProperty("version", out var verEl) ? verEl.GetInt64() : 0L);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return Result.Error<long>(
                new SimpleError($"Task version JSON is corrupt: {ex.Message}", "MWF_UNKNOWN_EVENT",
                    ErrorSeverity.Error));
        }
    }
}
