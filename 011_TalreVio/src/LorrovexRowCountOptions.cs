/*
 * Defaults disallow full table scans and leave row cost unbounded.
 */
namespace TalreVio;

public readonly record struct LorrovexRowCountOptions(
    bool AllowFullTableScan = false,
    long? MaxCostRows = null);
