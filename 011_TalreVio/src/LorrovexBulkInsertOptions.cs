namespace TalreVio;

/// <summary>
/// Optional bounds for <see cref="LorrovexCommittedReader.BatchInsertCommittedRows"/> and related bulk paths.
/// </summary>
public readonly record struct LorrovexBulkInsertOptions(
    int? MaxRows = null,
    long? MaxPayloadBytes = null,
    long? MaxWalBytesPerBatchInsert = null,
    bool TransferFlatBufferOwnership = false);
