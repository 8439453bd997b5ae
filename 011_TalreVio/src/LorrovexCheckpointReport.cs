namespace TalreVio;

/// <summary>Outcome of a successful checkpoint (WAL fsync + optional header-only WAL truncation).</summary>
public sealed record LorrovexCheckpointReport(
    long PrimaryFileLengthBytes,
    bool WalTruncatedToHeaderOnly);
