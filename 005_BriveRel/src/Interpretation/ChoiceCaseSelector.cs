/*
 * Decides which case of a choice node to take, and maps a recorded case name back to its branch
 * node. Select checks when-paths first: if any case declares one, the first case whose path is
 * truthy in state wins and no selector payload is read. Otherwise it reads a case name from the
 * current output JSON, falling back to the input JSON, and matches it against the cases. An empty
 * string stands for the default branch, and ResolveBranch turns it back into the default node.
 */
using Robotico.Result.Errors;
using Robotico.Result;
using System;
using System.Text.Json;

namespace BriveRel.Interpretation;

/// <summary>Resolves which choice case branch to enter from a selector payload or <c>when</c> predicate.</summary>
internal static class ChoiceCaseSelector
{
    /// <summary>
    /// Selects which choice case branch to enter at runtime: <c>when</c> predicates if any case declares one,
    /// otherwise an explicit selector payload naming a case, else the default branch.
    /// </summary>
    internal static Result<string> Select(ChoiceNode choice, InterpreterState state)
    {
        if (HasWhenPaths(choice))
        {
            foreach (var branch in choice.Cases)
            {
                if (string.IsNullOrWhiteSpace(branch.WhenPath))
                {
                    continue;
                }

                if (JsonSelector.IsTruthy(state, branch.WhenPath!))
                {
                    return Result.Success<string>(branch.CaseName);
                }
            }

            // When no when-path is truthy, the default is chosen without consulting the selector
            // payload; with no default, the result is a critical invariant error.
            return choice.Default is not null
                ? Result.Success<string>("")
                : Result.Error<string>(new SimpleError(
                    "Choice when-path matched no case and no default branch is defined.",
                    BriveRelErrors.InterpreterInvariant,
                    ErrorSeverity.Critical));
        }

        // Output takes precedence over input; with neither, "{}" parses to an object with no case
        // property, so the default path is taken.
        var selector = state.OutputJson ?? state.InputJson ?? "{}";
        var selectedCase = ReadCaseName(selector);

        if (selectedCase is not null)
        {
            foreach (var branch in choice.Cases)
            {
                // Case names compare ordinally, so a payload of "Approve" does not match a case
                // named "approve".
                if (string.Equals(branch.CaseName, selectedCase, StringComparison.Ordinal))
                {
                    return Result.Success<string>(branch.CaseName);
                }
            }
        }

        if (choice.Default is not null)
        {
            return Result.Success<string>("");
        }

        return Result.Error<string>(new SimpleError(
            "Choice selector did not match a case and no default branch is defined.",
            BriveRelErrors.InterpreterInvariant,
            ErrorSeverity.Critical));
    }

    /// <summary>Resolves the branch node for a recorded case name (or the default branch).</summary>
    internal static ControlFlowNode? ResolveBranch(ChoiceNode choice, string selectedCase)
    {
        // A null or empty name skips the search and returns Default, which may itself be null;
        // ChoiceNodeEvaluator turns a null into a fail command.
        if (!string.IsNullOrEmpty(selectedCase))
        {
            foreach (var branch in choice.Cases)
            {
                if (string.Equals(branch.CaseName, selectedCase, StringComparison.Ordinal))
                {
                    return branch.Branch;
                }
            }
        }

        return choice.Default;
    }

    private static bool HasWhenPaths(ChoiceNode choice)
    {
        foreach (var branch in choice.Cases)
        {
            if (!string.IsNullOrWhiteSpace(branch.WhenPath))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts either a bare JSON string such as "approve" or an object such as {"case":"approve"};
    /// any other shape, a non-string case property, or malformed JSON yields null.
    /// </summary>
    private static string? ReadCaseName(string selectorJson)
    {
        try
        {
            using var document = JsonDocument.Parse(selectorJson);
            var root = document.RootElement;

            if (root.ValueKind == JsonValueKind.String)
            {
                return root.GetString();
            }

            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("case", out var caseElement)
                && caseElement.ValueKind == JsonValueKind.String)
            {
                return caseElement.GetString();
            }
        }
        catch (JsonException)
        {
            return null;
        }

        return null;
    }
}
