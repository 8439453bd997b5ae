/*
 * Stores workflow definitions per tenant, workflow id and version, one document each, keyed by
 * those three values joined with '|'. SaveAsync serializes the definition to a JSON string and
 * wraps it in an envelope with the key fields. LoadAsync rebuilds the same key, reads the
 * envelope's definitionJson field and deserializes it. Saving the same tenant, workflow and
 * version again replaces the stored document.
 */
namespace BriveRel.Persistence.DallaBex;

using System.Globalization;
using System.IO;
using System.Text.Json;
using global::DallaBex;
using BriveRel;
using Robotico.Result;
using Robotico.Result.Errors;

/// <summary>
/// DallaBex-backed implementation of <see cref="IWorkflowDefinitionStore"/>.
/// </summary>
public sealed class DallaBexDefinitionStore : IWorkflowDefinitionStore
{
    public const string DefinitionsCollectionName = "mwf_definitions";

    private readonly ILorrovexDatabase _database;
    /// <summary>
    /// Held only by SaveAsync, so its check-then-insert-or-replace is not interleaved with another
    /// save on this instance; LoadAsync reads without it.
    /// </summary>
    private readonly Lock _writeLock = new();

    public DallaBexDefinitionStore(ILorrovexDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        _database = database;
    }

    public Task<Result> SaveAsync(
        TenantId tenantId,
        WorkflowDefinition definition,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        cancellationToken.ThrowIfCancellationRequested();

        using Lock.Scope _ = _writeLock.EnterScope();
        ILorrovexCollection collection = _database.GetCollection(DefinitionsCollectionName);
        string documentId = DocumentId(tenantId, definition.Metadata.WorkflowId, definition.Metadata.Version);
        string definitionJson = WorkflowJsonSerializer.SerializeDefinition(definition);
        byte[] envelope = BuildDefinitionDocumentUtf8(
            tenantId,
            definition.Metadata.WorkflowId,
            definition.Metadata.Version,
            definitionJson);

        // Upsert: insert when the id is absent, otherwise replace, so a second save of version 3
        // overwrites the first rather than adding another document.
        if (collection.TryGetById(documentId) is null)
        {
            collection.InsertUtf8(documentId, envelope);
        }
        else
        {
            collection.ReplaceUtf8(documentId, envelope);
        }

        return Task.FromResult(Result.Success());
    }

    public Task<Result<WorkflowDefinition>> LoadAsync(
        TenantId tenantId,
        WorkflowId workflowId,
        int version,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ILorrovexCollection collection = _database.GetCollection(DefinitionsCollectionName);
        string documentId = DocumentId(tenantId, workflowId, version);
        JsonElement? document = collection.TryGetById(documentId);
        if (document is null)
        {
            return Task.FromResult(Result.Error<WorkflowDefinition>(
                new SimpleError(
                    $"Definition {workflowId}/{version.ToString(CultureInfo.InvariantCulture)} not found for tenant {tenantId}.",
                    BriveRelErrors.DefinitionNotFound)));
        }

        // A document that exists but lacks the field is reported as DefinitionNotFound, while an
        // empty or whitespace value below is reported as InvalidDefinition.
        if (!document.Value.TryGetProperty("definitionJson", out JsonElement jsonElement))
        {
            return Task.FromResult(Result.Error<WorkflowDefinition>(
                new SimpleError(
                    $"Definition document '{documentId}' is missing definitionJson.",
                    BriveRelErrors.DefinitionNotFound)));
        }

        string? definitionJson = jsonElement.GetString();
        if (string.IsNullOrWhiteSpace(definitionJson))
        {
            return Task.FromResult(Result.Error<WorkflowDefinition>(
                new SimpleError(
                    $"Definition document '{documentId}' has null definitionJson.",
                    BriveRelErrors.InvalidDefinition)));
        }

        // The serializer's Result is returned unchanged, so its deserialization errors reach the
        // caller as they are.
        return Task.FromResult(WorkflowJsonSerializer.TryDeserializeDefinition(definitionJson!));
    }

    internal static string DocumentId(TenantId tenantId, WorkflowId workflowId, int version)
    {
        // The version is formatted with the invariant culture, so save and load build the same
        // key; tenant "t1", workflow "wf" and version 3 give "t1|wf|3".
        return $"{tenantId.Value}|{workflowId.Value}|{version.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// The definition is stored as a JSON string value inside the envelope, so on load it is read
    /// with GetString and parsed a second time.
    /// </summary>
    private static byte[] BuildDefinitionDocumentUtf8(
        TenantId tenantId,
        WorkflowId workflowId,
        int version,
        string definitionJson)
    {
        using MemoryStream stream = new();
        using Utf8JsonWriter writer = new(stream);

        writer.WriteStartObject();
        writer.WriteString("tenantId", tenantId.Value);
        writer.WriteString("workflowId", workflowId.Value);
        writer.WriteNumber("version", version);
        writer.WriteString("definitionJson", definitionJson);
        writer.WriteEndObject();
        // Flush writes the writer's buffered bytes into the stream; without it, ToArray, which
        // runs before the using declarations dispose the writer, could return an incomplete
        // document.
        writer.Flush();
        return stream.ToArray();
    }
}
