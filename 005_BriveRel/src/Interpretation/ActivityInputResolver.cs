using Robotico.Result;

namespace BriveRel.Interpretation;

/// <summary>Resolves workflow input from state using shared JSON selectors.</summary>
internal static class ActivityInputResolver
{
    /// <summary>
    /// Overload without a mapping; falls back to the selector's default chain instead of returning
    /// a Result.
    /// </summary>
    internal static string Resolve(InterpreterState state)
    {
        return JsonSelector.DefaultChain(state);
    }

    internal static Result<string> Resolve(InterpreterState state, string mapping)
    {
        return JsonSelector.ResolveInput(state, mapping);
    }
}
