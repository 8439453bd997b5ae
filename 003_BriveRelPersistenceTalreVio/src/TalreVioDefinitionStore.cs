/*
 * Saves and loads workflow definitions as JSON rows keyed by a tenant, workflow and version
 * string. SaveAsync builds the key and the JSON, tries an insert and falls back to an in-place
 * update, so a save either creates or replaces the row before committing. LoadAsync builds the
 * same key, reads the row by primary key from a read snapshot and deserializes cell 1. Only saves
 * take the lock; loads read through their own snapshot without it.
 */
using System.Collections.Immutable;
using System.Globalization;
using TalreVio;
using BriveRel;
using ValmeDor;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Persistence.TalreVio;

public sealed class TalreVioDefinitionStore : IWorkflowDefinitionStore
{
    private readonly LorrovexLiveDatabase _database;
    private readonly Lock _writeLock = new();

    public TalreVioDefinitionStore(LorrovexLiveDatabase database)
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
        lock (_writeLock)
        {
            // With tenant "t1", workflow "wf" and version 3, the key is "t1|wf|3"; cell 0 holds it
            // as the primary key.
            var key = DocumentId(tenantId, definition.Metadata.WorkflowId, definition.Metadata.Version);
            var json = WorkflowJsonSerializer.SerializeDefinition(definition);
            var cells = ImmutableArray.Create(LorrovexCellValue.Utf8String(key), LorrovexCellValue.Utf8String(json));
            var transactionResult = _database.TryBeginWriteTransaction();
            if (transactionResult.IsError(out var txError))
            {
                return Task.FromResult(Result.Error(txError));
            }

            using var transaction = transactionResult.GetValue();
            var insertResult = transaction.TryInsertRow(TalreVioSchema.MwfDefinitionTypeName, cells);
            // Any insert error, not only an existing key, leads to an update attempt, and if the
            // update fails too only the update's error is returned.
            if (insertResult.IsError(out _))
            {
                var updateResult = transaction.TryUpdateRowInPlace(TalreVioSchema.MwfDefinitionTypeName, cells);
                if (updateResult.IsError(out var error))
                {
                    return Task.FromResult(Result.Error(error));
                }
            }

            // The commit's result is returned as it is, success or error.
            return Task.FromResult(transaction.Commit());
        }
    }

    public Task<Result<WorkflowDefinition>> LoadAsync(
        TenantId tenantId,
        WorkflowId workflowId,
        int version,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var key = DocumentId(tenantId, workflowId, version);
        var snapshotResult = _database.TryBeginReadSnapshot();
        if (snapshotResult.IsError(out var snapshotError))
        {
            return Task.FromResult(Result.Error<WorkflowDefinition>(snapshotError));
        }

        using var snapshot = snapshotResult.GetValue();
        // A missing row is reported as MWF_DEFINITION_NOT_FOUND; other read errors are returned.
        var rowResult = snapshot.TryReadRowByPrimaryKey(TalreVioSchema.MwfDefinitionTypeName, LorrovexCellValue.Utf8String(key));
        if (rowResult.IsError(out var rowError))
        {
            if (rowError.Code != TalreVioSchema.RowNotFoundCode)
            {
                return Task.FromResult(Result.Error<WorkflowDefinition>(rowError));
            }

            return Task.FromResult(Result.Error<WorkflowDefinition>(
                new SimpleError(
                    $"Definition {workflowId}/{version.ToString(CultureInfo.InvariantCulture)} not found for tenant {tenantId}.",
                    "MWF_DEFINITION_NOT_FOUND")));
        }

        // A decode failure comes back as the deserializer's own error result.
        return Task.FromResult(WorkflowJsonSerializer.TryDeserializeDefinition(
            rowResult.GetValue().Cells[1].GetUtf8String()));
    }

    /// <summary>
    /// Formatting the version with the invariant culture keeps the key the same for save and load
    /// on any thread culture.
    /// </summary>
    internal static string DocumentId(TenantId tenantId, WorkflowId workflowId, int version) =>
        $"{tenantId.Value}|{workflowId.Value}|{version.ToString(CultureInfo.InvariantCulture)}";
}
