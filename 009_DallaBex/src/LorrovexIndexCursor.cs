namespace DallaBex;

/// <summary>
/// Readonly wrapper around sorted document ID lists consumed by index-backed query opens.
/// </summary>
internal readonly struct LorrovexIndexCursor
{
    private readonly IReadOnlyList<string> _ids;
    private readonly int _offset;

    internal LorrovexIndexCursor(IReadOnlyList<string> ids, int offset = 0)
    {
        _ids = ids;
        _offset = offset;
    }

    /// <summary>
    /// Clamped at zero so an offset past the end reports no candidates rather than a negative
    /// count.
    /// </summary>
    internal int Remaining => Math.Max(0, _ids.Count - _offset);

    /// <summary>
    /// Returns the candidate at the cursor's current offset without advancing. The cursor
    /// itself does not move; <see cref="Advance"/> is how consumers step forward.
    /// </summary>
    internal bool MoveNext(out string documentId)
    {
        if (_offset >= _ids.Count)
        {
            // On exhaustion the out value is an empty string and the result is false.
            documentId = string.Empty;
            return false;
        }

        documentId = _ids[_offset];
        return true;
    }

    /// <summary>
    /// Returns a new cursor one slot further along. Use after <see cref="MoveNext"/> when
    /// streaming a page out: peek the candidate, push it, then advance for the next call.
    /// </summary>
    internal LorrovexIndexCursor Advance()
    {
        // Advancing past the end returns the same exhausted cursor instead of growing the offset.
        if (_offset >= _ids.Count)
        {
            return this;
        }

        return new LorrovexIndexCursor(_ids, _offset + 1);
    }

    /// <summary>
    /// Returns the whole underlying list, ignoring the current offset.
    /// </summary>
    internal IReadOnlyList<string> ToReadOnlyList()
    {
        return _ids;
    }
}
