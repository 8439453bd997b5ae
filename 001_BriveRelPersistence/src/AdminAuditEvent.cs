using BriveRel;

namespace BriveRel.Persistence;

/// <summary>Immutable record of an administrative action.</summary>
public sealed record AdminAuditEvent(
    TenantId TenantId,
    string Action,
    string Actor,
    string TargetId,
    string PayloadJson,
    DateTimeOffset RecordedAt);
