using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Persistence;

/// <summary>
/// Shared helpers so every event store provider rejects cross-tenant reuse of an instance id
/// with the same error code and message as the in-memory reference implementation.
/// </summary>
public static class EventStoreTenantIsolation
{
    /// <summary>
    /// Succeeds when no existing instance owner is recorded or the owner matches the requested
    /// tenant; otherwise returns a forbidden error without mutating stored state.
    /// </summary>
    /// <param name="requested">Tenant performing the write.</param>
    /// <param name="existingOwner">Owning tenant recorded for the instance id, if any.</param>
    /// <returns>Success or a forbidden error suitable for merging into an append envelope.</returns>
    public static Result RejectCrossTenantWrite(TenantId requested, TenantId? existingOwner) =>
        !existingOwner.HasValue || existingOwner.Value == requested
            ? Result.Success()
            : Result.Error(new SimpleError(
                $"Instance belongs to tenant {existingOwner.Value}, not {requested}.",
                "MWF_FORBIDDEN"));

    /// <summary>
    /// Returns an empty, successful history when the caller tenant owns the instance or no
    /// ownership has been recorded yet; otherwise returns a forbidden read error.
    /// </summary>
    /// <param name="requested">Tenant issuing the read.</param>
    /// <param name="existingOwner">Recorded owning tenant for the instance id, if any.</param>
    /// <returns>Empty history or a forbidden error.</returns>
    public static Result<IReadOnlyList<HistoryEvent>> EmptyOrForbidden(
        TenantId requested,
        TenantId? existingOwner) =>
        !existingOwner.HasValue || existingOwner.Value == requested
            ? Result.Success<IReadOnlyList<HistoryEvent>>(Array.Empty<HistoryEvent>())
            : Result.Error<IReadOnlyList<HistoryEvent>>(new SimpleError(
                $"Instance belongs to tenant {existingOwner.Value}, not {requested}.",
                "MWF_FORBIDDEN"));
}
