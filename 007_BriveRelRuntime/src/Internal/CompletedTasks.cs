using System.Threading.Tasks;
using Robotico.Result;

namespace BriveRel.Runtime.Internal;

/// <summary>Pre-allocated completion tasks to avoid allocation on common sync paths.</summary>
internal static class CompletedTasks
{
    /// <summary>
    /// One shared completed task; it must never be mutated since every caller gets the same
    /// instance.
    /// </summary>
    internal static readonly Task<Result> Success = Task.FromResult(Result.Success());
}
