using ValmeDor;

namespace TalreVio;

/// <summary>
/// Optional seek + filter + materialization limits for <see cref="LorrovexPreparedQuery.TryCountRowsAsync"/>.
/// </summary>
public readonly record struct LorrovexRowCountSpec(
    LorrovexIndexSeekSpec? IndexSeek = null,
    LorrovexRowFilterSpec? Filter = null,
    LorrovexRowCountOptions Options = default);
