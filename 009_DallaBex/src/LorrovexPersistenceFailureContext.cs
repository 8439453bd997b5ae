#nullable enable

namespace DallaBex;

/// <summary>Structured fields nullable when the failing context is unknown.</summary>
public readonly record struct LorrovexPersistenceFailureContext(
    LorrovexPersistenceStage Stage = LorrovexPersistenceStage.Unknown,
    string? DatabaseFilePath = null,
    int? JournalLineNumber = null,
    ulong? ExpectedSequence = null,
    ulong? FoundSequence = null,
    int? JournalOperationIndex = null,
    string? JournalLineUtf8Preview = null,
    string? JournalLineHexPrefix = null);
