using System.Collections.Generic;

namespace DallaBex.IO;

/// <summary>
/// Returns false when holes cannot be punched, so callers can treat reclaiming as optional.
/// </summary>
internal interface ISparseFileReclaimPort
{
    /// <summary>
    /// Punches sparse holes in the file at the given (offset, length) ranges.
    /// </summary>
    bool TryPunchHoles(string path, IReadOnlyList<(long Offset, long Length)> holes);
}
