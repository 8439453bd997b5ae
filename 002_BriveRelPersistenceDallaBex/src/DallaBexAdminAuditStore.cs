/*
 * Appends admin audit events to one collection as JSON documents under increasing numeric ids, and
 * lists one tenant's events newest first. The constructor scans the ids already stored to seed the
 * id counter. A single lock serializes appends and listings on one instance, so each append takes
 * a distinct id.
 */
namespace BriveRel.Persistence.DallaBex;

using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using global::DallaBex;
using BriveRel;
using Robotico.Result;
using Robotico.Result.Errors;

/// <summary>
/// DallaBex-backed implementation of <see cref="IAdminAuditStore"/>.
/// </summary>
public sealed class DallaBexAdminAuditStore : IAdminAuditStore
{
    public const string AuditCollectionName = "mwf_admin_audit";

    private readonly ILorrovexDatabase _database;
    /// <summary>
    /// Guards _nextAuditId and the collection access; AppendAsync and ListAsync each hold it for
    /// the rest of their body.
    /// </summary>
    private readonly Lock _writeLock = new();
    /// <summary>
    /// Ids continue after the highest id already stored, so a new store instance on the same
    /// database does not reuse the ids of an earlier one.
    /// </summary>
    private long _nextAuditId = 1;

    public DallaBexAdminAuditStore(ILorrovexDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        _database = database;
        // Every stored id is parsed as a long, so a non-numeric id in this collection makes the
        // constructor throw; with ids "1", "7" and "3" the counter starts at 8.
        foreach (string documentId in database.GetCollection(AuditCollectionName).EnumerateDocumentIds())
        {
            _nextAuditId = Math.Max(_nextAuditId, long.Parse(documentId, CultureInfo.InvariantCulture) + 1);
        }
    }

    public Task<Result> AppendAsync(
        AdminAuditEvent auditEvent,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(auditEvent);
        cancellationToken.ThrowIfCancellationRequested();

        using Lock.Scope _ = _writeLock.EnterScope();
        ILorrovexCollection collection = _database.GetCollection(AuditCollectionName);
        // Post-increment: the current counter becomes this event's id and the next append gets one
        // more.
        string auditId = (_nextAuditId++).ToString(CultureInfo.InvariantCulture);
        byte[] document = JsonSerializer.SerializeToUtf8Bytes(auditEvent);
        collection.InsertUtf8(auditId, document);
        return Task.FromResult(Result.Success());
    }

    public Task<Result<IReadOnlyList<AdminAuditEvent>>> ListAsync(
        TenantId tenantId,
        int limit = 100,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A zero or negative limit throws before anything is read.
        if (limit <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }

        using Lock.Scope _ = _writeLock.EnterScope();
        ILorrovexCollection collection = _database.GetCollection(AuditCollectionName);
        List<AdminAuditEvent> events = new();
        // Every document is read and deserialized before the tenant filter, including other
        // tenants' documents, so a single unreadable document fails the whole listing.
        foreach (string documentId in collection.EnumerateDocumentIds())
        {
            Result<AdminAuditEvent> deserialized = TryDeserializeAudit(collection, documentId);
            if (deserialized.IsError(out IError? error))
            {
                return Task.FromResult(Result.Error<IReadOnlyList<AdminAuditEvent>>(error));
            }

            AdminAuditEvent auditEvent = deserialized.GetValue();
            if (auditEvent.TenantId != tenantId)
            {
                continue;
            }

            events.Add(auditEvent);
        }

        // Newest first: the comparison is reversed by comparing right against left.
        events.Sort((left, right) => right.RecordedAt.CompareTo(left.RecordedAt));
        // Trimming happens after sorting so the newest are kept; with 130 matches and limit 100,
        // RemoveRange(100, 30) drops the 30 oldest.
        if (events.Count > limit)
        {
            events.RemoveRange(limit, events.Count - limit);
        }

        return Task.FromResult(Result.Success<IReadOnlyList<AdminAuditEvent>>(events));
    }

    private static Result<AdminAuditEvent> TryDeserializeAudit(
        ILorrovexCollection collection,
        string documentId)
    {
        // An id enumerated a moment earlier can have no document; that is reported as an
        // UnknownEvent error rather than skipped.
        JsonElement? value = collection.TryGetById(documentId);
        if (value is null)
        {
            return Result.Error<AdminAuditEvent>(
                new SimpleError($"Missing audit document {documentId}.", BriveRelErrors.UnknownEvent));
        }

        return PersistenceJson.TryDeserialize<AdminAuditEvent>(value.Value.GetRawText(), BriveRelErrors.UnknownEvent);
    }
}
