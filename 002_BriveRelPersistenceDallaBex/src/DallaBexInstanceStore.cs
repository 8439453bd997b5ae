/*
 * Persists workflow instance headers as JSON documents keyed by tenant and instance. Each header
 * write also stores a separate owner document, keyed by instance id alone, that records the
 * tenant. UpsertAsync writes the header and then the owner record under _writeLock, while the read
 * methods take no lock. GetAsync consults the owner record only when no header exists for the
 * requested tenant, and passes what it finds to InstanceStoreTenantIsolation. The listing and
 * polling methods read every header document of every tenant, filter in memory, and fail as a
 * whole on the first document that does not parse.
 */
using System.Text;
using System.Text.Json;
using System.Threading;
using DallaBex;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Persistence.DallaBex;

public sealed class DallaBexInstanceStore : IInstanceStore
{
    public const string InstancesCollectionName = "mwf_instances";

    private readonly ILorrovexDatabase _database;
    /// <summary>
    /// Serializes upserts so that the existence check, the header write and the owner write of one
    /// call are not interleaved with another upsert through this object.
    /// </summary>
    private readonly Lock _writeLock = new();

    public DallaBexInstanceStore(ILorrovexDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        _database = database;
    }

    public Task<Result> UpsertAsync(WorkflowInstanceHeader header, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(header);
        cancellationToken.ThrowIfCancellationRequested();

        using (_writeLock.EnterScope())
        {
            var collection = _database.GetCollection(InstancesCollectionName);
            var id = DocumentId(header.TenantId, header.InstanceId);
            var utf8 = BuildHeaderDocumentUtf8(header);

            // The existence check picks insert for a new id and replace for an existing one.
            if (collection.TryGetById(id) is null)
                collection.InsertUtf8(id, utf8);
            else
                collection.ReplaceUtf8(id, utf8);

            // The owner document is keyed by instance id only. An upsert of the same instance id
            // under a different tenant therefore writes a second header document but replaces the
            // owner record with the newer tenant.
            PersistOwner(header.InstanceId, header.TenantId);
            return Task.FromResult(Result.Success());
        }
    }

    public Task<Result<WorkflowInstanceHeader>> GetAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var collection = _database.GetCollection(InstancesCollectionName);
        var id = DocumentId(tenantId, instanceId);
        var element = collection.TryGetById(id);
        if (element is null)
        {
            // A failed resolution becomes null. ForbiddenOrNotFound receives the tenant recorded
            // as owner, or null when there is none.
            TenantId? probeTenant = ResolveTenant(instanceId) is { } tenantResult
                && tenantResult.IsSuccess(out var resolved, out _)
                ? resolved
                : default(TenantId?);
            return Task.FromResult(InstanceStoreTenantIsolation.ForbiddenOrNotFound(tenantId, instanceId, probeTenant));
        }

        var parsed = TryParseHeaderDocument(element.Value);
        if (parsed.IsError(out var parseError))
            return Task.FromResult(Result.Error<WorkflowInstanceHeader>(parseError));

        var header = parsed.GetValue();
        // The document id already contains the requested tenant, so this catches a header whose
        // stored tenantId field differs from the tenant in its key.
        if (header.TenantId != tenantId)
        {
            return Task.FromResult(Result.Error<WorkflowInstanceHeader>(
                new SimpleError(
                    $"Instance {instanceId} belongs to tenant {header.TenantId}, not {tenantId}.",
                    "MWF_FORBIDDEN")));
        }

