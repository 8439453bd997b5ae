/*
 * Tracks which tenant owns each workflow instance id, keyed on the id alone, so stores can tell a
 * foreign instance from an unknown one. InstanceOwnerKeys supplies the document ids and the UTF-8
 * JSON body used to store that mapping persistently.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using BriveRel;
using Robotico.Result;


namespace BriveRel.Persistence;

public sealed class InstanceOwnerIndex
{
    /// <summary>
    /// Keyed by instance id alone, so recording the same id for a second tenant replaces the first
    /// owner.
    /// </summary>
    private readonly ConcurrentDictionary<string, TenantId> _owners = new(StringComparer.Ordinal);

    public void Record(WorkflowInstanceId instanceId, TenantId tenantId)
    {
        _owners[instanceId.Value] = tenantId;
    }

    public Result<TenantId> TryResolve(WorkflowInstanceId instanceId)
    {
        if (_owners.TryGetValue(instanceId.Value, out var tenant))
        {
            return Result.Success<TenantId>(tenant);
        }

        return InstanceStoreTenantIsolation.NotFound(instanceId);
    }
}

/// <summary>Shared keys for persisted instance ownership (TalreVio / DallaBex).</summary>
public static class InstanceOwnerKeys
{
    public const string TalreVioDocumentPrefix = "__mwf_owner|";
    public const string DallaBexCollectionName = "mwf_instance_owners";

    public static string TalreVioDocumentId(WorkflowInstanceId instanceId) =>
        $"{TalreVioDocumentPrefix}{instanceId.Value}";

    public static bool IsTalreVioOwnerDocument(string documentId) =>
        documentId.StartsWith(TalreVioDocumentPrefix, StringComparison.Ordinal);

    public static string DallaBexDocumentId(WorkflowInstanceId instanceId) => instanceId.Value;

    public static byte[] ToUtf8Document(TenantId tenantId)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WriteString("tenantId", tenantId.Value);
        writer.WriteEndObject();
        // The writer buffers its output, so it must be flushed before the stream is copied, or the
        // array may come back empty or partial.
        writer.Flush();
        return stream.ToArray();
    }

    public static TenantId? TryParseTenant(JsonElement document)
    {
        if (!document.TryGetProperty("tenantId", out var tenantElement))
        {
            return null;
        }

        // GetString returns null for a JSON null and throws for non-string values; a null or blank
        // string is treated as no owner.
        var raw = tenantElement.GetString();
        return string.IsNullOrWhiteSpace(raw) ? null : new TenantId(raw);
    }
}
