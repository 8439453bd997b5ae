namespace TalreVio;

/// <summary>Per-call overrides for <see cref="LorrovexConcurrentDatabase.ExecuteBulkDelete"/>.</summary>
public readonly record struct LorrovexBulkDeleteOptions(
    int? MaxMatchingRows = null,
    long? MaxWalBytesPerBulkDelete = null);
