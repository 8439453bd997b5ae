/*
 * Stores workflow instance headers as JSON rows in one TalreVio table keyed by tenant and
 * instance. The same table also holds one owner row per instance, keyed by
 * InstanceOwnerKeys.TalreVioDocumentId, whose second cell is the owning tenant. Upserts write the
 * header and owner rows in one write transaction under an in-process lock, while reads open their
 * own snapshots without locking. GetAsync reads by primary key and falls back to the owner row to
 * tell a cross-tenant request from an unknown instance. The list queries load every header through
 * batched enumeration, skip owner rows and filter in memory.
 */
using TalreVio;
using BriveRel.Persistence;
using ValmeDor;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Persistence.TalreVio;

/// <summary>
/// TalreVio table-backed instance headers.
/// </summary>
public sealed class TalreVioInstanceStore : IInstanceStore
{
    private readonly LorrovexLiveDatabase _database;
    /// <summary>
    /// Only UpsertAsync takes this lock, and the read methods run without it.
    /// </summary>
    private readonly Lock _writeLock = new();

    public TalreVioInstanceStore(LorrovexLiveDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        _database = database;
    }

    /// <summary>
    /// Writes the header row and then the owner row in one transaction, each by insert and then
    /// update in place when the insert fails. An error at either step returns before Commit.
    /// Example: upserting t1/i1 and then t2/i1 leaves header rows "t1|i1" and "t2|i1", with the
    /// owner row pointing at t2.
    /// </summary>
    public Task<Result> UpsertAsync(WorkflowInstanceHeader header, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(header);
        cancellationToken.ThrowIfCancellationRequested();
        using var _ = _writeLock.EnterScope();

        var id = DocumentId(header.TenantId, header.InstanceId);
        var json = SerializeHeader(header);
        var cells = System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(
            new LorrovexCellValue[]
            {
                LorrovexCellValue.Utf8String(id),
                LorrovexCellValue.Utf8String(json),
            });

        var txResult = _database.TryBeginWriteTransaction();
        if (txResult.IsError(out var txError))
        {
            return Task.FromResult(Result.Error(txError));
        }

        using var tx = txResult.GetValue();
        var insertResult = tx.TryInsertRow(TalreVioSchema.MwfInstanceTypeName, cells);
        if (insertResult.IsError(out var _))
        {
            var updateResult = tx.TryUpdateRowInPlace(TalreVioSchema.MwfInstanceTypeName, cells);
            if (updateResult.IsError(out var updateError))
            {
                return Task.FromResult(Result.Error(updateError));
            }
        }

        var ownerResult = UpsertOwner(tx, header.InstanceId, header.TenantId);
        if (ownerResult.IsError(out var ownerError))
        {
            return Task.FromResult(Result.Error(ownerError));
        }

        return Task.FromResult(tx.Commit());
    }

    public Task<Result<WorkflowInstanceHeader>> GetAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var id = DocumentId(tenantId, instanceId);
        var snapshotResult = _database.TryBeginReadSnapshot();
        if (snapshotResult.IsError(out var snapshotError))
        {
            return Task.FromResult(Result.Error<WorkflowInstanceHeader>(snapshotError));
        }

        using var snapshot = snapshotResult.GetValue();
        var rowResult = snapshot.TryReadRowByPrimaryKey(
            TalreVioSchema.MwfInstanceTypeName,
            LorrovexCellValue.Utf8String(id));
        // A missing row is reported through the tenant-isolation helper; other read errors are returned.
        // The owner lookup decides between a forbidden answer when another tenant owns the
        // instance and not-found; a failed owner lookup counts as unknown.
        if (rowResult.IsError(out var rowError))
        {
            // Only the not-found code leads to the owner lookup, and any other read error is
            // returned unchanged.
            if (rowError.Code != TalreVioSchema.RowNotFoundCode)
            {
                return Task.FromResult(Result.Error<WorkflowInstanceHeader>(rowError));
            }

            // Releases this snapshot before ResolveTenant opens its own.
            snapshot.Dispose();
            var tenantResult = ResolveTenant(instanceId, cancellationToken);
            // Any lookup error, including an absent owner row, becomes a null tenant here.
            TenantId? existingTenant = tenantResult.IsSuccess(out var resolvedTenant, out _)
                ? resolvedTenant
                : null;
            return Task.FromResult(InstanceStoreTenantIsolation.ForbiddenOrNotFound(tenantId, instanceId, existingTenant));
        }

