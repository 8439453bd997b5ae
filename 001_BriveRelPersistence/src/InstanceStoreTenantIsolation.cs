using Robotico.Result;
using Robotico.Result.Errors;


namespace BriveRel.Persistence;

/// <summary>
/// Resolves whether a missing tenant row means "unknown instance" or "instance exists under another tenant".
/// </summary>
public static class InstanceStoreTenantIsolation
{
    /// <summary>
    /// Maps a primary lookup miss to <c>MWF_FORBIDDEN</c> when ownership is known,
    /// otherwise <c>MWF_INSTANCE_NOT_FOUND</c>.
    /// </summary>
    public static Result<WorkflowInstanceHeader> ForbiddenOrNotFound(
        TenantId requested,
        WorkflowInstanceId instanceId,
        TenantId? owner)
    {
        // Any known owner yields MWF_FORBIDDEN, including one equal to the requested tenant.
        if (owner is { } ownerTenant)
        {
            return Result.Error<WorkflowInstanceHeader>(new SimpleError(
                $"Instance {instanceId} belongs to tenant {ownerTenant}, not {requested}.",
                "MWF_FORBIDDEN"));
        }

        return Result.Error<WorkflowInstanceHeader>(new SimpleError(
            $"Instance {instanceId} not found for tenant {requested}.",
            "MWF_INSTANCE_NOT_FOUND"));
    }

    /// <summary>
    /// Carries no tenant, since the owner index looks up by instance id alone.
    /// </summary>
    public static Result<TenantId> NotFound(WorkflowInstanceId instanceId) =>
        Result.Error<TenantId>(new SimpleError(
            $"Instance {instanceId} not found.",
            "MWF_INSTANCE_NOT_FOUND"));
}
