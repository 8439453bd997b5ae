/*
 * Caches workflow definitions by tenant, workflow id and version in a concurrent dictionary. Each
 * save builds one completed load task for its key, so later loads of that key return the same task
 * without allocating.
 */
using System.Collections.Concurrent;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Persistence;

/// <summary>Thread-safe definition store for tests and single-process scenarios.</summary>
public sealed class InMemoryDefinitionStore : IWorkflowDefinitionStore
{
    private static readonly Task<Result> Saved = Task.FromResult(Result.Success());

    /// <summary>
    /// The key uses the raw string values, so the same workflow id and version under two tenants
    /// are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<(string TenantValue, string WorkflowId, int Version), CachedDefinition> _definitions = new();

    /// <inheritdoc />
    public Task<Result> SaveAsync(TenantId tenantId, WorkflowDefinition definition, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        (string TenantValue, string WorkflowId, int Version) key =
            (tenantId.Value, definition.Metadata.WorkflowId.Value, definition.Metadata.Version);
        // Assigning through the indexer overwrites. Saving the same tenant, workflow id and
        // version again replaces the earlier definition, so the last write wins.
        _definitions[key] = new CachedDefinition(
            definition,
            Task.FromResult(Result.Success<WorkflowDefinition>(definition)));
        return Saved;
    }

    /// <inheritdoc />
    public Task<Result<WorkflowDefinition>> LoadAsync(TenantId tenantId, WorkflowId workflowId, int version, CancellationToken cancellationToken = default)
    {
        (string TenantValue, string WorkflowId, int Version) key = (tenantId.Value, workflowId.Value, version);
        if (_definitions.TryGetValue(key, out CachedDefinition cached))
        {
            return cached.Loaded;
        }

        // A missing key, including a definition saved under another tenant, yields an
        // MWF_DEFINITION_NOT_FOUND error result rather than an exception.
        return Task.FromResult(Result.Error<WorkflowDefinition>(new SimpleError(
            $"Definition {workflowId}/{version} not found for tenant {tenantId}.",
            "MWF_DEFINITION_NOT_FOUND")));
    }

    private readonly record struct CachedDefinition(WorkflowDefinition Definition, Task<Result<WorkflowDefinition>> Loaded);
}
