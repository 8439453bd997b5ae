// Stand-in for the outside library Robotico.Idempotency, which no registry serves.
// Only the interface that this repository calls; its implementation is handed in by the runtime's caller.
using Robotico.Result;

namespace Robotico.Idempotency;

public interface IIdempotencyStore
{
    /// <summary>Claims <paramref name="key"/> once; a second claim of the same key returns an error.</summary>
    Task<Result.Result> TryClaimAsync(string key, CancellationToken cancellationToken = default);
}