        return Task.FromResult(Result.Success(header));
    }

    public Task<Result<TenantId>> TryResolveTenantAsync(
        WorkflowInstanceId instanceId,
        CancellationToken cancellationToken = default)
    {
        // Reads only the owner collection and does not check the cancellation token.
        return Task.FromResult(ResolveTenant(instanceId));
    }

    private Result<TenantId> ResolveTenant(WorkflowInstanceId instanceId)
    {
        var ownerTenant = TryReadOwner(instanceId);
        return ownerTenant is { } tenant
            ? Result.Success(tenant)
            : InstanceStoreTenantIsolation.NotFound(instanceId);
    }

    public Task<Result<IReadOnlyList<WorkflowInstanceHeader>>> ListAsync(
        TenantId tenantId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var collection = _database.GetCollection(InstancesCollectionName);
        var headers = new List<WorkflowInstanceHeader>();
        // Ids whose lookup yields no document are skipped.
        foreach (var id in collection.EnumerateDocumentIds())
        {
            var element = collection.TryGetById(id);
            if (element is null)
                continue;

            var parsed = TryParseHeaderDocument(element.Value);
            // One corrupt header anywhere in the collection fails the listing, even if it belongs
            // to another tenant.
            if (parsed.IsError(out var error))
                return Task.FromResult(Result.Error<IReadOnlyList<WorkflowInstanceHeader>>(error));

            var header = parsed.GetValue();
            if (header.TenantId == tenantId)
                headers.Add(header);
        }

        return Task.FromResult(Result.Success<IReadOnlyList<WorkflowInstanceHeader>>(headers));
    }

    public Task<Result<IReadOnlyList<WorkflowInstanceHeader>>> QueryByStatusAsync(
        TenantId tenantId,
        WorkflowInstanceStatus status,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var enumerated = TryEnumerateHeaders();
        if (enumerated.IsError(out var error))
            return Task.FromResult(Result.Error<IReadOnlyList<WorkflowInstanceHeader>>(error));

        var matches = new List<WorkflowInstanceHeader>();
        foreach (var header in enumerated.GetValue())
        {
            if (header.TenantId == tenantId && header.Status == status)
                matches.Add(header);
        }

        return Task.FromResult(Result.Success<IReadOnlyList<WorkflowInstanceHeader>>(matches));
    }

    public Task<Result<IReadOnlyList<WorkflowInstanceHeader>>> PollDueInstancesAsync(
        TenantId tenantId,
        DateTimeOffset dueBefore,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var enumerated = TryEnumerateHeaders();
        if (enumerated.IsError(out var error))
            return Task.FromResult(Result.Error<IReadOnlyList<WorkflowInstanceHeader>>(error));

        var matches = new List<WorkflowInstanceHeader>();
        foreach (var header in enumerated.GetValue())
        {
            if (header.TenantId != tenantId)
                continue;

            // A tenant's headers in the Pending or Running state are returned; other states are
            // left out.
            if (header.Status is WorkflowInstanceStatus.Pending or WorkflowInstanceStatus.Running)
                matches.Add(header);
        }

        return Task.FromResult(Result.Success<IReadOnlyList<WorkflowInstanceHeader>>(matches));
    }

    /// <summary>
    /// Loads and parses the headers of all tenants into memory for the query methods, stopping at
    /// the first parse failure.
    /// </summary>
    private Result<IReadOnlyList<WorkflowInstanceHeader>> TryEnumerateHeaders()
    {
        var collection = _database.GetCollection(InstancesCollectionName);
        var headers = new List<WorkflowInstanceHeader>();
        foreach (var id in collection.EnumerateDocumentIds())
        {
            var element = collection.TryGetById(id);
            if (element is null)
                continue;

            var parsed = TryParseHeaderDocument(element.Value);
            if (parsed.IsError(out var error))
                return Result.Error<IReadOnlyList<WorkflowInstanceHeader>>(error);

            headers.Add(parsed.GetValue());
        }

        return Result.Success<IReadOnlyList<WorkflowInstanceHeader>>(headers);
    }

    /// <summary>
    /// Example: tenant "t1" and instance "i9" give "t1|i9". Unlike the lock key, the separator here
    /// is a pipe.
    /// </summary>
    internal static string DocumentId(TenantId tenantId, WorkflowInstanceId instanceId)
        => $"{tenantId.Value}|{instanceId.Value}";

    private TenantId? TryReadOwner(WorkflowInstanceId instanceId)
    {
        var owners = _database.GetCollection(InstanceOwnerKeys.DallaBexCollectionName);
        var ownerDocId = InstanceOwnerKeys.DallaBexDocumentId(instanceId);
        var element = owners.TryGetById(ownerDocId);
        // Null when the owner document is absent or TryParseTenant returns null.
        return element is null ? null : InstanceOwnerKeys.TryParseTenant(element.Value);
    }

    private void PersistOwner(WorkflowInstanceId instanceId, TenantId tenantId)
    {
        var owners = _database.GetCollection(InstanceOwnerKeys.DallaBexCollectionName);
        var ownerDocId = InstanceOwnerKeys.DallaBexDocumentId(instanceId);
        var ownerUtf8 = InstanceOwnerKeys.ToUtf8Document(tenantId);
        if (owners.TryGetById(ownerDocId) is null)
            owners.InsertUtf8(ownerDocId, ownerUtf8);
        else
            owners.ReplaceUtf8(ownerDocId, ownerUtf8);
    }

    /// <summary>
    /// Writes property names in camelCase and the status as its enum name. currentStepRef is
    /// omitted when null, and TryParseHeaderDocument reads that absence back as null.
    /// </summary>
    private static byte[] BuildHeaderDocumentUtf8(WorkflowInstanceHeader header)
    {
        using var output = new MemoryStream();
        using var writer = new Utf8JsonWriter(output);
        writer.WriteStartObject();
        writer.WriteString("tenantId", header.TenantId.Value);
        writer.WriteString("instanceId", header.InstanceId.Value);
        writer.WriteString("workflowId", header.WorkflowId.Value);
        writer.WriteNumber("definitionVersion", header.DefinitionVersion);
        writer.WriteString("status", header.Status.ToString());
        if (header.CurrentStepRef is not null)
            writer.WriteString("currentStepRef", header.CurrentStepRef);
        writer.WriteNumber("revision", header.Revision);
        writer.WriteEndObject();
        // Flushed before ToArray because the writer buffers output and is disposed only after the
        // return expression runs.
        writer.Flush();
        return output.ToArray();
    }

    private static Result<WorkflowInstanceHeader> TryParseHeaderDocument(JsonElement document)
    {
        try
        {
            // A null string value becomes an empty id rather than an error.
            var tenantId = new TenantId(document.GetProperty("tenantId").GetString() ?? string.Empty);
            var instanceId = new WorkflowInstanceId(document.GetProperty("instanceId").GetString() ?? string.Empty);
            var workflowId = new WorkflowId(document.GetProperty("workflowId").GetString() ?? string.Empty);
            var definitionVersion = document.GetProperty("definitionVersion").GetInt32();
            // A null status string falls back to Pending, while an unknown name makes Enum.Parse
            // throw ArgumentException.
            var status = Enum.Parse<WorkflowInstanceStatus>(document.GetProperty("status").GetString() ?? "Pending");
            var currentStepRef = document.TryGetProperty("currentStepRef", out var stepRefElement)
                ? stepRefElement.GetString()
                : null;
            var revision = document.GetProperty("revision").GetInt64();

            return Result.Success(new WorkflowInstanceHeader(
                tenantId,
                instanceId,
                workflowId,
                definitionVersion,
                status,
                currentStepRef,
                revision));
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or ArgumentException or FormatException)
        {
            return Result.Error<WorkflowInstanceHeader>(
                new SimpleError($"Instance header JSON is corrupt: {ex.Message}", "MWF_UNKNOWN_EVENT"));
        }
    }
}