        // Cell 0 holds the key and cell 1 holds the header JSON.
        var jsonResult = PersistenceJson.TryDeserialize<WorkflowInstanceHeader>(
            rowResult.GetValue().Cells[1].GetUtf8String(),
            "MWF_UNKNOWN_EVENT");
        if (jsonResult.IsError(out var jsonError))
        {
            return Task.FromResult(Result.Error<WorkflowInstanceHeader>(jsonError));
        }

        var header = jsonResult.GetValue();
        // The key already contains the tenant, so this rejects a stored header whose JSON names a
        // different tenant than the one the key was built from.
        if (header.TenantId != tenantId)
        {
            return Task.FromResult(Result.Error<WorkflowInstanceHeader>(new SimpleError(
                $"Instance {instanceId} belongs to tenant {header.TenantId}, not {tenantId}.",
                "MWF_FORBIDDEN")));
        }

        return Task.FromResult(Result.Success(header));
    }

    /// <summary>
    /// Returns the owning tenant without any caller tenant check, as a completed task.
    /// </summary>
    public Task<Result<TenantId>> TryResolveTenantAsync(
        WorkflowInstanceId instanceId,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(ResolveTenant(instanceId, cancellationToken));
    }

    /// <summary>
    /// An owner row yields its tenant, no row yields InstanceStoreTenantIsolation.NotFound, and
    /// other read errors propagate.
    /// </summary>
    private Result<TenantId> ResolveTenant(WorkflowInstanceId instanceId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var ownerResult = ReadOwner(instanceId);
        if (ownerResult.IsError(out var ownerError))
        {
            return Result.Error<TenantId>(ownerError);
        }

        if (ownerResult.GetValue() is { } tenantId)
        {
            return Result.Success(tenantId);
        }

        return InstanceStoreTenantIsolation.NotFound(instanceId);
    }

    /// <summary>
    /// Keeps the enumeration order of the rows. A tenant with no headers gets an empty list, not an
    /// error.
    /// </summary>
    public Task<Result<IReadOnlyList<WorkflowInstanceHeader>>> ListAsync(
        TenantId tenantId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var allResult = ListAllHeaders(cancellationToken);
        if (allResult.IsError(out var allError))
        {
            return Task.FromResult(Result.Error<IReadOnlyList<WorkflowInstanceHeader>>(allError));
        }

        var filtered = new List<WorkflowInstanceHeader>();
        foreach (var header in allResult.GetValue())
        {
            if (header.TenantId == tenantId)
            {
                filtered.Add(header);
            }
        }

        return Task.FromResult(Result.Success<IReadOnlyList<WorkflowInstanceHeader>>(filtered));
    }

    /// <summary>
    /// Uses the same full scan as ListAsync and additionally requires an exact status match.
    /// </summary>
    public Task<Result<IReadOnlyList<WorkflowInstanceHeader>>> QueryByStatusAsync(
        TenantId tenantId,
        WorkflowInstanceStatus status,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var allResult = ListAllHeaders(cancellationToken);
        if (allResult.IsError(out var allError))
        {
            return Task.FromResult(Result.Error<IReadOnlyList<WorkflowInstanceHeader>>(allError));
        }

        var filtered = new List<WorkflowInstanceHeader>();
        foreach (var header in allResult.GetValue())
        {
            if (header.TenantId == tenantId && header.Status == status)
            {
                filtered.Add(header);
            }
        }

        return Task.FromResult(Result.Success<IReadOnlyList<WorkflowInstanceHeader>>(filtered));
    }

    /// <summary>
    /// Works like QueryByStatusAsync with the status fixed to Waiting.
    /// </summary>
    public Task<Result<IReadOnlyList<WorkflowInstanceHeader>>> PollDueInstancesAsync(
        TenantId tenantId,
        DateTimeOffset dueBefore,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var allResult = ListAllHeaders(cancellationToken);
        if (allResult.IsError(out var allError))
        {
            return Task.FromResult(Result.Error<IReadOnlyList<WorkflowInstanceHeader>>(allError));
        }

        var due = new List<WorkflowInstanceHeader>();
        foreach (var header in allResult.GetValue())
        {
            if (header.TenantId != tenantId)
            {
                continue;
            }

            // Every waiting header of the tenant is returned; dueBefore is not
            // consulted.
            if (header.Status is WorkflowInstanceStatus.Waiting)
            {
                due.Add(header);
            }
        }

        return Task.FromResult(Result.Success<IReadOnlyList<WorkflowInstanceHeader>>(due));
    }

    /// <summary>
    /// Uses '|' as the separator, while the lock store uses ':'. Example: "t1" and "i9" give
    /// "t1|i9". The method is internal, so other code in the assembly can build the same key.
    /// </summary>
    internal static string DocumentId(TenantId tenantId, WorkflowInstanceId instanceId) =>
        tenantId.Value + "|" + instanceId.Value;

    /// <summary>
    /// Puts the owner row in the header table using the same insert-then-update pattern. It leaves
    /// Commit to the caller, which must stop on an error result.
    /// </summary>
    private static Result UpsertOwner(LorrovexWriteTransaction transaction, WorkflowInstanceId instanceId, TenantId tenantId)
    {
        var cells = System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(
            new LorrovexCellValue[]
            {
                LorrovexCellValue.Utf8String(InstanceOwnerKeys.TalreVioDocumentId(instanceId)),
                LorrovexCellValue.Utf8String(tenantId.Value),
            });
        var insert = transaction.TryInsertRow(TalreVioSchema.MwfInstanceTypeName, cells);
        if (insert.IsSuccess())
        {
            return insert;
        }

        return transaction.TryUpdateRowInPlace(TalreVioSchema.MwfInstanceTypeName, cells);
    }

    /// <summary>
    /// Maps not-found to a null success so that ResolveTenant can tell an absent owner from a
    /// failed read. The tenant is taken as the raw string in cell 1.
    /// </summary>
    private Result<TenantId?> ReadOwner(WorkflowInstanceId instanceId)
    {
        var snapshotResult = _database.TryBeginReadSnapshot();
        if (snapshotResult.IsError(out var snapshotError))
        {
            return Result.Error<TenantId?>(snapshotError);
        }

        using var snapshot = snapshotResult.GetValue();
        var rowResult = snapshot.TryReadRowByPrimaryKey(
            TalreVioSchema.MwfInstanceTypeName,
            LorrovexCellValue.Utf8String(InstanceOwnerKeys.TalreVioDocumentId(instanceId)));
        if (rowResult.IsError(out var rowError))
        {
            if (rowError.Code == TalreVioSchema.RowNotFoundCode)
            {
                return Result.Success<TenantId?>(null);
            }

            return Result.Error<TenantId?>(rowError);
        }

        var tenantValue = rowResult.GetValue().Cells[1].GetUtf8String();
        return Result.Success<TenantId?>(new TenantId(tenantValue));
    }

    /// <summary>
    /// Uses default System.Text.Json options.
    /// </summary>
    private static string SerializeHeader(WorkflowInstanceHeader header) =>
        System.Text.Json.JsonSerializer.Serialize(header);

    /// <summary>
    /// Streams the table in batches of at most 1024 rows or 4 MiB and checks cancellation once per
    /// row. A single undecodable header fails the whole listing rather than being skipped.
    /// </summary>
    private Result<IReadOnlyList<WorkflowInstanceHeader>> ListAllHeaders(CancellationToken cancellationToken)
    {
        var snapshotResult = _database.TryBeginReadSnapshot();
        if (snapshotResult.IsError(out var snapshotError))
        {
            return Result.Error<IReadOnlyList<WorkflowInstanceHeader>>(snapshotError);
        }

        using var snapshot = snapshotResult.GetValue();
        var batchesResult = snapshot.TryEnumerateRowBatches(
            TalreVioSchema.MwfInstanceTypeName,
            new LorrovexRowStreamOptions(maxRowsPerBatch: 1024, maxBytesPerBatch: 4 * 1024 * 1024));
        if (batchesResult.IsError(out var batchesError))
        {
            return Result.Error<IReadOnlyList<WorkflowInstanceHeader>>(batchesError);
        }

        var headers = new List<WorkflowInstanceHeader>();
        foreach (var batch in batchesResult.GetValue())
        {
            foreach (var row in batch.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Owner rows share this table, and without this check their tenant string would be
                // passed to the header deserializer.
                if (InstanceOwnerKeys.IsTalreVioOwnerDocument(row.Cells[0].GetUtf8String()))
                {
                    continue;
                }

                var headerResult = PersistenceJson.TryDeserialize<WorkflowInstanceHeader>(
                    row.Cells[1].GetUtf8String(),
                    "MWF_UNKNOWN_EVENT");
                if (headerResult.IsError(out var headerError))
                {
                    return Result.Error<IReadOnlyList<WorkflowInstanceHeader>>(headerError);
                }

                headers.Add(headerResult.GetValue());
            }
        }

        return Result.Success<IReadOnlyList<WorkflowInstanceHeader>>(headers);
    }
}
