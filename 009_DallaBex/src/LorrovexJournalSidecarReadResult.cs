/*
 * Outcome of a sidecar read: a success flag, the lines, or an error message.
 */
namespace DallaBex;

public readonly record struct LorrovexJournalSidecarReadResult(
    bool Success,
    IReadOnlyList<string>? Lines,
    string? ErrorMessage);
